/*
 * Names Gilbarco request and status functions, each tied by a Description attribute to a
 * three-character code string.
 */
namespace SOLRENIX.Enums;

using System.ComponentModel;

public enum GilbarcoSFC
{
        /// <summary>
        /// Underlying values run 0 to 9 in declaration order, while each code lives only in its
        /// Description text, so reordering members changes the numbers but not the codes.
        /// </summary>
        [Description("001")] GIL_VERSION_REQUEST,
        [Description("00E")] GIL_MISC_DATA_REQUEST,
        [Description("00F")] GIL_CONFIG_DATA_REQUEST,
        [Description("010")] GIL_EXTENDED_STATUS,
        [Description("401")] GIL_BLEND_RATIO_REQUEST,
        [Description("405")] GIL_PURE_PRODUCT_TOTAL_REQUEST,
        [Description("410")] GIL_SPECIFIC_ERROR_CODE,
        [Description("412")] GIL_KEYBOARD_BLEND_RATIO_CHANGE,
        [Description("642")] GIL_FLOWRATE_REQUEST,
        [Description("631")] GIL_PRESET_CONFIRMATION_REQUEST
}

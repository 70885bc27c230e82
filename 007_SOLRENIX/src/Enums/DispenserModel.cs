/*
 * Dispenser models with explicit codes.
 */
namespace SOLRENIX.Enums
{
    public enum DispenserModel
    {
        /// <summary>
        /// UNCONFIGURED is 0, so an unset model reads as unconfigured.
        /// </summary>
        UNCONFIGURED = 0,
        /// <summary>
        /// Model codes start at 3, and each model keeps its number if members are reordered.
        /// </summary>
        BENNETT_1_HANDLE_SPD = 3,
        BENNETT_1_HANDLE_SPD_6000 = 4,
        BENNETT_3_HANDLE_MPD = 5,
        BENNETT_3_HANDLE_MPD_8000 = 6,
        BENNETT_1_HANDLE_BLENDER = 7,
        BENNETT_2_HANDLE_BLENDER = 8,
        KRAUS_KRAUS_HEAD = 9,
        KRAUS_MTI_HEAD = 10,
        TOKHEIM_162 = 11,
        TOKHEIM_262 = 12,
        TOKHEIM_MMD = 13,
        TOKHEIM_TCS = 14,
        TOKHEIM_TCS_BLENDER = 15,
        TOKHEIM_TCS_VARIABLE_BLENDER = 16,
        NEL = 17,
        TATSUNO_STANDARD = 18,
        TATSUNO_775 = 19,
        /// <summary>
        /// Tatsuno models hold 18 to 20, the highest codes.
        /// </summary>
        TATSUNO_HYDROGEN = 20
    };
}

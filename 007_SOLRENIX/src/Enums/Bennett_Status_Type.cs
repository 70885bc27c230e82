/*
 * Names nine Bennett status kinds, numbered implicitly from 0.
 */
namespace SOLRENIX.Enums
{
    public enum Bennett_Status_Type
    {
        /// <summary>
        /// Inserting a member shifts the number of every member after it.
        /// </summary>
        BENNETT_ARM_STATUS,
        BENNETT_PREPAY_STATUS,
        BENNETT_DISPLAY_TIER_STATUS,
        BENNETT_TIER_BUTTON_STATUS,
        BENNETT_LIGHT_STATUS,
        BENNETT_PAID_OUT_STATUS,
        BENNETT_AUTH_HOSE_STATUS,
        BENNETT_MULTI_HOSE_STATUS,
        BENNETT_GRADE_BIT_OPTION_STATUS
    }
}

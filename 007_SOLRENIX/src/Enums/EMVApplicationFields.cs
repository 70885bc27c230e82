/*
 * Field identifiers for EMV application records.
 */
namespace SOLRENIX.Enums
{
    public enum EMVApplicationFields
    {
        /// <summary>
        /// RID is 0x41, and each later member takes the next value up to MODULUS at 0x56, so
        /// inserting a member shifts every code after it.
        /// </summary>
        RID = 0x41,
        NAME,
        PIX,
        VERSION,
        TAC_DEFAULT,
        TAC_DENIAL,
        TAC_ONLINE,
        DDOL,
        TDOL,
        SELECTION_INDICATOR,
        FLOOR_LIMIT,
        THRESHOLD,
        TARGET_PERCENT,
        MAX_PERCENT,
        TERM_CAP,
        PIN_BYPASS,
        SIGN_ALGORITHM,
        EXPONENT,
        NUMBER,
        HASH_ALGORITHM,
        HASH_VALUE,
        MODULUS,
    }
}

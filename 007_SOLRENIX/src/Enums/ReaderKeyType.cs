/*
 * Reader key entry types, numbered implicitly from 0.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// RKT_UNDEFINED is 0, so an unset key type reads as undefined; inserting a member shifts the
    /// later codes.
    /// </summary>
    public enum ReaderKeyType
    {
        RKT_UNDEFINED,
        RKT_NUMERIC,
        RKT_DES_NUMERIC,
        RKT_FUNCTION,
        RKT_AN_ALPHA_ONLY,
        RKT_AN_NUMERIC_ONLY,
        RKT_AN_ALPHA_NUMERIC,
        RKT_SECURE_PROMPT_NUMERIC,
        RKT_SECURE_PROMPT_NUMERIC_ENCRYPTED,
    }
}

namespace SOLRENIX.Enums
{
    /// <summary>
    /// The key entry types a KEYENTRYTYPE request can ask the reader for, numbered as the POS's
    /// ReaderKeyType: a secure prompt in clear or encrypted, or the function keys.
    /// </summary>
    public enum KeypadEntryType
    {
        EnableFunctionKeys = ReaderKeyType.RKT_FUNCTION,
        NumericWithProtection = ReaderKeyType.RKT_SECURE_PROMPT_NUMERIC,
        SecureNumeric = ReaderKeyType.RKT_SECURE_PROMPT_NUMERIC_ENCRYPTED
    }
}

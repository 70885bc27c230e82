namespace SOLRENIX.Enums
{
    /// <summary>
    /// The timeout sent with the open-chip-reader and function-key commands; MEDIUM is the
    /// builders' own default (100).
    /// </summary>
    public enum TerminalTimeoutSetting
    {
        MEDIUM = 100
    }
}

namespace SOLRENIX.Enums
{
    /// <summary>
    /// What a soft-key request does: set one key's label, clear all labels, turn the keys off, or
    /// turn them on with the labels set.
    /// </summary>
    public enum SoftKeyAction
    {
        SET,
        CLR,
        OFF,
        ON_USENEW
    }
}

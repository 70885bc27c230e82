namespace SOLRENIX.Enums
{
    /// <summary>
    /// Dispenser events written to the channel log by CommonLogging.LogDispenserEvent.
    /// </summary>
    public enum DispenserLogEvent
    {
        AUTHRECEIVED,
        AUTHSENT,
        DEAUTHRECEIVED,
        DEAUTHSENT,
        DRIVEAWAYDETECTED,
        ENDOFTRANSACTIONDETECTED,
        FLOWDETECTED,
        PAYOUTRECEIVED,
        PAYOUTSENT,
        PRICESENT,
        RESUMERECEIVED,
        RESUMESENT,
        STATUSCHANGED,
        STOPRECEIVED,
        STOPSENT
    }
}

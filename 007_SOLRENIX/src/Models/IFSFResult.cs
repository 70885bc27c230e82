namespace SOLRENIX.Models
{
    /// <summary>
    /// Result codes are compared as strings, so each constant's value is also its name and must not
    /// change.
    /// </summary>
    public class IFSFResult
    {
        // Common codes
        public const string Success = "Success";
        public const string PartialFailure = "PartialFailure";
        public const string Failure = "Failure";
        /// <summary>
        /// TimeOut and TimedOut are two separate codes with different values; a check for one does
        /// not match the other.
        /// </summary>
        public const string TimeOut = "TimeOut";

        // UPT Specific
        public const string FailureCardExpired = "FailureCardExpired";
        public const string EpsFailure = "EpsFailure";

        // LPT Specific
        public const string FailureInvalidTotal = "FailureInvalidTotal";
        public const string CardReadFailure = "CardReadFailure";

        // Access Service Specific
        public const string DeviceUnavailable = "DeviceUnavailable";

        // Others
        // Return by device if functionality not supported
        public const string Aborted = "Aborted";

        // Command time out by communication protocol
        public const string TimedOut = "TimedOut";

        // Common in operational data responses.
        public const string FormatError = "FormatError";

        // Common in operational data responses.
        public const string ParsingError = "ParsingError";

        // Common in operational data responses.
        public const string ValidationError = "ValidationError";

        // Common in operational data responses.
        public const string MissingMandatoryData = "MissingMandatoryData";

        // Device to CDM just before device effects a user logout.
        public const string Logout = "Logout";

        // Sent by device if it can not accept the command now.
        public const string Busy = "Busy";

        // Sent by device if it is not ready to accept the command because OPT is not logged on.
        public const string NoLogon = "NoLogon";

        // Sent by device if CDM attempts to change the logon while there is an operation in progress.
        // Could happen if the CDM does not check for existence of the TransactionID to ensure that there is an OPT logged on.
        // Example: Suppose CDM-1 sets TransactionID and then some other CDM-2 unconditionally sends a logon command; this will fail with WrongConfiguration.
        public const string WrongConfiguration = "WrongConfiguration";

        // Used by CDM to inform the device that its request failed due to host issues.
        public const string HostFailure = "HostFailure";
    }
}

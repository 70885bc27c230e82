/*
 * String constants naming result outcomes, grouped by the area that reports them, so callers
 * compare against one shared spelling instead of repeating literals.
 */
namespace SOLRENIX.Models.IFSF
{
    public class IFSFResult
    {
        //Generic Results
        public const string Success = "Success";
        /// <summary>
        /// PartialFailure is its own value, so a check that only tests for equality with Success
        /// treats a partial result as not successful.
        /// </summary>
        public const string PartialFailure = "PartialFailure";
        public const string Failure = "Failure";

        //Common Results
        public const string TimeOut = "TimeOut";

        //EITPT Specific Results
        public const string FailureCardExpired = "FailureCardExpired";
        public const string EpsFailure = "EpsFailure";

        //NFC Specific Results
        public const string FailureInvalidTotal = "FailureInvalidTotal";

        //EPS specific Results
        public const string CardReadFailure = "CardReadFailure";
        public const string DeviceUnavailable = "DeviceUnavailable";
        public const string Aborted = "Aborted";
        /// <summary>
        /// TimedOut differs from TimeOut above only by spelling, and an exact string comparison
        /// treats them as two separate outcomes, so match the spelling the reporting side uses.
        /// </summary>
        public const string TimedOut = "TimedOut";

        //Person Identification Specific Results
        public const string FormatError = "FormatError";
        public const string ParsingError = "ParsingError";
        public const string ValidationError = "ValidationError";
        public const string MissingMandatoryData = "MissingMandatoryData";

        //Login Specific Results
        public const string Logout = "Logout";
        public const string Busy = "Busy";
        public const string NoLogon = "NoLogon";

        //Prepay Manager Specific Results
        public const string WrongConfiguration = "WrongConfiguration";
        public const string HostFailure = "HostFailure";
    }
}

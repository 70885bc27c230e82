/*
 * Maps integer licensing error codes to descriptive records through one static lookup table, and
 * Get answers any code, catalogued or not. Each record holds a name, a message, a suggested action
 * and the origin method. The table is built once, when the class is first used, and is only read
 * after that: it is private, and Get only calls TryGetValue on it. Codes are six-digit values
 * grouped into families by their middle digits, such as 1001xx for hardware-id reads and 1004xx
 * for license validation. A few four-digit legacy codes stay listed so older logged values still
 * resolve, and each points to its replacement in SuggestedAction.
 */
using System;
using System.Collections.Generic;
using SOLRENIX.Models.Licensing;

namespace SOLRENIX.Diagnostics.Licensing
{
    /// <summary>
    /// Holds no state apart from the table. Concurrent reads of a Dictionary that is never written
    /// are supported by the framework, so Get needs no locking.
    /// </summary>
    public static class ErrorRegistry
    {
        /// <summary>
        /// Each key must equal the Code inside its ErrorInfo, because Get returns the stored record
        /// as is and callers see its Code, not the key they asked for. Keys must be unique: the
        /// collection initializer calls Add, so a repeated key throws while the static field is
        /// initialized, and every later use of the class then fails with
        /// TypeInitializationException. Entry order does not affect lookup, which is why
        /// 100104–100108 and 100499 can sit out of numeric order. 1002xx covers license file,
        /// SaveData and HKLM registry access, 1003xx decoding, 1005xx SaveData tamper checks,
        /// 1006xx redundancy paths, 1007xx shutdowns and 1008xx external time fetch.
        /// </summary>
        private static readonly Dictionary<int, ErrorInfo> map = new Dictionary<int, ErrorInfo>
        {
            // 1xx families: discovery/hardware id errors
            { 100101, new ErrorInfo(){ Code=100101, Name="WmiBiosSerialReadFailed", Message="Failed to read BIOS SerialNumber via WMI.", SuggestedAction="Verify WMI service, permissions, and Win32_BIOS availability.", Origin="Licensing.GetBiosId" } },
            { 100102, new ErrorInfo(){ Code=100102, Name="WmiProcessorIdReadFailed", Message="Failed to read CPU ProcessorId via WMI.", SuggestedAction="Verify WMI and Win32_Processor access.", Origin="Licensing.GetProcessorID" } },
            { 100103, new ErrorInfo(){ Code=100103, Name="WmiHddIdReadFailed", Message="Failed to read PhysicalMedia serial via WMI.", SuggestedAction="Check Win32_PhysicalMedia and disk access.", Origin="Licensing.GetHardDriveID" } },

            { 100201, new ErrorInfo(){ Code=100201, Name="LicenseFileNotFound", Message="License file not found.", SuggestedAction="Ensure license deployment or allow temp-license path.", Origin="Licensing.GetLicenseFromFile" } },
            { 100202, new ErrorInfo(){ Code=100202, Name="LicenseFileReadError", Message="Error reading license file.", SuggestedAction="Check file path, permissions, anti-virus locks.", Origin="Licensing.GetLicenseFromFile" } },
            { 100203, new ErrorInfo(){ Code=100203, Name="SaveDataReadError", Message="Failed reading encrypted SaveData.", SuggestedAction="Check redundant .dat/.bak files; verify decrypt key.", Origin="Licensing.ReadEncryptedDataFromFile" } },
            { 100204, new ErrorInfo(){ Code=100204, Name="SaveDataWriteError", Message="Failed writing SaveData to one or more redundancy paths.", SuggestedAction="Check ProgramData (or /var/lib) permissions; free space.", Origin="Licensing.WriteDataToFiles" } },

            { 100205, new ErrorInfo(){ Code=100205, Name="RegistryReadFailed", Message="Failed to read value from HKLM registry.", SuggestedAction="Check key path, value name, permissions, and 32/64-bit view.", Origin="Licensing.ReadHKLM" } },

            { 100104, new ErrorInfo(){ Code=100104, Name="WmiMacReadFailed", Message="Failed to read MAC address from WMI.", SuggestedAction="Check NIC configuration, ensure IPEnabled adapter present, verify WMI permissions.", Origin="Licensing.GetMacAddress" } },
            { 100105, new ErrorInfo(){ Code=100105, Name="RegistryMachineGuidReadFailed", Message="Failed to read MachineGuid from registry.", SuggestedAction="Check HKLM\\SOFTWARE\\Microsoft\\Cryptography key and permissions.", Origin="Licensing.GetMachineID" } },

            // 3xx/4xx families: license processing
            { 100301, new ErrorInfo(){ Code=100301, Name="DecryptFailure", Message="String decryption failure.", SuggestedAction="Validate encryption table and input format.", Origin="Licensing.DecryptString" } },
            { 100302, new ErrorInfo(){ Code=100302, Name="HexDecodeFailure", Message="Hex decoding failure (odd length/invalid char).", SuggestedAction="Verify hex input; inspect license payload.", Origin="Licensing.DecodeHexString" } },
            { 100401, new ErrorInfo(){ Code=100401, Name="InvalidLicenseFormat", Message="License layout invalid (header/sections).", SuggestedAction="Ensure format: TYPE + PRODID ^ DATE [ ^ EXP ].", Origin="Licensing.VerifyLicense" } },
            { 100402, new ErrorInfo(){ Code=100402, Name="InvalidLicenseDate", Message="License creation date invalid or in the future.", SuggestedAction="Check system UTC; validate dd/mm/yyyy HH:MM:SS parse.", Origin="Licensing.IsValidLicCreationDate" } },
            { 100403, new ErrorInfo(){ Code=100403, Name="InvalidExpiration", Message="Timed license expiration invalid.", SuggestedAction="Check EXP days integer; re-issue license.", Origin="Licensing.VerifyLicense" } },
            { 100404, new ErrorInfo(){ Code=100404, Name="LicenseExpired", Message="License expired (after grace).", SuggestedAction="Renew license or extend grace per policy.", Origin="Licensing.VerifyLicense" } },
            { 100405, new ErrorInfo(){ Code=100405, Name="ProductIdMismatch", Message="Product/host identifiers do not match.", SuggestedAction="Rehost license or correct device IDs.", Origin="Licensing.DoesLicIDMatchPCID" } },

            // 5xx: save data / time sniff / tamper
            { 100501, new ErrorInfo(){ Code=100501, Name="TimeSniffTamperBackwards", Message="System time moved backwards beyond threshold.", SuggestedAction="Validate NTP; check CMOS battery; block until corrected.", Origin="Licensing.UpdateSaveData" } },
            { 100502, new ErrorInfo(){ Code=100502, Name="NoValidSaveData", Message="No valid SaveData files located.", SuggestedAction="Allow first-run race or regenerate via GenerateDataFiles.", Origin="Licensing.UpdateSaveData" } },
            { 100503, new ErrorInfo(){ Code=100503, Name="SaveDataMismatch", Message="Redundant SaveData contents mismatch.", SuggestedAction="Restore by majority; investigate tampering.", Origin="Licensing.SaveDataTamperCheck" } },
            { 100504, new ErrorInfo(){ Code=100504, Name="SaveDataRecoveryWriteFailed", Message="Failed to restore missing/mismatched SaveData.", SuggestedAction="Fix path/permissions then retry recovery.", Origin="Licensing.SaveDataTamperCheck" } },

            // 6xx: Redundancy path migration
            { 100601, new ErrorInfo(){ Code=100601, Name="RedundancyPathMissing", Message="Expected redundancy path or legacy path missing.", SuggestedAction="Create directory; confirm migration flag.", Origin="Licensing.GetRedundancyPaths" } },

            // 7xx: runtime shutdown control
            { 100701, new ErrorInfo(){ Code=100701, Name="TimedLicenseShutdown", Message="Timed license reached expiration; shutting down.", SuggestedAction="Renew or convert to permanent license.", Origin="Licensing.TimeSniffThreadFunc" } },
            { 100702, new ErrorInfo(){ Code=100702, Name="TamperShutdown", Message="Tamper or unrecoverable state; shutting down.", SuggestedAction="Inspect error detail in logs before restart.", Origin="Licensing.TimeSniffThreadFunc" } },

            // 8xx: network/time failures
            { 100801, new ErrorInfo(){ Code=100801, Name="ExternalTimeFetchFailed", Message="Failed to fetch UTC from external source.", SuggestedAction="Check firewall/HTTP; fallback to system time rules.", Origin="Licensing.GetExternalUtcTime" } },

            // Legacy numeric placeholders → normalize (values remain present for backwards lookup)
            { 3333, new ErrorInfo(){ Code=3333, Name="Legacy_WmiBiosSerialReadFailed", Message="(Legacy) BIOS WMI failure.", SuggestedAction="Use 100101 going forward.", Origin="Licensing.GetBiosId" } },
            { 8888, new ErrorInfo(){ Code=8888, Name="Legacy_WmiProcessorIdReadFailed", Message="(Legacy) CPU WMI failure.", SuggestedAction="Use 100102 going forward.", Origin="Licensing.GetProcessorID" } },
            { 8880, new ErrorInfo(){ Code=8880, Name="Legacy_WmiHddIdReadFailed", Message="(Legacy) HDD WMI failure.", SuggestedAction="Use 100103 going forward.", Origin="Licensing.GetHardDriveID" } },
            { 9999, new ErrorInfo(){ Code=9999, Name="Legacy_MacReadFailed", Message="(Legacy) MAC read failure.", SuggestedAction="Use 100201/100203 per context.", Origin="Licensing.GetMacAddress" } },
            { 2222, new ErrorInfo(){ Code=2222, Name="Legacy_MachineGuidReadFailed", Message="(Legacy) MachineGuid read failure.", SuggestedAction="Use 100201/100203 per context.", Origin="Licensing.GetMachineID" } },
            { 1107, new ErrorInfo(){ Code=1107, Name="Legacy_ShutdownTriggered", Message="(Legacy) Shutdown after timed/tamper.", SuggestedAction="Use 100701/100702 per path.", Origin="Licensing.TimeSniffThreadFunc" } },
            { 100499, new ErrorInfo(){ Code=100499, Name="UnknownLicensingError", Message="Unhandled/unknown licensing failure.", SuggestedAction="Inspect surrounding logs and stack.", Origin="Licensing" } },
            { 100106, new ErrorInfo(){ Code=100106, Name="LinuxCommandFailed", Message="Linux command failed / timed out.", SuggestedAction="Validate command path/args; check permissions; extend timeout if needed.", Origin="Licensing.RunLinuxCommand" } },
            { 100107, new ErrorInfo(){ Code=100107, Name="FirstLineParseFailed", Message="Failed to parse first non-empty line from text.", SuggestedAction="Validate command/output format; ensure newline termination; log raw payload for inspection.", Origin="Licensing.GrepFirstLine" } },
            { 100108, new ErrorInfo(){ Code=100108, Name="IdNormalizeFailed", Message="Failed to normalize identifier string.", SuggestedAction="Validate input for null/invalid characters; inspect upstream source.", Origin="Licensing.RemoveInvalidIDChars" } },
        };

        /// <summary>
        /// Never returns null: a known code yields the record stored in the table, and any other
        /// code yields a fresh record built on each call. Callers can use the result directly and
        /// can spot a miss by Name "UnknownError" or Origin "Unknown". This is distinct from
        /// 100499, which is a catalogued catch-all for licensing. Because the fallback never
        /// throws, an unknown code cannot turn a logging path into an exception path.
        /// </summary>
        public static ErrorInfo Get(int code)
        {
            // Example: Get(100404) finds LicenseExpired with Origin Licensing.VerifyLicense, and
            // Get(3333) finds the legacy BIOS entry. Get(42) misses and falls through to the block
            // below, which keeps 42 as Code so logs still show the number that was asked for. Zero
            // and negative codes also miss, since no key is zero or negative.
            if (map.TryGetValue(code, out var info)) return info;
            // Unknown code fallback
            return new ErrorInfo
            {
                Code = code,
                Name = "UnknownError",
                Message = "Uncataloged error.",
                SuggestedAction = "Search logs for context.",
                Origin = "Unknown"
            };
        }
    }
}

/*
 * Translates a one-byte Bennett dispenser error code into a BennettErrorInfo holding the code, a
 * short display text and a longer description. A single switch covers every byte value: listed
 * codes get their own text, and all others fall to a generic unknown entry. So the method never
 * returns null for any input. Every call builds a new object, so a caller may change the result
 * without affecting later lookups.
 */
using SOLRENIX.Models.Dispensers;

namespace SOLRENIX.Enums
{
    /// <summary>
    /// Holds no state; each result depends only on the code passed in.
    /// </summary>
    public static class BennettErrorCodes
    {
        /// <summary>
        /// The byte parameter bounds input to 0–255, and every value in that range has exactly one
        /// outcome.
        /// </summary>
        public static BennettErrorInfo Get(byte code)
        {
            // Codes are not contiguous. Gaps such as 1, 10–12, 19–22, 57, 61–69, 78–82, 84–92,
            // 95–98, 100–212 and 214–255 all land in the default branch.
            switch (code)
            {
                // Zero is listed explicitly so a healthy status byte can go through the same
                // lookup and still produce readable text instead of UNKNOWN ERROR.
                case 0: return new BennettErrorInfo { Code = code, Text = "NO ERROR", Details = "No active Bennett error is reported." };
                case 2: return new BennettErrorInfo { Code = code, Text = "DATA RAM", Details = "Data RAM fault." };
                case 3: return new BennettErrorInfo { Code = code, Text = "ATC COLD", Details = "Automatic temperature compensation reports cold condition." };
                case 4: return new BennettErrorInfo { Code = code, Text = "ATC HOT", Details = "Automatic temperature compensation reports hot condition." };
                // 5 is reverse flow with no product letter; 6–9 are the same fault tagged A to D
                // in order.
                case 5: return new BennettErrorInfo { Code = code, Text = "REV FLO", Details = "Reverse flow detected." };
                case 6: return new BennettErrorInfo { Code = code, Text = "REVFLO A", Details = "Reverse flow detected on product A." };
                case 7: return new BennettErrorInfo { Code = code, Text = "REVFLO B", Details = "Reverse flow detected on product B." };
                case 8: return new BennettErrorInfo { Code = code, Text = "REVFLO C", Details = "Reverse flow detected on product C." };
                case 9: return new BennettErrorInfo { Code = code, Text = "REVFLO D", Details = "Reverse flow detected on product D." };
                // Pulser codes come in blocks of ten per letter: 13–18 for A, 23–28 for B, 33–38
                // for C and 43–48 for D. Within a block the last digit picks the fault: 3 short, 4
                // open, 5 reverse, 6 diagnostic, 7 general, 8 the 619 pulser. So 35 is pulser C
                // reverse and 48 is the 619 pulser on D.
                case 13: return new BennettErrorInfo { Code = code, Text = "PULSERAS", Details = "Pulser A short." };
                case 14: return new BennettErrorInfo { Code = code, Text = "PULSERAN", Details = "Pulser A open or not detected." };
                case 15: return new BennettErrorInfo { Code = code, Text = "PULSERAR", Details = "Pulser A reverse or invalid direction condition." };
                case 16: return new BennettErrorInfo { Code = code, Text = "PULSERAD", Details = "Pulser A diagnostic fault." };
                case 17: return new BennettErrorInfo { Code = code, Text = "PULSERAG", Details = "Pulser A general fault." };
                case 18: return new BennettErrorInfo { Code = code, Text = "619 PR A", Details = "619 pulser fault on side/product A." };
                // Same layout as the A block, shifted up by ten.
                case 23: return new BennettErrorInfo { Code = code, Text = "PULSERBS", Details = "Pulser B short." };
                case 24: return new BennettErrorInfo { Code = code, Text = "PULSERBN", Details = "Pulser B open or not detected." };
                case 25: return new BennettErrorInfo { Code = code, Text = "PULSERBR", Details = "Pulser B reverse or invalid direction condition." };
                case 26: return new BennettErrorInfo { Code = code, Text = "PULSERBD", Details = "Pulser B diagnostic fault." };
                case 27: return new BennettErrorInfo { Code = code, Text = "PULSERBG", Details = "Pulser B general fault." };
                case 28: return new BennettErrorInfo { Code = code, Text = "619 PR B", Details = "619 pulser fault on side/product B." };
                // Same last-digit rule, for letter C.
                case 33: return new BennettErrorInfo { Code = code, Text = "PULSERCS", Details = "Pulser C short." };
                case 34: return new BennettErrorInfo { Code = code, Text = "PULSERCN", Details = "Pulser C open or not detected." };
                case 35: return new BennettErrorInfo { Code = code, Text = "PULSERCR", Details = "Pulser C reverse or invalid direction condition." };
                case 36: return new BennettErrorInfo { Code = code, Text = "PULSERCD", Details = "Pulser C diagnostic fault." };
                case 37: return new BennettErrorInfo { Code = code, Text = "PULSERCG", Details = "Pulser C general fault." };
                case 38: return new BennettErrorInfo { Code = code, Text = "619 PR C", Details = "619 pulser fault on side/product C." };
                case 43: return new BennettErrorInfo { Code = code, Text = "PULSERDS", Details = "Pulser D short." };
                case 44: return new BennettErrorInfo { Code = code, Text = "PULSERDN", Details = "Pulser D open or not detected." };
                case 45: return new BennettErrorInfo { Code = code, Text = "PULSERDR", Details = "Pulser D reverse or invalid direction condition." };
                case 46: return new BennettErrorInfo { Code = code, Text = "PULSERDD", Details = "Pulser D diagnostic fault." };
                case 47: return new BennettErrorInfo { Code = code, Text = "PULSERDG", Details = "Pulser D general fault." };
                case 48: return new BennettErrorInfo { Code = code, Text = "619 PR D", Details = "619 pulser fault on side/product D." };
                // Low product is defined only for A and B, while the forward flow codes that
                // follow cover all four letters, 53 for A through 56 for D.
                case 51: return new BennettErrorInfo { Code = code, Text = "LOPROD A", Details = "Low product condition on A." };
                case 52: return new BennettErrorInfo { Code = code, Text = "LOPROD B", Details = "Low product condition on B." };
                case 53: return new BennettErrorInfo { Code = code, Text = "FORFLO A", Details = "Forward flow fault on A." };
                case 54: return new BennettErrorInfo { Code = code, Text = "FORFLO B", Details = "Forward flow fault on B." };
                case 55: return new BennettErrorInfo { Code = code, Text = "FORFLO C", Details = "Forward flow fault on C." };
                case 56: return new BennettErrorInfo { Code = code, Text = "FORFLO D", Details = "Forward flow fault on D." };
                // 58 is the only code carrying letter E, and there is no 57, so it falls outside
                // the pulser block pattern.
                case 58: return new BennettErrorInfo { Code = code, Text = "619 PR E", Details = "619 pulser fault on side/product E." };
                case 59: return new BennettErrorInfo { Code = code, Text = "BLEND", Details = "Blend fault." };
                case 60: return new BennettErrorInfo { Code = code, Text = "GOPOSTAL", Details = "Go postal fault." };
                // 70–77 form one contiguous run of calibration, range, vacuum, totalizer, seal and
                // vapor test faults.
                case 70: return new BennettErrorInfo { Code = code, Text = "NO ECAL", Details = "Electronic calibration data missing." };
                case 71: return new BennettErrorInfo { Code = code, Text = "OUTRANGE", Details = "Out of range condition." };
                case 72: return new BennettErrorInfo { Code = code, Text = "VACINTER", Details = "Vacuum interruption." };
                case 73: return new BennettErrorInfo { Code = code, Text = "ETOTFAIL", Details = "Electronic totalizer failure." };
                case 74: return new BennettErrorInfo { Code = code, Text = "UNSEALED", Details = "Unit is unsealed." };
                case 75: return new BennettErrorInfo { Code = code, Text = "VACSIDE1", Details = "Vacuum fault on side 1." };
                case 76: return new BennettErrorInfo { Code = code, Text = "VACSIDE2", Details = "Vacuum fault on side 2." };
                case 77: return new BennettErrorInfo { Code = code, Text = "VAPOR TST", Details = "Vapor test fault." };
                // 83, 93 and 94 are isolated codes for disconnection and circuit faults, outside
                // any block.
                case 83: return new BennettErrorInfo { Code = code, Text = "PDISCONN", Details = "Pulser disconnected." };
                case 93: return new BennettErrorInfo { Code = code, Text = "PCIRCUIT", Details = "Pulser circuit fault." };
                case 94: return new BennettErrorInfo { Code = code, Text = "619DISCN", Details = "619 device disconnected." };
                case 99: return new BennettErrorInfo { Code = code, Text = "GENERAL", Details = "General fault." };
                // 213 is the only code above 99 with its own text.
                case 213: return new BennettErrorInfo { Code = code, Text = "DOORSENS", Details = "Door sensor fault." };
                // An unlisted byte still keeps its value in Code, so the caller can log the raw
                // number next to the generic text.
                default: return new BennettErrorInfo { Code = code, Text = "UNKNOWN ERROR", Details = "Unknown Bennett error code." };
            }
        }
    }
}

/*
 * Turns operator input into text blocks and sends them through the shared TransportHelper,
 * returning the reply text unchanged. Each block is a verb line followed by Key=Value lines, every
 * line ending in CRLF. SendPccLike is the entry point: text that already looks like a block goes
 * straight to SendRawCfText, while short pump commands are uppercased and dispatched by their
 * leading letter to the block builders. All builders end in SendRawCfText, so every outgoing block
 * passes through the same newline normalization. A few inputs never reach the transport and get a
 * locally built error block in the same Key=Value shape instead.
 */
using System;
using System.Text;

namespace FD2TestUtility.Services
{
    public sealed class FdCfTextService
    {
        /// <summary>
        /// Shared sender; the service holds no other state, so each call is one independent send
        /// and receive.
        /// </summary>
        private readonly TransportHelper transport;

        public FdCfTextService(TransportHelper transport)
        {
            this.transport = transport;
        }

        /// <summary>
        /// Send raw FD CF text payload as native UTF-8 text.
        /// If caller includes newlines, they are normalized to CRLF to match FD CF expectations.
        /// </summary>
        public string SendRawCfText(string cfText)
        {
            // Normalizing before encoding means a block typed with bare LF or CR still goes out
            // with CRLF line ends; null or empty input becomes an empty payload that is still
            // passed to the transport.
            var normalized = NormalizeToCRLF(cfText);
            var outBuf = Encoding.UTF8.GetBytes(normalized);
            return transport.SendReceive(outBuf);
        }

        /// <summary>
        /// Translate PCC-like short commands that users are familiar with into FD CF verbs.
        /// For now we only support a small, common subset. If the input already contains
        /// CRLF or '=' it's treated as raw CF and forwarded untouched.
        /// </summary>
        /// <param name="pccCommand">PCC short command e.g. J010W500440DT00001, A01W999999, D01</param>
        /// <returns>Raw response from FD CF</returns>
        public string SendPccLike(string pccCommand)
        {
            // Null, empty or whitespace-only input returns an empty string without any send.
            if (string.IsNullOrWhiteSpace(pccCommand))
                return string.Empty;

            // If already in FD CF form, forward as-is
            if (pccCommand.IndexOf('=') >= 0 || pccCommand.IndexOf('\n') >= 0 || pccCommand.IndexOf('\r') >= 0)
                return SendRawCfText(pccCommand);

            // The raw check above runs on the untouched input, so raw blocks keep their case and
            // spacing; only the short-command path is trimmed and uppercased, so d01 is handled as
            // D01.
            var cmd = pccCommand.Trim().ToUpperInvariant();
            if (cmd.Length == 0)
                return string.Empty;

            // J: Price set (PCC): J + fp(2) + prog(1) + 'W' + tier1(6) + tier2(6) [+ more fields]
            // We translate to FD CF PRICE verb with minimal fields: FuelingPosition, Hose, Tier1, Tier2.
            if (cmd[0] == 'J')
            {
                return TranslatePccJToFd(cmd);
            }

            // A: Authorize (PCC): A + fp(2) + hose(1) + limitType(1) + amount(6)
            // limitType 4 => DEAUTH, 0 or 2 => MOP 2, otherwise MOP 1
            if (cmd[0] == 'A' && !cmd.StartsWith("AUTH"))
            {
                // The AUTH exclusion sends AUTH and AUTHF to their own branches further down; any
                // other input starting with A, including one that is too short, goes to
                // TranslatePccAToFd, which reports it as malformed.
                return TranslatePccAToFd(cmd);
            }

            // D: Resume (PCC-like): D + fp (2 digits)
            if (cmd[0] == 'D' && cmd.Length >= 3)
            {
                // Only characters 1 and 2 are read as the position, with no digit check, and
                // anything after them is ignored, so D01X still resumes position 01; a lone D or
                // D1 is too short and drops through to the fallback at the end.
                string fp = cmd.Substring(1, 2);
                return SendCFBlock("RESUME", "FuelingPosition", fp);
            }

            // C: Stop (PCC-like): C + fp (2 digits)
            if (cmd[0] == 'C' && cmd.Length >= 3)
            {
                string fp = cmd.Substring(1, 2);
                return SendCFBlock("STOP", "FuelingPosition", fp);
            }

            // N: Deauthorize (PCC-like): N + fp (2 digits)
            if (cmd[0] == 'N' && cmd.Length >= 3)
            {
                string fp = cmd.Substring(1, 2);
                return SendCFBlock("DEAUTHORIZE", "FuelingPosition", fp);
            }

            // B: Sale info request (PCC-like): B + fp (2 digits)
            if (cmd[0] == 'B' && cmd.Length >= 3)
            {
                string fp = cmd.Substring(1, 2);
                return SendCFBlock("SALEINFO", "FuelingPosition", fp);
            }

            // Unknown in PCC compat -> show an error response without sending to FD
            if (cmd == "F1" || cmd == "FE" || cmd == "*T")
            {
                // These codes get a local error block and nothing is sent.
                return "Error=SYSTEM_INVALID_FUNC\r\nCode=1\r\nMessage=Unknown command\r\n";
            }

            // AUTHF<fp><hose>: Authorize with fillup (MOP=F, Limit=999999)
            if (cmd.StartsWith("AUTHF") && cmd.Length >= 7)
            {
                // Must be tested before the AUTH branch because AUTHF also starts with AUTH;
                // characters 5 and 6 are the position and the hose character is not read, so
                // AUTHF01 and AUTHF011 both authorize position 01 for fill-up.
                string fp = cmd.Substring(5, 2);
                return SendFdAuthorizeFillup(fp, null);
            }

            // AUTH<fp><hose>: Authorize with MOP=1 and Limit=0; hose optional.
            if (cmd.StartsWith("AUTH") && cmd.Length >= 6)
            {
                // E.g. AUTH01 sends AUTHORIZE with FuelingPosition=01, MOP=1 and Limit=000000,
                // with no Hose line.
                string fp = cmd.Substring(4, 2);
                return SendFdAuthorizeMopLimit(fp, null, 1, 0);
            }

            // Fallback: pass through as raw CF body anyway
            return SendCFBlock(cmd, "FuelingPosition", "01");
        }

        /// <summary>
        /// Builds a two-line block, the verb and then one Key=Value line, e.g. RESUME then
        /// FuelingPosition=01, each ended by CRLF.
        /// </summary>
        private string SendCFBlock(string verb, string key, string val)
        {
            var sb = new StringBuilder();
            sb.Append(verb).Append("\r\n");
            sb.Append(key).Append('=').Append(val).Append("\r\n");
            return SendRawCfText(sb.ToString());
        }

        /// <summary>
        /// Builds an AUTHORIZE block with position, optional hose, MOP number and limit, one
        /// Key=Value line each, in that order.
        /// </summary>
        private string SendFdAuthorizeMopLimit(string fp, int? hose, int mop, int limitCents)
        {
            var sb = new StringBuilder();
            sb.Append("AUTHORIZE\r\n");
            sb.Append("FuelingPosition=").Append(fp).Append("\r\n");
            if (hose.HasValue) sb.Append("Hose=").Append(hose.Value).Append("\r\n");
            sb.Append("MOP=").Append(mop).Append("\r\n");
            // Limit is zero-padded to six digits, e.g. 25 becomes 000025; values above 999999
            // print with more digits. Hose is written only when given, and every caller here
            // passes null.
            sb.Append("Limit=").Append(limitCents.ToString("000000")).Append("\r\n");
            return SendRawCfText(sb.ToString());
        }

        /// <summary>
        /// Same layout as SendFdAuthorizeMopLimit but with fixed MOP=F and Limit=999999; reached
        /// from AUTHF commands and from A commands whose amount is 999999.
        /// </summary>
        private string SendFdAuthorizeFillup(string fp, int? hose)
        {
            var sb = new StringBuilder();
            sb.Append("AUTHORIZE\r\n");
            sb.Append("FuelingPosition=").Append(fp).Append("\r\n");
            if (hose.HasValue) sb.Append("Hose=").Append(hose.Value).Append("\r\n");
            // Fillup semantics: MOP=F and Limit=999999
            sb.Append("MOP=F\r\n");
            sb.Append("Limit=999999\r\n");
            return SendRawCfText(sb.ToString());
        }

        private string TranslatePccJToFd(string upper)
        {
            // J010W500440DT00001
            // 0:'J'
            // 1-2: fp (01)
            // 3: prog (0)
            // 4: separator 'W'
            // 5-10: Tier1 (500440)
            // 11-16: Tier2 (DT0000)
            // 17+: optional extras (DS0003, DT0001, etc.) not forwarded
            if (upper.Length < 17)
                return "Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Malformed J command\r\n";

            string fp = upper.Substring(1, 2);
            // The character at index 3, the prog field in the layout above, is sent as the Hose
            // value; a non-digit gives its code distance from '0', e.g. A gives 17.
            int hose = upper[3] - '0';
            int wIndex = upper.IndexOf('W');
            // Both tiers are read relative to the first W, which needs 12 characters after it;
            // e.g. J010W500440DT00001 has W at index 4, so Tier1 is 500440 and Tier2 is DT0000.
            if (wIndex < 0 || wIndex + 13 > upper.Length)
                return "Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Malformed J command\r\n";
            string tier1 = upper.Substring(wIndex + 1, 6);
            string tier2 = upper.Substring(wIndex + 7, 6);

            // FD PRICE expects numeric strings; left-trim zeros
            string t1 = TrimLeftZeros(tier1);
            // TrimLeftZeros keeps letters, so DT0000 is passed unchanged while 000440 becomes 440
            // and 000000 becomes 0.
            string t2 = TrimLeftZeros(tier2);

            // The slowdown point is passed as null, so a PRICE block built from a J command never
            // carries that line.
            return SendFdPriceTier12(fp, hose, t1, t2, null);
        }

        private string TranslatePccAToFd(string upper)
        {
            // A010F000025 etc
            // 0:'A', 1-2: fp, 3: hose, 4: type, 5-10: amount
            if (upper.Length < 11)
                return "Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Malformed A command\r\n";

            string fp = upper.Substring(1, 2);
            // Index 3 (hose) is skipped; index 4 selects the action and indices 5 to 10 hold the
            // amount.
            char limitTypeChar = upper[4];
            string amount = upper.Substring(5, 6);

            // Type 4 deauthorizes whatever the amount is.
            if (limitTypeChar == '4')
            {
                return SendCFBlock("DEAUTHORIZE", "FuelingPosition", fp);
            }

            // Fillup pattern: amount == 999999 => fillup
            if (amount == "999999")
            {
                // Fill-up is decided by the amount alone, so it wins over every limit type except
                // 4.
                return SendFdAuthorizeFillup(fp, null);
            }

            // MOP mapping for capped authorize
            int mop = (limitTypeChar == '0' || limitTypeChar == '2') ? 2 : 1;
            // E.g. A010F000025: type F maps to MOP 1 and the amount parses to 25, sending
            // Limit=000025; an amount that does not parse gets the malformed-command block.
            if (!int.TryParse(TrimLeftZeros(amount), out int limitCents))
                return "Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Malformed A command\r\n";
            // Hose unspecified in PCC short form; use generic authorize without Hose.
            return SendFdAuthorizeMopLimit(fp, null, mop, limitCents);
        }

        /// <summary>
        /// Writes the PRICE block; the SlowdownPoint line, when present, comes before Hose, so the
        /// key order is FuelingPosition, SlowdownPoint, Hose, Tier1, Tier2.
        /// </summary>
        private string SendFdPriceTier12(string fp, int hose, string tier1, string tier2, string slowdownPoint)
        {
            var sb = new StringBuilder();
            sb.Append("PRICE\r\n");
            sb.Append("FuelingPosition=").Append(fp).Append("\r\n");
            if (!string.IsNullOrEmpty(slowdownPoint))
                sb.Append("SlowdownPoint=").Append(slowdownPoint).Append("\r\n");
            sb.Append("Hose=").Append(hose).Append("\r\n");
            sb.Append("Tier1=").Append(tier1).Append("\r\n");
            sb.Append("Tier2=").Append(tier2).Append("\r\n");
            // Let FD default product
            return SendRawCfText(sb.ToString());
        }

        /// <summary>
        /// Collapses CRLF and lone CR to LF first and only then expands every LF, so existing CRLF
        /// pairs are not doubled: A CRLF B CR C LF becomes A, B and C each followed by CRLF.
        /// </summary>
        private string NormalizeToCRLF(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Ensure all newlines are CRLF
            return s.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        }

        private string TrimLeftZeros(string s)
        {
            var v = (s ?? string.Empty).TrimStart('0');
            // An all-zero or empty field trims to nothing and is returned as 0, so the key never
            // gets an empty value.
            return v.Length == 0 ? "0" : v;
        }
    }
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace AlteRel
{
    /// <summary>
    /// Helpers shared by every program: logging through <see cref="RotatingLogger"/>, lenient
    /// parsing of protocol and configuration fields, hex and check-byte helpers, and file moves.
    /// </summary>
    public static class Utils
    {
        public const string ThreadLogFile = "Threads.log";

        /// <summary>
        /// Writes msg to the rotating log named by file (no log when file is null). includeTime
        /// appends t, includeVersion puts the version in front; a level of ERROR or more tags the line.
        /// </summary>
        public static void LogMsg(string msg, string? file, Exception? exc = null, int spacesbelow = 0, DateTime? t = null, bool includeTime = true, bool includeVersion = true, int level = LogLevel.INFO, string? version = null)
        {
            string prefix = (includeVersion && version != null ? "[" + version + "] " : "") + (level >= LogLevel.ERROR ? "ERROR " : "");
            RotatingLogger.Log(prefix + msg, file, exc, spacesbelow, includeTime ? t : null);
        }

        public static void LogAndPrintMsg(string msg, string? file, Exception? exc = null, string? version = null)
        {
            RotatingLogger.LogAndPrint(version == null ? msg : "[" + version + "] " + msg, file, exc);
        }

        public static void LogThreadCreation(string threadName) => RotatingLogger.Log("Thread created: " + threadName, ThreadLogFile);

        public static void LogThreadDeletion(string threadName) => RotatingLogger.Log("Thread ended: " + threadName, ThreadLogFile);

        public static string FormatTimestampWithTimezone(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);

        public static int ParseInt(string? s) => int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        public static decimal ParseDecimal(string? s) => decimal.TryParse(s?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0;

        /// <summary>"true"/"false" in any case, or "1"/"Y" for true; anything else is false.</summary>
        public static bool ParseBoolean(string? s)
        {
            s = s?.Trim();
            if (bool.TryParse(s, out bool v)) { return v; }
            return s == "1" || string.Equals(s, "Y", StringComparison.OrdinalIgnoreCase);
        }

        public static DateTime? ParseDateTime(object? o)
        {
            if (o is DateTime dt) { return dt; }
            if (o == null || o is DBNull) { return null; }
            return DateTime.TryParse(o.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime v) ? v : null;
        }

        public static string GetInitials(string name) =>
            string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0])));

        /// <summary>Eight hex digits holding an IEEE-754 single, as a decimal; 0 when not a number.</summary>
        public static decimal Hex32toDec(string hex)
        {
            float f = BitConverter.Int32BitsToSingle(unchecked((int)Convert.ToUInt32(hex, 16)));
            return float.IsNaN(f) || float.IsInfinity(f) ? 0 : (decimal)f;
        }

        public static int HexStringToInt(string hex) => Convert.ToInt32(hex, 16);

        public static string HexStringToBinaryString(string hex) =>
            string.Concat(hex.Select(c => Convert.ToString(Convert.ToInt32(c.ToString(), 16), 2).PadLeft(4, '0')));

        public static string ByteArrayToHexString(byte[]? bytes) => bytes == null ? "" : Convert.ToHexString(bytes);

        public static byte[] ConvertHexStringToByteArray(string hex) => Convert.FromHexString(hex);

        /// <summary>One byte per character, two upper-case hex digits each.</summary>
        public static string CharStringToHexString(string s) => string.Concat(s.Select(c => ((int)c).ToString("X2")));

        public static string HexStringToCharString(string hex) => new string(Convert.FromHexString(hex).Select(b => (char)b).ToArray());

        public static string MD5(string s) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(s)));

        public static string FormatXml(string xml)
        {
            try { return XDocument.Parse(xml).ToString(); }
            catch { return xml; }
        }

        /// <summary>XOR of all bytes (the PAM/PIB check byte); an empty array gives 0.</summary>
        public static byte calculateLRC(byte[] bytes)
        {
            byte lrc = 0;
            foreach (byte b in bytes) { lrc ^= b; }
            return lrc;
        }

        /// <summary>The PCC check digit: the byte sum negated, low seven bits.</summary>
        public static byte calculateCheckDigit(byte[] bytes)
        {
            byte sum = 0;
            foreach (byte b in bytes) { sum += b; }
            return (byte)(unchecked((byte)(0 - sum)) & 0x7F);
        }

        /// <summary>Shows control characters as tags, e.g. STX, AB, ETX as [02](STX)AB[03](ETX).</summary>
        public static string ExtractControlChars(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '\u0002': sb.Append("[02](STX)"); break;
                    case '\u0003': sb.Append("[03](ETX)"); break;
                    case '\u0006': sb.Append("[06](ACK)"); break;
                    case '\u0015': sb.Append("[15](NAK)"); break;
                    case '\r': case '\n': sb.Append(ch); break;
                    default:
                        if (ch < 32 || ch == 127) sb.Append("0x").Append(((int)ch).ToString("X2"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        public static bool DeleteDirectory(string path, string logfile)
        {
            try
            {
                if (Directory.Exists(path)) { Directory.Delete(path, true); }
                return true;
            }
            catch (Exception e)
            {
                LogMsg("DeleteDirectory " + path, logfile, e);
                return false;
            }
        }

        /// <summary>
        /// Moves every file and folder of src into dst, except the excluded full paths; a folder
        /// that dst already has receives the contents of its namesake.
        /// </summary>
        public static bool MoveDirContents(string src, string dst, string logfile, params string[] excludedDirs)
        {
            try
            {
                var excluded = excludedDirs.Select(d => Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar)).ToList();
                Directory.CreateDirectory(dst);
                foreach (string dir in Directory.GetDirectories(src))
                {
                    if (excluded.Contains(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar))) { continue; }
                    string target = Path.Combine(dst, Path.GetFileName(dir));
                    if (!Directory.Exists(target)) { Directory.Move(dir, target); }
                    else if (MoveDirContents(dir, target, logfile)) { Directory.Delete(dir); }
                    else { return false; }
                }
                foreach (string file in Directory.GetFiles(src))
                {
                    File.Move(file, Path.Combine(dst, Path.GetFileName(file)), true);
                }
                return true;
            }
            catch (Exception e)
            {
                LogMsg("MoveDirContents " + src + " -> " + dst, logfile, e);
                return false;
            }
        }

        /// <summary>SHA-256 of the file as lower-case hex, as MySQL's SHA2() and sha256sum print it.</summary>
        public static string FileCheckSumSHA2(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }
}

using System;
using System.Security.Cryptography;

namespace AlteRel.Telneno
{
    /// <summary>
    /// Mode values as they appear in the mode byte; PrimeMode ignores any byte that IsValidMode
    /// rejects, so None is never selected that way.
    /// </summary>
    public enum TelnenoMode : byte
    {
        None = 0x00,
        NonEncrypted = 0x06,
        Encrypted = 0x16,
        Encrypted2 = 0x26,
        V3_NonEncrypted = 0x36,
        V3_Encrypted = 0x46,
        V3_Encrypted2 = 0x56,
    }

    /// <summary>
    /// Byte stuffing helpers.
    ///
    /// Byte 0x10 is an escape prefix.
    /// Examples:
    ///   10 30 -> 00
    ///   10 46 -> FF
    ///   10 31 -> 10
    /// </summary>
    public static class TelnenoUtils
    {
        /// <summary>
        /// None (0x00) is deliberately excluded, so a zero byte can never select a mode.
        /// </summary>
        public static bool IsValidMode(byte val) =>
            val == (byte)TelnenoMode.NonEncrypted ||
            val == (byte)TelnenoMode.Encrypted ||
            val == (byte)TelnenoMode.Encrypted2 ||
            val == (byte)TelnenoMode.V3_NonEncrypted ||
            val == (byte)TelnenoMode.V3_Encrypted ||
            val == (byte)TelnenoMode.V3_Encrypted2;

        public static byte[] Escape(byte[]? src)
        {
            if (src == null) return Array.Empty<byte>();

            // Worst case every byte is escaped into two, so twice the input length always suffices
            // before trimming.
            byte[] dest = new byte[src.Length * 2];
            int di = 0;

            foreach (byte b in src)
            {
                if (b == 0x00)
                {
                    dest[di++] = 0x10;
                    dest[di++] = 0x30;
                }
                else if (b == 0xFF)
                {
                    dest[di++] = 0x10;
                    dest[di++] = 0x46;
                }
                else if (b == 0x10)
                {
                    dest[di++] = 0x10;
                    dest[di++] = 0x31;
                }
                else
                {
                    dest[di++] = b;
                }
            }

            // Trims to the bytes actually written; an empty input yields an empty array.
            Array.Resize(ref dest, di);
            return dest;
        }

        /// <summary>
        /// Feed one raw byte from the transport.
        /// Returns true when a logical data byte is available in <paramref name="value"/>.
        /// Returns false while the current raw byte is the escape prefix.
        /// The caller must keep passing the same gotFlag state across calls.
        /// </summary>
        public static bool TryUnescape(byte raw, ref bool gotFlag, out byte value)
        {
            // The byte after a 0x10 prefix is decoded here, and the flag is cleared first so only
            // one byte is ever treated as an escape code.
            if (gotFlag)
            {
                gotFlag = false;

                if (raw == 0x30)
                {
                    value = 0x00;
                    return true;
                }

                if (raw == 0x46)
                {
                    value = 0xFF;
                    return true;
                }

                if (raw == 0x31)
                {
                    value = 0x10;
                    return true;
                }

                // Unknown escape code: pass through.
                value = raw;
                return true;
            }

            // A bare 0x10 only arms the flag; value is a placeholder and must be ignored because
            // false is returned.
            if (raw == 0x10)
            {
                gotFlag = true;
                value = 0x00;
                return false;
            }

            value = raw;
            return true;
        }

        /// <summary>
        /// Filled from the cryptographic random generator, so each session seed is unpredictable.
        /// </summary>
        public static byte[] GenerateRandom16()
        {
            byte[] seed = new byte[16];
            RandomNumberGenerator.Fill(seed);
            return seed;
        }
    }
}

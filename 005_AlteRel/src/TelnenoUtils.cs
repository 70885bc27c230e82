/*
 * InitializeForTelneno keys the shared cipher and writes a random 16-byte seed to the stream, and
 * AdjustTxBytes turns a payload into wire bytes for a mode. The escape helpers map 0x00, 0xFF and
 * 0x10 to two-byte sequences led by 0x10, and back again. The cipher keeps stream state across
 * calls, so bytes must be encrypted in send order.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace AlteRel
{
    public enum TelnenoMode : byte
    {
        None = 0x06,
        Old  = 0x16,
        New  = 0x26,
    }

    public static class TelnenoUtils
    {
        public static void InitializeForTelneno(Stream dataStream, TelnenoMode mode, TelnenoCipher cipher)
        {
            if (dataStream == null) throw new ArgumentNullException(nameof(dataStream));
            if (cipher == null) throw new ArgumentNullException(nameof(cipher));
            // Modes other than Old and New leave both the cipher and the stream untouched.
            if (mode != TelnenoMode.Old && mode != TelnenoMode.New) return;

            cipher.Initialize(TelnenoCryptoConstants.LegacyRijndaelKey16);

            byte[] r = new byte[16];
            using (RandomNumberGenerator g = RandomNumberGenerator.Create())
            {
                g.GetBytes(r);
            }
            // The seed starts both registers and is written escaped but unencrypted.
            cipher.Seed(r);

            byte[] escaped = EscapeTelnenoBytes(r);
            dataStream.Write(escaped, 0, escaped.Length);
        }

        public static byte[] EscapeTelnenoBytes(byte[] src)
        {
            if (src == null) return Array.Empty<byte>();
            // Each byte escapes to at most two bytes, so twice the input length always fits and
            // the array is trimmed afterwards; for example, {0x00, 0x41, 0x10} becomes {0x10,
            // 0x30, 0x41, 0x10, 0x31}.
            byte[] tmp = new byte[src.Length * 2];
            int w = 0;
            for (int i = 0; i < src.Length; i++)
            {
                byte b = src[i];
                if (b == 0x00) { tmp[w++] = 0x10; tmp[w++] = 0x30; }
                else if (b == 0xFF) { tmp[w++] = 0x10; tmp[w++] = 0x46; }
                else if (b == 0x10) { tmp[w++] = 0x10; tmp[w++] = 0x31; }
                else { tmp[w++] = b; }
            }
            Array.Resize(ref tmp, w);
            return tmp;
        }

        public static bool TryUnescapeTelnenoByte(byte raw, ref bool gotFlagByte, out byte value)
        {
            if (gotFlagByte)
            {
                gotFlagByte = false;
                if (raw == 0x30) { value = 0x00; return true; }
                if (raw == 0x46) { value = 0xFF; return true; }
                if (raw == 0x31) { value = 0x10; return true; }
                // An unknown byte after 0x10 clears the flag and yields nothing.
                value = 0; return false;
            }

            // 0x10 only opens a sequence; the caller passes the flag back in with the next byte.
            if (raw == 0x10) { gotFlagByte = true; value = 0; return false; }
            value = raw; return true;
        }

        public static byte[] AdjustTxBytes(byte[] payload, TelnenoMode mode, TelnenoCipher cipher)
        {
            if (payload == null) payload = Array.Empty<byte>();

            if (mode == TelnenoMode.None)
            {
                return EscapeTelnenoBytes(payload);
            }

            if (mode == TelnenoMode.New)
            {
                byte[] enc = new byte[payload.Length];
                for (int i = 0; i < payload.Length; i++) enc[i] = cipher.EncryptByte(payload[i]);
                // Escaping comes after encryption because ciphertext may contain any byte value.
                return EscapeTelnenoBytes(enc);
            }

            if (mode == TelnenoMode.Old)
            {
                int len = payload.Length;
                // The clear total counts the two encrypted length bytes plus the payload, and only
                // its low 16 bits are written; for example, 3 payload bytes give a total of 5 and
                // a 9-byte frame before escaping.
                int total = len + 2;

                byte[] tmp = new byte[6 + len];
                int idx = 0;
                tmp[idx++] = 0xAA;
                tmp[idx++] = 0xAA;
                tmp[idx++] = (byte)((total >> 8) & 0xFF);
                tmp[idx++] = (byte)(total & 0xFF);
                tmp[idx++] = cipher.EncryptByte((byte)((len >> 8) & 0xFF));
                tmp[idx++] = cipher.EncryptByte((byte)(len & 0xFF));
                for (int i = 0; i < payload.Length; i++) tmp[idx++] = cipher.EncryptByte(payload[i]);
                return EscapeTelnenoBytes(tmp);
            }

            return EscapeTelnenoBytes(payload);
        }

        public static bool IsAckOrEnc(byte code)
        {
            return code == 0x06 || code == 0x16 || code == 0x26;
        }
    }
}

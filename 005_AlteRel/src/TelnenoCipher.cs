/*
 * Runs AES as a byte-at-a-time stream cipher in 128-bit cipher feedback mode, with separate
 * feedback registers for sending and receiving. Initialize sets the key and Seed gives both
 * registers the same 16 bytes. After that, each byte call uses one keystream byte and re-encrypts
 * the register once all 16 are used.
 */
using System;
using System.Security.Cryptography;

namespace AlteRel
{
    public sealed class TelnenoCipher
    {
        private Aes aes;
        /// <summary>
        /// ECB encryptor with no padding, used only as the raw block function; decryption uses it
        /// too, because this mode only ever encrypts the register.
        /// </summary>
        private ICryptoTransform aesEcb;
        private byte[] encIv = new byte[16];
        /// <summary>
        /// Unused keystream bytes left in encIv; zero forces a refill before the next byte.
        /// </summary>
        private int encCount = 0;
        private byte[] decIv = new byte[16];
        private int decCount = 0;

        public void Initialize(byte[] key16)
        {
            if (key16 == null || key16.Length != 16) throw new ArgumentException("key16 must be 16 bytes");
            aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key16;
            aesEcb = aes.CreateEncryptor();
            encCount = 0; decCount = 0;
        }

        public void Seed(byte[] shared16)
        {
            if (shared16 == null || shared16.Length != 16) throw new ArgumentException("shared16 must be 16 bytes");
            Buffer.BlockCopy(shared16, 0, encIv, 0, 16);
            Buffer.BlockCopy(shared16, 0, decIv, 0, 16);
            encCount = 0; decCount = 0;
        }

        public byte EncryptByte(byte plain)
        {
            if (encCount == 0) RefillEnc();
            int idx = 16 - encCount;
            byte c = (byte)(encIv[idx] ^ plain);
            // The ciphertext overwrites the keystream byte, so after 16 bytes the register holds
            // the last ciphertext block, which the next refill encrypts.
            encIv[idx] = c; encCount--;
            return c;
        }

        public byte DecryptByte(byte cipher)
        {
            if (decCount == 0) RefillDec();
            int idx = 16 - decCount;
            byte p = (byte)(decIv[idx] ^ cipher);
            // Storing the received ciphertext, not the plaintext, keeps this register equal to the
            // sender's encIv.
            decIv[idx] = cipher; decCount--;
            return p;
        }

        private void RefillEnc()
        {
            byte[] o = new byte[16];
            aesEcb.TransformBlock(encIv, 0, 16, o, 0);
            Buffer.BlockCopy(o, 0, encIv, 0, 16);
            encCount = 16;
        }

        private void RefillDec()
        {
            byte[] o = new byte[16];
            aesEcb.TransformBlock(decIv, 0, 16, o, 0);
            Buffer.BlockCopy(o, 0, decIv, 0, 16);
            decCount = 16;
        }
    }
}

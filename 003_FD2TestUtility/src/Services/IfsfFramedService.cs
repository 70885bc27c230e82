/*
 * Wraps an XML message in a binary envelope, sends it through TransportHelper and splits the reply
 * into the messages it carries. On the way out, BuildIfsfMessage assembles the envelope as one hex
 * string: a length, an encryption type and, for type 1, a digest of the message plus the current
 * passphrase, then turns it into bytes. On the way back, EnqueueReceivedData walks the same layout
 * repeatedly over the reply. Errors anywhere yield an empty queue rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlteRel;

namespace FD2TestUtility.Services
{
    public sealed class IfsfFramedService
    {
        private readonly TransportHelper transport;
        /// <summary>
        /// Read on every build, so a passphrase changed between sends takes effect on the next
        /// message.
        /// </summary>
        private readonly Func<string> getPassphrase;

        public IfsfFramedService(TransportHelper transport, Func<string> getPassphrase)
        {
            this.transport = transport;
            this.getPassphrase = getPassphrase;
        }

        public Queue<string> SendIfsf(string xml)
        {
            try
            {
                var outBuf = BuildIfsfMessage(xml, 1);
                var received = transport.SendReceive(outBuf, Encoding.Latin1);
                if (string.IsNullOrEmpty(received))
                    return new Queue<string>();
                // The reply is read one byte per character (Latin-1), so the round trip through
                // hex gives back the bytes as they arrived, which the parser then reads as envelopes.
                var raw = Utils.ConvertHexStringToByteArray(Utils.ByteArrayToHexString(Encoding.Latin1.GetBytes(received)));
                return EnqueueReceivedData(raw);
            }
            catch
            {
                return new Queue<string>();
            }
        }

        private byte[] BuildIfsfMessage(string message, int encryptionType)
        {
            // The length field is the message's character count as eight hex digits, e.g. 26
            // characters gives 0000001A; the type is four hex digits, so type 1 is 0001.
            string byteCount = message.Length.ToString("X8");
            string encType = encryptionType.ToString("X4");
            string digest = Utils.MD5(message + getPassphrase());
            string msg = Utils.CharStringToHexString(message);

            string hex = byteCount + encType;
            // The digest is computed for every type, but only type 1 places it between the header
            // and the body.
            if (encryptionType == 1)
                hex += digest;
            hex += msg;

            return Utils.ConvertHexStringToByteArray(hex);
        }

        private Queue<string> EnqueueReceivedData(byte[] message)
        {
            var queue = new Queue<string>();
            try
            {
                var hexString = Utils.ByteArrayToHexString(message);
                var previousLength = 0;
                // Each pass consumes one envelope; the loop ends when nothing is left or a pass
                // leaves the length unchanged, and a short or malformed tail throws into the empty
                // catch, so messages already queued are still returned.
                while (hexString.Length > 0 && previousLength != hexString.Length)
                {
                    previousLength = hexString.Length;
                    // minimal parse: first 8 hex chars give length N, then header is 12 hex chars + 32 hex if type 1
                    var length = Convert.ToInt32(hexString.Substring(0, 8), 16);
                    var encType = Convert.ToInt16(hexString.Substring(8, 4), 16);
                    int offset = 12; // 8+4 hex chars
                    if (encType == 1)
                        offset += 32; // the checksum string (hex)

                    // The length counts bytes, so the body spans twice as many hex characters;
                    // e.g. type 0 with length 3 skips 12 header characters and takes the next 6 as
                    // the body.
                    var messageData = hexString.Substring(offset, length * 2);
                    offset += length * 2;
                    hexString = hexString.Substring(offset);

                    queue.Enqueue(Utils.HexStringToCharString(messageData));
                }
            }
            catch
            {
            }
            return queue;
        }
    }
}

/*
 * Parses Old-mode frames one unescaped byte at a time: two 0xAA sync bytes, a clear big-endian
 * total count, then an encrypted big-endian data length and an encrypted payload. The public
 * counters persist across calls and mark the reader's place in the frame; Reset returns it to
 * waiting for sync.
 */
namespace AlteRel
{
    public sealed class TelnenoOldFrameReader
    {
        public int SyncCount = 0;
        public int TotalCountBytesRead = 0;
        public int TotalCountToRecv = 0;
        public int DataCountBytesRead = 0;
        public int DataCount = 0;

        public bool TryConsume(byte unescapedByte, TelnenoCipher cipher, out byte plaintext)
        {
            plaintext = 0;

            if (SyncCount < 2)
            {
                if (unescapedByte == 0xAA) SyncCount++;
                else SyncCount = 0;
                return false;
            }

            if (TotalCountBytesRead < 2)
            {
                if (TotalCountBytesRead == 0) TotalCountToRecv = unescapedByte << 8;
                else TotalCountToRecv |= unescapedByte;
                TotalCountBytesRead++;
                return false;
            }

            if (DataCountBytesRead < 2)
            {
                byte d = cipher.DecryptByte(unescapedByte);
                if (DataCountBytesRead == 0) DataCount = d << 8;
                else DataCount |= d;
                DataCountBytesRead++;
                TotalCountToRecv--;
                // Example: a 3-byte payload has total 5, and the two length bytes leave
                // TotalCountToRecv at 3 and DataCount at 3; only an empty frame (length 0, total
                // 2) ends here.
                if (DataCountBytesRead == 2 && DataCount == 0 && TotalCountToRecv == 0) Reset();
                return false;
            }

            if (DataCount > 0)
            {
                byte b = cipher.DecryptByte(unescapedByte);
                DataCount--;
                TotalCountToRecv--;
                plaintext = b;
                if (DataCount == 0 && TotalCountToRecv == 0) Reset();
                return true;
            }

            // Bytes past DataCount are counted off without passing through the cipher.
            if (--TotalCountToRecv <= 0) Reset();
            return false;
        }

        public void Reset()
        {
            SyncCount = 0;
            TotalCountBytesRead = 0;
            TotalCountToRecv = 0;
            DataCountBytesRead = 0;
            DataCount = 0;
        }
    }
}

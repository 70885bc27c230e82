namespace AlteRel
{
    public sealed class TelnenoOldFrameReader
    {
        public int SyncCount = 0;
        public int GetTotalCount = 0;
        public int TotalCountToRecv = 0;
        public int GetDataCount = 0;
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

            if (GetTotalCount < 2)
            {
                if (GetTotalCount == 0) TotalCountToRecv = unescapedByte << 8;
                else TotalCountToRecv |= unescapedByte;
                GetTotalCount++;
                return false;
            }

            if (GetDataCount < 2)
            {
                byte d = cipher.DecryptByte(unescapedByte);
                if (GetDataCount == 0) DataCount = d << 8;
                else DataCount |= d;
                GetDataCount++;
                TotalCountToRecv--;
                if (GetDataCount == 2 && DataCount == 0 && TotalCountToRecv == 0) Reset();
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

            if (--TotalCountToRecv <= 0) Reset();
            return false;
        }

        public void Reset()
        {
            SyncCount = 0;
            GetTotalCount = 0;
            TotalCountToRecv = 0;
            GetDataCount = 0;
            DataCount = 0;
        }
    }
}

/*
 * Holds the bookkeeping for one chunked log transfer: its id, total and chunk sizes, chunk count,
 * requested type, temporary file path, creation and last-access times, and the remote IP.
 */
using System;

namespace SOLRENIX.Models
{
    public sealed class LogTransferState
    {
        public int TransferId { get; set; }
        public long TotalSize { get; set; }
        public int ChunkSize { get; set; }
        public int ChunkCount { get; set; }
        public char RequestedType { get; set; }
        public string TempFilePath { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
        public DateTime LastAccessUtc { get; set; }
        public string RemoteIp { get; set; } = string.Empty;
    }
}

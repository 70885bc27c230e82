/*
 * Holds one pending chunked file transfer: id, file path, permitted IP, chunk size and count,
 * total bytes and UTC creation time.
 */
namespace SOLRENIX.Models;

public sealed class PendingBinaryTransfer
{
    public int TransferId { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string AllowedIp { get; set; } = string.Empty;
    public int ChunkSize { get; set; }
    public int ChunkCount { get; set; }
    public long TotalSize { get; set; }
    public DateTime CreatedUtc { get; set; }
}

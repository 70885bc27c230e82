/*
 * Plain settable values for how a transfer continues; nothing checks that they agree with each
 * other.
 */
namespace FD2TestUtility.Models;

/// <summary>
/// Holds the redirect response for a binary transfer.
/// </summary>
public sealed class BinaryTransferRedirect
{
  public int TransferId { get; set; }

  public int Port { get; set; }

  public long TotalSize { get; set; }

  public int ChunkSize { get; set; }

  public int ChunkCount { get; set; }
}

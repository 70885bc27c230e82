/*
 * Holds whether a binary receive succeeded and its bytes, empty by default.
 */
using System;

namespace FD2TestUtility.Models;

public sealed class BinaryTransferReceiveResult
{
  public bool Success { get; set; }

  public byte[] Data { get; set; } = Array.Empty<byte>();
}

/*
 * Pairs the raw reply with its display form; both start as empty strings.
 */
namespace FD2TestUtility.Models;

/// <summary>
/// Holds the result returned from a PCC command exchange.
/// </summary>
public sealed class PccExchangeResult
{
  public string RawResponse { get; set; } = string.Empty;

  public string DisplayResponse { get; set; } = string.Empty;
}

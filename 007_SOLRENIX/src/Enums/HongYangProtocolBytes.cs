/*
 * Holds the single command bytes for Hong Yang requests as plain constants, with no behaviour of
 * their own, for callers to compare against or send.
 */
namespace SOLRENIX.Enums;

/// <summary>
/// Hong Yang request bytes.
/// </summary>
public static class HongYangProtocolBytes
{
	public const byte StatusCommand = 0x12;
	public const byte StopCommand = 0x10;
	public const byte ResumeCommand = 0x11;
	public const byte DeauthorizeCommand = 0x04;
	public const byte SetPriceCommand = 0x80;
	public const byte DollarPresetCommand = 0x89;
	public const byte VolumePresetCommand = 0x8B;
	public const byte TotalsCommand = 0x8D;
	public const byte PriceCommand = 0x8C;
	public const byte SaleCommand = 0x8F;
}

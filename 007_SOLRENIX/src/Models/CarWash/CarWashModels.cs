/*
 * Plain data holders passed between the carwash object, its side and its callers. The generic
 * result types each pair a Success flag with a Message and a payload, and their strings, arrays
 * and lists start out empty rather than null. The Ryko and Unitec types carry protocol-level data;
 * all but RykoTotals use init-only setters, so their values are fixed once the object is created.
 */
#nullable disable
namespace SOLRENIX.Models.CarWash;

using SOLRENIX.Enums;

/// <summary>
/// Returned by both GetStatus and CheckCode; RawStatus keeps the device bytes next to the mapped
/// common status.
/// </summary>
public sealed class CarWashStatusResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public CarWashCommonStatus Status { get; set; }

    public byte[] RawStatus { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Carries the code both as text and as a number, plus three separate activation flags set by the
/// side.
/// </summary>
public sealed class CarWashCodeResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public int CodeValue { get; set; }

    public bool ActivationConfirmed { get; set; }

    public bool ActivationReconciled { get; set; }

    public bool ActivationUncertain { get; set; }
}

/// <summary>
/// One program's prices; CarWash.SetPrices passes a list of these to the side unchanged.
/// </summary>
public sealed class CarWashPrice
{
    public int ProgramNumber { get; set; }

    public string Name { get; set; } = string.Empty;

    public int FullPrice { get; set; }

    public int Discount1Price { get; set; }

    public int Discount2Price { get; set; }
}

public sealed class CarWashPricesResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public List<CarWashPrice> Prices { get; set; } = new List<CarWashPrice>();
}

public sealed class CarWashReportResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public string ReportData { get; set; } = string.Empty;
}

/// <summary>
/// Immutable once created, unlike RykoTotals, which is filled in field by field.
/// </summary>
public sealed class RykoGeneratedCode
{
    public string Code { get; init; } = string.Empty;

    public int Price { get; init; }

    public int DaysValid { get; init; }

    public bool CarWashAvailable { get; init; }
}

public sealed class RykoCheckedCode
{
    public bool Valid { get; init; }

    public int OutputMask { get; init; }

    public int DaysRemaining { get; init; }

    public int? InvalidReason { get; init; }
}

public sealed class RykoDiagnosticStatus
{
    public bool CarWashPower { get; init; }

    public bool MaintenanceMode { get; init; }

    public bool ResetActive { get; init; }

    public int NaksTransmitted { get; init; }

    public int NaksReceived { get; init; }
}

public sealed class RykoConfigurationItem
{
    public int KeyNumber { get; init; }

    public string Name { get; init; } = string.Empty;

    public int Price { get; init; }
}

public sealed class RykoTotals
{
    public long GrossSales { get; set; }

    public long Discount1 { get; set; }

    public long Discount2 { get; set; }

    public long NetSales { get; set; }

    public long CashSales { get; set; }

    public long CreditSales { get; set; }

    public long PaidTickets { get; set; }

    public long FreeTickets { get; set; }

    public long FleetTickets { get; set; }

    public long CoinRevenue { get; set; }

    public long TokenRevenue { get; set; }

    public long WashesUsed { get; set; }

    public long NonResettablePaidTickets { get; set; }

    public long NonResettableFreeTickets { get; set; }

    public long NonResettableSales { get; set; }

    /// <summary>
    /// Both arrays always hold exactly 12 entries; the getter-only property fixes the array
    /// reference, but its elements can still be written.
    /// </summary>
    public long[] KeyUseCounts { get; } = new long[12];

    public long[] KeyRevenue { get; } = new long[12];
}

/// <summary>
/// Type tells which of the remaining fields apply; unused text fields stay empty rather than null.
/// </summary>
public sealed class RykoIncomingMessage
{
    public RykoIncomingMessageType Type { get; init; }

    public int TransactionNumber { get; init; }

    public int ChargeValue { get; init; }

    public int ProductKey { get; init; }

    public int ErrorCode { get; init; }

    public string Command { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public string Track1 { get; init; } = string.Empty;

    public string Track2 { get; init; } = string.Empty;

    public string Track3 { get; init; } = string.Empty;

    public string ProductName { get; init; } = string.Empty;
}

/// <summary>
/// One frame: sequence number, command text and raw body bytes, which default to an empty array.
/// </summary>
public sealed class UnitecFrame
{
    public int Sequence { get; init; }

    public string Command { get; init; } = string.Empty;

    public byte[] Body { get; init; } = Array.Empty<byte>();
}

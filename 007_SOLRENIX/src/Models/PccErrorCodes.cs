/*
 * Turns an integer error code into a name and description. Get first tries the full code in
 * byFullCode. It then falls back to byPccCode, an index keyed by the code's low byte and built
 * once from the same entries. Finally it makes a fresh UNKNOWN_PCC_ERROR entry. Both tables are
 * only read after type initialization. byPccCode must stay declared after byFullCode: static
 * initializers run in textual order, and it reads byFullCode.Values.
 */
using System.Globalization;

#pragma warning disable CS8625, CS0414, CS0169, CS8618

namespace SOLRENIX.Models;

/// <summary>
/// An immutable lookup result. Code is the table's key, not necessarily the code that was asked
/// for.
/// </summary>
public sealed class PccErrorCodeInfo
{
    public int Code { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Keeps only the low eight bits, so 601 (0x259) becomes 0x59. This is the key for the fallback
    /// index.
    /// </summary>
    public byte PccCode => (byte)(Code & 0xFF);
}

public static class PccErrorCodes
{
                          
    /// <summary>
    /// The primary table, keyed by the full code. Each entry's Code equals its key, which PccCode
    /// and the fallback index rely on.
    /// </summary>
    private static readonly Dictionary<int, PccErrorCodeInfo> byFullCode = new()
    {
        { 0,    Info(0,    "OPERATION_SUCCESS",                         "No error") },

        { 1,    Info(1,    "SYSTEM_INVALID_FUNC",                       "Invalid function") },
        { 2,    Info(2,    "SYSTEM_INVALID_DATA",                       "Invalid data") },
        { 3,    Info(3,    "SYSTEM_INVALID_HANDLE",                     "Invalid handle") },
        { 4,    Info(4,    "SYSTEM_RESOURCE_NOT_AVAILABLE",             "Resource not available") },
        { 5,    Info(5,    "SYSTEM_TRY_AGAIN",                          "Try again") },
        { 6,    Info(6,    "SYSTEM_LOCK_ERROR",                         "Lock error") },
        { 7,    Info(7,    "SYSTEM_INVALID_PARAMETER",                  "Invalid parameter") },

        { 500,  Info(500,  "SYSTEM_NO_IO_DATA_ERROR",                   "No I/O data") },
        { 501,  Info(501,  "SYSTEM_SERIAL_CHECK_DIGIT_ERROR",            "Serial check digit error") },
        { 502,  Info(502,  "SYSTEM_SERIAL_INVALID_DATA_ERROR",            "Serial invalid data") },
        { 504,  Info(504,  "SYSTEM_SERIAL_COM_ERROR",                     "Serial communication error") },
        { 505,  Info(505,  "SYSTEM_PORT_INUSE",                           "Port in use") },
        { 507,  Info(507,  "SYSTEM_SERIAL_COM_BUSY",                      "Serial communication busy") },
        { 509,  Info(509,  "SYSTEM_SERIAL_ALL_COM_ERROR",                  "All serial communication error") },

        { 520,  Info(520,  "SYSTEM_ETHERNET_COM_ERROR",                   "Ethernet communication error") },
        { 521,  Info(521,  "SYSTEM_BAD_SOCKET_ERROR",                     "Bad socket") },

        { 600,  Info(600,  "SYSTEM_PUMP_INVALID_TYPE",                    "Pump invalid type") },
        { 601,  Info(601,  "SYSTEM_PUMP_MULTI_GRADE_ERROR",                "Pump multi-grade error") },
        { 602,  Info(602,  "SYSTEM_PUMP_SALE_DATA_ERROR",                  "Pump sale data error") },
        { 603,  Info(603,  "SYSTEM_PUMP_PPU_ERROR",                        "Pump PPU error") },
        { 604,  Info(604,  "SYSTEM_PUMP_OVERRUN_ERROR",                    "Pump overrun error") },
        { 605,  Info(605,  "SYSTEM_PUMP_STATUS_ERROR",                     "Pump status error") },
        { 606,  Info(606,  "SYSTEM_PUMP_NEW_PRESET_ERROR",                 "Pump new preset error") },
        { 607,  Info(607,  "SYSTEM_PUMP_NOT_FOUND",                        "Pump not found") },
        { 608,  Info(608,  "SYSTEM_INVALID_HOSE",                          "Invalid hose") },
        { 609,  Info(609,  "SYSTEM_PUMP_NOT_CONFIGURED",                   "Pump not configured") },
        { 610,  Info(610,  "SYSTEM_PUMP_BUSY_TRY_LATER",                   "Pump busy, try later") },
        { 611,  Info(611,  "SYSTEM_PUMP_CMD_REJECTED",                     "Pump command rejected") },

        { 650,  Info(650,  "SYSTEM_CARD_INVALID_TYPE",                    "Card reader invalid type") },
        { 652,  Info(652,  "SYSTEM_CARD_STATUS_ERROR",                    "Card reader status error") },
        { 653,  Info(653,  "SYSTEM_CARD_NOT_FOUND",                       "Card reader not found") },
        { 654,  Info(654,  "SYSTEM_CARD_NOT_CONFIGURED",                   "Card reader not configured") },
        { 655,  Info(655,  "SYSTEM_CARD_NO_DATA",                         "Card reader has no data") },
        { 656,  Info(656,  "SYSTEM_CARD_ENTRY_ADJUST_ERROR",               "Card reader entry adjust error") },
        { 657,  Info(657,  "SYSTEM_CARD_OVERFLOW_ERROR",                   "Card reader overflow error") },
        { 658,  Info(658,  "SYSTEM_CARD_INVALID_DEVICE",                   "Card reader invalid device") },
        { 659,  Info(659,  "SYSTEM_CARD_DEVICE_BUSY",                      "Card reader device busy") },
        { 660,  Info(660,  "SYSTEM_CARD_NOT_VALID_RESPONSE",               "Card reader invalid response") },

        { 700,  Info(700,  "SYSTEM_MEMORY_PROTECT_FAIL",                  "Memory protect failure") },
        { 701,  Info(701,  "SYSTEM_MEMORY_PROTECT_START_ADDR_ERROR",       "Memory protect start address error") },
        { 702,  Info(702,  "SYSTEM_MEMORY_PROTECT_SIZE_ERROR",             "Memory protect size error") },
        { 703,  Info(703,  "SYSTEM_MEMORY_PROTECT_NO_RESOURCE_ERROR",      "Memory protect resource unavailable") },
        { 704,  Info(704,  "SYSTEM_MEMORY_PROTECT_INVALID_HANDLE",         "Memory protect invalid handle") },
        { 705,  Info(705,  "SYSTEM_MEMORY_PROTECT_INVALID_FUNCTION",       "Memory protect invalid function") },
        { 706,  Info(706,  "SYSTEM_MEMORY_PROTECT_ADDR_OUT_OF_RANGE",      "Memory protect address out of range") },
        { 707,  Info(707,  "SYSTEM_MEMORY_PROTECT_BUSY",                   "Memory protect busy") },
        { 708,  Info(708,  "SYSTEM_MEMORY_SAVE_ERROR",                     "Memory save error") },
        { 709,  Info(709,  "SYSTEM_MEMORY_RESTORE_ERROR",                  "Memory restore error") },

        { 800,  Info(800,  "SYSTEM_PRINTER_NOT_SELECTED",                  "Printer not selected") },
        { 801,  Info(801,  "SYSTEM_PRINTER_PAPER_OUT",                     "Printer paper out") },
        { 802,  Info(802,  "SYSTEM_PRINTER_NOT_READY",                     "Printer not ready") },
        { 803,  Info(803,  "SYSTEM_PRINTER_BUSY_ERROR",                    "Printer busy") },

        { 900,  Info(900,  "SYSTEM_RTC_DATA_ERROR",                        "RTC data error") },

        { 910,  Info(910,  "FILE_OPEN_ERROR",                              "File open error") },
        { 911,  Info(911,  "FILE_CLOSE_ERROR",                             "File close error") },
        { 912,  Info(912,  "FILE_DATA_ERROR",                              "File data error") },
        { 913,  Info(913,  "FILE_NOT_EXIST",                               "File does not exist") },

        { 1000, Info(1000, "SYSTEM_GENERAL_ERROR",                         "General system error") },
        { 1001, Info(1001, "SYSTEM_GENERAL_DIAG_ERROR",                    "General diagnostic error") },
    };

    /// <summary>
    /// Several full codes share a low byte, for example 654 and 910 both end in 0x8E. Likewise
    /// 655/911, 656/912 and 657/913 share one. Grouping keeps one entry per byte, the first the
    /// grouping yields, and drops the rest without error.
    /// </summary>
    private static readonly Dictionary<byte, PccErrorCodeInfo> byPccCode = byFullCode.Values
        .GroupBy(i => i.PccCode)
        .ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// Never returns null. An exact match wins. Otherwise a code whose low byte matches some entry
    /// gets that entry, with the entry's own Code. For example, 857 (0x359) has low byte 0x59 and
    /// returns the info for 601. Anything else gets a new unknown entry carrying the requested
    /// code.
    /// </summary>
    public static PccErrorCodeInfo Get(int code)
    {
        if (byFullCode.TryGetValue(code, out var info))
            return info;

        // Masking works for negative input too: -1 & 0xFF is 255.
        byte pccCode = (byte)(code & 0xFF);

        // Reuses the out variable; a miss leaves it null, and the next line does not read it.
        if (byPccCode.TryGetValue(pccCode, out info))
            return info;

        // Built per call, not cached. Code 300 (0x12C) has low byte 0x2C, which no entry has, so
        // the description is "Unknown PCC error 0x2C". The invariant culture keeps the hex digits
        // fixed.
        return Info(code, "UNKNOWN_PCC_ERROR", "Unknown PCC error 0x" + pccCode.ToString("X2", CultureInfo.InvariantCulture));
    }

   
    /// <summary>
    /// Builds each entry with the init-only properties set, so table entries cannot be changed
    /// afterwards.
    /// </summary>
    private static PccErrorCodeInfo Info(int code, string name, string description)
    {
        return new()
        {
            Code = code,
            Name = name,
            Description = description
        };
    }
}

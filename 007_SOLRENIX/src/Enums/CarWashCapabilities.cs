/*
 * Bit flags for the car-wash operations an adapter supports. Standard combines all of them except
 * WritePrices, and All adds WritePrices.
 */
using System;

namespace SOLRENIX.Enums
{
    [Flags]
    public enum CarWashCapabilities
    {
        None = 0,
        Status = 1,
        GenerateCode = 2,
        CheckCode = 4,
        CancelCode = 8,
        ReadPrices = 16,
        WritePrices = 32,
        Report = 64,
        Standard = Status | GenerateCode | CheckCode | CancelCode | ReadPrices | Report,
        All = Standard | WritePrices
    }
}

/*
 * Declares what a car wash connection offers callers: its capabilities, Start, status, issuing,
 * checking and cancelling wash codes, reading and setting prices, and a report.
 */
using SOLRENIX.Enums;
using SOLRENIX.Models;
using SOLRENIX.Models.CarWash;
using System.Collections.Generic;

namespace SOLRENIX.CarWashSides
{
    public interface ICarWashSide
    {
        CarWashCapabilities Capabilities { get; }

        bool Start();

        CarWashStatusResult GetStatus();

        CarWashCodeResult GetCode(int programNumber, IReadOnlyList<int> options);

        CarWashStatusResult CheckCode(string code);

        bool CancelCode(string code);

        CarWashPricesResult GetPrices();

        bool SetPrices(IReadOnlyList<CarWashPrice> prices);

        CarWashReportResult GetReport();
    }
}

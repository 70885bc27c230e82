/*
 * Lists the tank alarm and warning kinds with fixed numeric codes.
 */
namespace SOLRENIX.Enums
{
    /// <summary>
    /// Codes run from 1 to 30, and 0 has no name, so an uninitialized AlarmTypes value matches no
    /// member.
    /// </summary>
    public enum AlarmTypes
    {
        TankSetupDataWarning = 1,
        TankLeakAlarm = 2,
        TankHighWaterAlarm = 3,
        TankOverfillAlarm = 4,
        TankLowProductAlarm = 5,
        TankSuddenLossAlarm = 6,
        TankHighProductAlarm = 7,
        TankInvalidFuelLevelAlarm = 8,
        TankProbeOutAlarm = 9,
        TankHighWaterWarning = 10,
        TankDeliveryNeededWarning = 11,
        TankMaximumProductAlarm = 12,
        TankGrossLeakTestFailAlarm = 13,
        TankPeriodicLeakTestFailAlarm = 14,
        TankAnnualLeakTestFailAlarm = 15,
        TankPeriodicTestNeededWarning = 16,
        TankAnnualTestNeededWarning = 17,
        TankPeriodicTestNeededAlarm = 18,
        TankAnnualTestNeededAlarm = 19,
        TankLeakTestActive = 20,
        TankNoCSLDIdleTimeWarning = 21,
        TankSiphonBreakActiveWarning = 22,
        TankCSLDRateIncreaseWarning = 23,
        TankAccuChartCalibrationWarning = 24,
        TankHRMReconciliationWarning = 25,
        TankHRMReconciliationAlarm = 26,
        TankColdTemperatureWarning = 27,
        TankMissingDeliveryTicketWarning = 28,
        TankLineGrossLeakAlarm = 29,
        /// <summary>
        /// Unknown holds the highest code, so adding a new alarm means renumbering Unknown or
        /// choosing a code above it.
        /// </summary>
        Unknown = 30
    }
}

/*
 * Leak test report selections, numbered explicitly from 0 to 2.
 */
namespace SOLRENIX.Enums
{
    public enum TestReportTypes
    {
        LastTestPassed = 0,
        FullestTestPassed = 1,
        FullestPeriodicMonthlyTestPassed = 2
    }
}

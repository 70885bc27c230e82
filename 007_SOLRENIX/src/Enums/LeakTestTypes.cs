/*
 * Leak test kinds, numbered implicitly from 0.
 */
namespace SOLRENIX.Enums
{
    public enum LeakTestTypes
    {
        Test0_20_GalPerHour,
        Test_0_10_GalPerHour,
        Gross_3_GalPerHour
    }
}

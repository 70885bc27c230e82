/*
 * Tank profile shapes; the numeric order does not follow the point count.
 */
namespace SOLRENIX.Enums
{
    public enum TankProfiles
    {
        OnePoint = 0,
        FourPoints, TwentyPoints,
        Linear,FiftyPoints
    };
}

/*
 * Tank alarm state; NORMAL is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum TankAlarmStatus
    {
        NORMAL,
        ALARM,

    };
}

/*
 * Tags for logged communication bytes; UNKNOWN is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum LogComType
    {
        UNKNOWN = 0,
        TX,
        RX,
        LB,
        RX_FLUSH
    }
}

/*
 * Price sign dimming modes; AUTO is 0 and the default.
 */
namespace SOLRENIX.Enums
{
    public enum PriceSignDimMode
    {
        AUTO,
        MANUAL,
        NONE
    }
}

/*
 * Lets callers ask what a price sign driver supports before setting prices.
 */
namespace SOLRENIX.PriceSigns;

public interface IPriceSignDriver
{
    bool SupportsDisplayControl { get; }
    bool CanSetPrice(int lineId, decimal price);
}

/*
 * Pairs a fuel mode with a price; the mode starts as an empty object instead of null.
 */
namespace SOLRENIX.Models
{
    public class IFSFProductPrice
    {
        public IFSFFuelMode fuelMode { get; set; } = new IFSFFuelMode();
        private decimal _price;

        public decimal price
        {
            get => _price;
            set => _price = value;
        }


    }
}

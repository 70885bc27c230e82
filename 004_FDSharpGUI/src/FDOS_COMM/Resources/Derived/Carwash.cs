/*
 * Car wash brands, plus the brand and model strings that frmPortSelect edits for each car wash
 * channel.
 */
namespace FDOS_COMM.Resources.Derived.Carwash
{
    public enum CarwashBrands { NO_BRAND = 0, UNITEC, RYKO }

    public class CarwashChannel
    {
        public string brand;
        public string Model;
    }
}

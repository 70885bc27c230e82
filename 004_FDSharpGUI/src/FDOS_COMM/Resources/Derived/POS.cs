/*
 * POS protocol choices, and a POS channel's protocol name and com type, which starts as Serial.
 */
namespace FDOS_COMM.Resources.Derived.POS
{
    public enum POSProtocols { NO_BRAND = 0, FUELDIRECTSOCKETSERIAL, PCC, PAM1000, WAYNEHYPERPIB }

    public class POSChannel
    {
        public string brand;
        public string COMType = "Serial";
    }
}

using System.IO.Ports;

namespace SOLRENIX.Transports.Serial.Models
{
    /// <summary>
    /// The settings a serial byte channel opens its port with: those of the car wash's
    /// configuration, completed by its transport behavior. Timeouts are in milliseconds.
    /// </summary>
    public sealed class SerialPortSettings
    {
        public string PortName { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; } = Parity.None;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Handshake Handshake { get; set; } = Handshake.None;
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
    }
}

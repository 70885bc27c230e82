using SOLRENIX.Enums;
using SOLRENIX.Models.CarWash;
using SOLRENIX.Transports.Serial.Behaviors;

namespace SOLRENIX.Transports.Serial.Core
{
    /// <summary>
    /// A car wash's serial port. It opens the port with the settings its behavior completes, and
    /// carries each exchange through that behavior, one at a time, logging both directions in the
    /// car wash's communication log.
    /// </summary>
    public sealed class SerialPortTransport
    {
        private readonly CarWash carWash;
        private readonly ISerialTransportBehavior behavior;
        private readonly ISerialByteChannel channel = new SystemSerialByteChannel();
        private readonly object exchangeLock = new object();

        public SerialPortTransport(CarWash carWash, ISerialTransportBehavior behavior)
        {
            this.carWash = carWash;
            this.behavior = behavior;
        }

        public bool Connect()
        {
            if (channel.IsOpen)
                return true;
            carWash.Connected = channel.Open(behavior.ApplyDefaults(carWash, carWash.BuildSerialPortSettings()));
            carWash.Log((carWash.Connected ? "Opened " : "Cannot open ") + carWash.Port + " (" + behavior.Name + ")");
            return carWash.Connected;
        }

        public bool StartupHandshake() => behavior.StartupHandshake(this);

        public byte[] Exchange(byte[] payload)
        {
            lock (exchangeLock)
            {
                carWash.LogBytes(payload, LogComType.TX);
                byte[] reply = behavior.Exchange(this, payload);
                carWash.LogBytes(reply, LogComType.RX);
                return reply;
            }
        }

        /// <summary>
        /// Drops unread bytes (a late reply to an earlier try) and writes the request.
        /// </summary>
        public bool Write(byte[] bytes)
        {
            channel.DiscardInBuffer();
            return channel.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The next byte, or -1 when none came within the timeout.
        /// </summary>
        public int ReadByte(int timeoutMs) => channel.ReadByte(timeoutMs);
    }
}

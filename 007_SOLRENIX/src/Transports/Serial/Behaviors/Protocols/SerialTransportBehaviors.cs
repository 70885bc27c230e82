using SOLRENIX.Models.CarWash;
using SOLRENIX.Transports.Serial.Core;
using SOLRENIX.Transports.Serial.Models;

namespace SOLRENIX.Transports.Serial.Behaviors.Protocols
{
    /// <summary>
    /// Keeps the configured port settings, needs no handshake once the port is open, and takes as
    /// the reply every byte that arrives until the line goes quiet.
    /// </summary>
    public class DefaultSerialTransportBehavior : ISerialTransportBehavior
    {
        protected const int FirstByteTimeoutMs = 1000;
        protected const int NextByteTimeoutMs = 100;

        public virtual string Name => "DEFAULT";

        public virtual SerialPortSettings ApplyDefaults(CarWash carWash, SerialPortSettings settings) => settings;

        public virtual bool StartupHandshake(SerialPortTransport transport) => true;

        public virtual byte[] Exchange(SerialPortTransport transport, byte[] payload)
        {
            if (!transport.Write(payload))
                return null;
            var reply = new List<byte>();
            for (int b = transport.ReadByte(FirstByteTimeoutMs); b >= 0; b = transport.ReadByte(NextByteTimeoutMs))
                reply.Add((byte)b);
            return reply.Count > 0 ? reply.ToArray() : null;
        }
    }

    /// <summary>
    /// No file of the project describes the RYKO protocol, so it has no side that would use this.
    /// </summary>
    public sealed class RykoSerialTransportBehavior : DefaultSerialTransportBehavior
    {
        public override string Name => "RYKO";
    }

    /// <summary>
    /// No file of the project describes the EXACT1 protocol, so it has no side that would use this.
    /// </summary>
    public sealed class Exact1SerialTransportBehavior : DefaultSerialTransportBehavior
    {
        public override string Name => "EXACT1";
    }

    /// <summary>
    /// A UniTec reply is one frame from SOH to EOT; bytes before the SOH are dropped.
    /// </summary>
    public sealed class UnitecSerialTransportBehavior : DefaultSerialTransportBehavior
    {
        private const byte Soh = 0x01;
        private const byte Eot = 0x04;

        public override string Name => "UNITEC";

        public override byte[] Exchange(SerialPortTransport transport, byte[] payload)
        {
            if (!transport.Write(payload))
                return null;
            var reply = new List<byte>();
            int b = transport.ReadByte(FirstByteTimeoutMs);
            for (; b >= 0 && b != Eot; b = transport.ReadByte(FirstByteTimeoutMs))
            {
                if (b == Soh)
                    reply.Clear();
                reply.Add((byte)b);
            }
            if (b != Eot)
                return null;
            reply.Add(Eot);
            return reply.ToArray();
        }
    }
}

/*
 * Per-protocol serial behavior for car wash links: it adjusts the port settings, performs an
 * optional startup handshake, then exchanges payloads over the SerialPortTransport.
 */
using SOLRENIX.Models;
using SOLRENIX.Models.CarWash;
using SOLRENIX.Transports.Serial.Models;

namespace SOLRENIX.Transports.Serial.Behaviors
{
    public interface ISerialTransportBehavior
    {
        string Name { get; }
        SerialPortSettings ApplyDefaults(CarWash carWash, SerialPortSettings settings);
        bool StartupHandshake(global::SOLRENIX.Transports.Serial.Core.SerialPortTransport transport);
        /// <summary>
        /// The result is nullable, so callers must handle a null reply.
        /// </summary>
        byte[]? Exchange(global::SOLRENIX.Transports.Serial.Core.SerialPortTransport transport, byte[] payload);
    }
}

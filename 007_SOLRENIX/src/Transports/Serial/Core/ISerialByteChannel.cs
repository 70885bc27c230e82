/*
 * Defines a disposable serial byte channel that opens with settings, discards buffered bytes,
 * writes byte ranges, reads single bytes with a millisecond timeout and closes.
 */
using System;
using SOLRENIX.Transports.Serial.Models;

namespace SOLRENIX.Transports.Serial.Core
{
    /// <summary>Serial byte channel.</summary>
    internal interface ISerialByteChannel : IDisposable
    {
        bool IsOpen { get; }
        string PortName { get; }

        bool Open(SerialPortSettings settings);
        void DiscardOutBuffer();
        void DiscardInBuffer();
        bool Write(byte[] bytes, int offset, int count);

        int ReadByte(int timeoutMs);

        void Close();
    }
}

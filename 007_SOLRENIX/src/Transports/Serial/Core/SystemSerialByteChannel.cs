/*
 * Wraps System.IO.Ports.SerialPort behind a byte-channel interface that reports open failures,
 * write failures and read timeouts as return values instead of exceptions. Open builds a fresh
 * port from the settings after dropping any previous one. Close releases the port and clears the
 * field, so the channel can be reopened or closed again.
 */
using System;
using System.IO.Ports;
using SOLRENIX.Transports.Serial.Core;
using SOLRENIX.Transports.Serial.Models;

namespace SOLRENIX.Transports.Serial.Core
{
    internal sealed class SystemSerialByteChannel : ISerialByteChannel
    {
        private SerialPort port;

        public bool IsOpen => port?.IsOpen ?? false;

        public string PortName => port?.PortName ?? string.Empty;

        /// <summary>
        /// Any exception while creating, configuring or opening leaves the channel closed with port
        /// null and returns false; buffer sizes are set before Open, since SerialPort accepts them
        /// only while closed.
        /// </summary>
        public bool Open(SerialPortSettings settings)
        {
            Close();
            try
            {
                port = new SerialPort(settings.PortName, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits);
                port.Handshake = settings.Handshake;
                port.DtrEnable = settings.DtrEnable;
                port.RtsEnable = settings.RtsEnable;
                port.ReadTimeout = settings.ReadTimeout;
                port.WriteTimeout = settings.WriteTimeout;
                port.ReadBufferSize = 8192;
                port.WriteBufferSize = 8192;
                port.Open();
                return true;
            }
            catch
            {
                Close();
                return false;
            }
        }

        public void DiscardOutBuffer()
        {
            port?.DiscardOutBuffer();
        }

        public void DiscardInBuffer()
        {
            port?.DiscardInBuffer();
        }

        /// <summary>
        /// Returns false when the port is closed or when the write throws, including on a write
        /// timeout.
        /// </summary>
        public bool Write(byte[] bytes, int offset, int count)
        {
            if (port?.IsOpen != true)
                return false;
            try
            {
                port.Write(bytes, offset, count);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies a per-call timeout and restores the previous one afterwards; returns a byte from
        /// 0 to 255, or -1 when the port is closed or nothing arrives in time. Exceptions other
        /// than a timeout are not caught here.
        /// </summary>
        public int ReadByte(int timeoutMs)
        {
            if (port?.IsOpen != true)
                return -1;
            int oldTimeout = port.ReadTimeout;
            try
            {
                port.ReadTimeout = timeoutMs;
                return port.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
            finally
            {
                // Restoring can throw if the port failed meanwhile; swallowing that keeps it from
                // replacing the read's result.
                try
                {
                    port.ReadTimeout = oldTimeout;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Errors from Close and Dispose are ignored so that the field is always cleared and
        /// repeated calls do nothing.
        /// </summary>
        public void Close()
        {
            try
            {
                port?.Close();
            }
            catch
            {
            }
            try
            {
                port?.Dispose();
            }
            catch
            {
            }
            port = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}

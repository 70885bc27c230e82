/*
 * Performs one request and reply exchange over whichever serial port or TCP socket the delegates
 * currently point to, returning everything received as UTF-8 text, or in the encoding a caller
 * passes (one byte per character keeps binary replies as they are). SendReceive picks the transport
 * from getIsSerial on every call and passes the fixed timeouts. Both paths write the whole buffer,
 * then collect bytes until no new byte has arrived for the idle gap or the overall limit runs out.
 * Connection problems come back as Key=Value error blocks instead of exceptions, in the same text
 * shape the callers display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FD2TestUtility.Services
{
    /// <summary>
    /// Handles unified message-boundary-safe send/receive for both TCP socket and Serial transports,
    /// avoiding reliance on a fixed 8KB buffer and ensuring we capture full responses to IFSF and CF.
    /// </summary>
    public sealed class TransportHelper
    {
        private readonly Func<bool, bool> connectSocket;
        /// <summary>
        /// Read at each call, so the helper follows whatever socket or port is current after a
        /// reconnect.
        /// </summary>
        private readonly Func<Socket?> getSocket;
        private readonly Func<SerialPort?> getSerial;
        private readonly Func<bool> getIsSerial;

        // TCP stream reads: wait until either overall timeout or idle gap since last byte.
        private const int SOCKET_OVERALL_TIMEOUT_MS = 4000;
        /// <summary>
        /// With these values a reply ends 120 ms after its last byte, and no reply at all costs the
        /// full 4000 ms before an empty string is returned.
        /// </summary>
        private const int SOCKET_IDLE_GAP_MS = 120;

        // Serial read loop also ends on an idle gap so that late bytes are still collected.
        private const int SERIAL_OVERALL_TIMEOUT_MS = 4000;
        private const int SERIAL_IDLE_GAP_MS = 120;

        public TransportHelper(
            Func<bool, bool> connectSocket,
            Func<Socket?> getSocket,
            Func<SerialPort?> getSerial,
            Func<bool> getIsSerial)
        {
            this.connectSocket = connectSocket;
            this.getSocket = getSocket;
            this.getSerial = getSerial;
            this.getIsSerial = getIsSerial;
        }

        public string SendReceive(byte[] outBuf, Encoding? encoding = null)
        {
            if (getIsSerial())
                return SendReceiveSerial(outBuf, SERIAL_OVERALL_TIMEOUT_MS, SERIAL_IDLE_GAP_MS, encoding);

            return SendReceiveSocket(outBuf, SOCKET_OVERALL_TIMEOUT_MS, SOCKET_IDLE_GAP_MS, encoding);
        }

        public string SendReceiveSocket(byte[] outBuf, int overallTimeoutMs, int idleGapMs, Encoding? encoding = null)
        {
            var socket = getSocket();
            // A missing or dead socket is replaced before sending; code 9000 reports a failed
            // connect.
            if (socket == null || !IsSocketAlive(socket))
            {
                if (!connectSocket(true)) return "Error=CONNECT_FAILED\r\nCode=9000\r\nMessage=Socket not connected\r\n";
                socket = getSocket();
            }

            try
            {
                socket!.Send(outBuf, 0, outBuf.Length, SocketFlags.None);
            }
            catch
            {
                // A failed send gets one reconnect and a second send; an exception from that
                // second send is not caught here.
                if (!connectSocket(true)) return "Error=CONNECT_FAILED\r\nCode=9001\r\nMessage=Reconnect failed\r\n";
                socket = getSocket();
                socket!.Send(outBuf, 0, outBuf.Length, SocketFlags.None);
            }

            return ReceiveUntilIdleSocket(socket!, overallTimeoutMs, idleGapMs, encoding);
        }

        public string ReceiveUntilIdleSocket(Socket socket, int overallTimeoutMs, int idleGapMs, Encoding? encoding = null)
        {
            if (socket == null) return string.Empty;

            var buffer = new MemoryStream(4096);
            var temp = new byte[4096];

            var sw = Stopwatch.StartNew();
            long lastByteTick = Environment.TickCount;

            while (sw.ElapsedMilliseconds < overallTimeoutMs)
            {
                bool peerClosed = false;
                // Readable with nothing available means the peer closed the connection, so reading
                // stops; a Poll failure is treated the same way.
                try { peerClosed = socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0; } catch { peerClosed = true; }
                if (peerClosed)
                    break;

                int avail = 0;
                try { avail = socket.Available; } catch { break; }

                if (avail > 0)
                {
                    int toRead = Math.Min(temp.Length, avail);
                    int n = 0;
                    try { n = socket.Receive(temp, 0, toRead, SocketFlags.None); } catch { break; }
                    if (n <= 0) break;
                    buffer.Write(temp, 0, n);
                    lastByteTick = Environment.TickCount;
                }
                else
                {
                    // No data currently; if we already have some bytes and we have been idle long enough, finish
                    if (buffer.Length > 0 && (Environment.TickCount - lastByteTick) >= idleGapMs)
                        break;

                    // Polls every 15 ms; the idle gap only ends the loop once at least one byte
                    // has arrived, so a slow first reply still gets the whole overall timeout.
                    Thread.Sleep(15);
                }
            }

            // Decoding is UTF-8 unless an encoding is passed, so bytes that do not form valid
            // UTF-8 sequences come back as the Unicode replacement character.
            var bytes = buffer.ToArray();
            if (bytes.Length == 0) return string.Empty;

            // Do NOT map NUL->space. PCC frames require NUL in blank data regions to pass CHK.
            return (encoding ?? Encoding.UTF8).GetString(bytes);
        }

        public string SendReceiveSerial(byte[] outBuf, int overallTimeoutMs, int idleGapMs, Encoding? encoding = null)
        {
            var serial = getSerial();
            // Code 9003 reports a missing or closed port, or a failed write; no reconnect is tried
            // on the serial path.
            if (serial == null || !serial.IsOpen) return "Error=CONNECT_FAILED\r\nCode=9003\r\nMessage=Serial port not open\r\n";

            try { serial.Write(outBuf, 0, outBuf.Length); }
            catch { return "Error=CONNECT_FAILED\r\nCode=9003\r\nMessage=Serial write failed\r\n"; }

            var buffer = new MemoryStream(4096);
            var temp = new byte[4096];

            var sw = Stopwatch.StartNew();
            long lastByteTick = Environment.TickCount;

            // Set a modest ReadTimeout so blocked reads will time out quickly, but overall loop handles idle-gap logic.
            try { serial.ReadTimeout = Math.Max(250, idleGapMs); } catch { /* ignore */ }

            // The ReadTimeout of at least 250 ms bounds only a single Read, which is called only
            // when BytesToRead is positive; the loop applies the same idle-gap and overall-limit
            // rules as the socket path.
            while (sw.ElapsedMilliseconds < overallTimeoutMs)
            {
                int bytesToRead = 0;
                try { bytesToRead = serial.BytesToRead; } catch { break; }

                if (bytesToRead > 0)
                {
                    int toRead = Math.Min(temp.Length, bytesToRead);
                    int n = 0;
                    try { n = serial.Read(temp, 0, toRead); } catch (TimeoutException) { n = 0; }
                    if (n > 0)
                    {
                        buffer.Write(temp, 0, n);
                        lastByteTick = Environment.TickCount;
                    }
                }
                else
                {
                    if (buffer.Length > 0 && (Environment.TickCount - lastByteTick) >= idleGapMs)
                        break;

                    Thread.Sleep(15);
                }
            }

            var bytes = buffer.ToArray();
            if (bytes.Length == 0) return string.Empty;
            return (encoding ?? Encoding.UTF8).GetString(bytes);
        }

        private bool IsSocketAlive(Socket socket)
        {
            if (socket == null) return false;
            try
            {
                // Alive means Connected and not in the readable-but-empty state that signals a
                // closed peer; any exception counts as dead.
                var peerClosed = (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                return socket.Connected && !peerClosed;
            }
            catch { return false; }
        }
    }
}

/*
 * Keeps one TCP connection to the controller and runs request/reply exchanges over it.
 * ConnectAsync replaces the socket and stream, SendAsync writes a request and reads whatever reply
 * has arrived after a short pause, and Disconnect drops both. A shared reconnecting flag makes
 * SendAsync return null after any send failure until ConnectAsync runs again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FD2GUI.Services
{
    /// <summary>
    /// Minimal TCP client that sends ASCII requests to the PDC and returns a string reply.
    /// </summary>
    public sealed class Fd2Client
    {
        private TcpClient? tcp;
        private NetworkStream? stream;
        /// <summary>
        /// Allows one exchange at a time, so each reply is read by the request that caused it.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new(1, 1);
        private readonly TimeSpan smallDelay = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Volatile because it is read outside the lock by SendAsync.
        /// </summary>
        private volatile bool reconnecting;

        public bool Connected => tcp is { Connected: true };

        public async Task ConnectAsync(string ip, int port, CancellationToken ct)
        {
            TcpClient? newTcp = null;
            try
            { 
                newTcp = new TcpClient();

                // Only literal IP addresses are accepted; a host name makes IPAddress.Parse throw,
                // and the catch rethrows it.
                var address = IPAddress.Parse(ip);

                await newTcp.ConnectAsync(address, port).ConfigureAwait(false);
                
                tcp?.Close();
                tcp = newTcp;
                stream = newTcp.GetStream();

                reconnecting = false;
            }
            catch
            {
                newTcp?.Dispose();
                reconnecting = false;
                throw;
            }
        }
        
        /// <summary>
        /// Sends a request and returns whatever the PDC replied (whole string).
        /// Returns null on error.
        /// </summary>
        public async Task<string?> SendAsync(string request, CancellationToken ct)
        {
            // Returns null without touching the stream while the flag is set or before any
            // connect.
            if (reconnecting || stream == null) return null;
            await sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var outBuf = Encoding.ASCII.GetBytes(request);
                await stream.WriteAsync(outBuf, 0, outBuf.Length, ct).ConfigureAwait(false);
                // The pause gives the controller time to answer; if no bytes have arrived by then,
                // the result is an empty string rather than null.
                await Task.Delay(smallDelay, ct).ConfigureAwait(false);

                if (!stream.DataAvailable) 
                    return string.Empty;

                // Only one read is made, so the reply is whatever that read returns, at most 8096
                // bytes; requests go out as ASCII and replies are decoded as UTF-8.
                var inBuf = new byte[8096];
                var read = await stream.ReadAsync(inBuf, 0, inBuf.Length, ct).ConfigureAwait(false);
                return Encoding.UTF8.GetString(inBuf, 0, read);
            }
            catch 
            {
                // Any failure, cancellation included, sets the flag so later sends return null at
                // once.
                reconnecting = true;
                return null;
            }
            finally { sendLock.Release(); }
        }

        public async Task<bool> TryReconnectAsync(string ip, int port, CancellationToken ct)
        {
            // The flag keeps sends off while connecting; the finally clears it whatever the
            // outcome.
            reconnecting = true;
            try
            {
                await ConnectAsync(ip, port, ct).ConfigureAwait(false);
                return true;
            }
            catch { return false; }
            finally { reconnecting = false; }
        }

        /// <summary>
        /// Errors while closing are swallowed, and nulling the fields makes Connected false and
        /// SendAsync return null.
        /// </summary>
        public void Disconnect()
        {
            try { stream?.Dispose(); } catch { }
            try { tcp?.Close(); } catch { }

            stream = null;
            tcp = null;
        }
    }
}

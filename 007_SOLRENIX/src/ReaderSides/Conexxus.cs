/*
 * Runs a TLS server for payment terminals on a ReaderChannel's port and keeps one conversation
 * going per connected device. Sockets from a temporarily blocked address are reset at once. Other
 * sockets go to a handler that tries the TLS handshake and counts failed connections per address.
 * Once a client is authenticated, the handler replaces that address's ReaderDevice on the channel
 * with a fresh one. Each pass of the handler reads length-prefixed frames, turns events and
 * responses into Reader state and Program.GRM queue entries, runs one startup step or drains the
 * readers' command queues, and writes the reply commands back in order. The failure counters, the
 * block list and the server certificate are static, so every instance shares them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SOLRENIX.Enums;
using SOLRENIX.Models;
using AlteRel;
using Newtonsoft.Json.Linq;

namespace SOLRENIX.ReaderSides
{
    // inside the namespace, so that the queue entries of the Readers set come before their copies in SOLRENIX.Models
    using SOLRENIX.Models.Readers;

    /// <summary>
    /// One instance serves one ReaderChannel, and its constructor starts listening straight away.
    /// Instance state holds the listener, the accept loop task and the per-client cancellation
    /// sources. Per-device state lives in the ReaderDevice and its logical Reader objects, which
    /// the handler passes to every processing method.
    /// </summary>
    public class Conexxus
    {
        /// <summary>
        /// Server-level log file for start, stop and accept events. Each connection logs to a
        /// separate file named after the client address, built in the handlers.
        /// </summary>
        private const string logfile = "conexxus-reader.log";
        /// <summary>
        /// Path of the JSON file that PrepareAPPs reads, with PublicKeys, APPLICATION_DATA and
        /// RemoteAIDData arrays. The constructor sets it under Program.JSON_DIRECTORY_NAME, and the
        /// file is read again on each PrepareAPPs run.
        /// </summary>
        private string EMVpublickeysFile;
        /// <summary>
        /// Path of the JSON file that PreparePrompts reads; its Prompts array gives the ID, Text
        /// and Description of each prompt uploaded during startup.
        /// </summary>
        private string PromptsFile;

        // Retry constants for connection establishment (bind/listen/accept)
        private const int MaxConnectionRetries = 3;

        /// <summary>
        /// Pause after a failed or unexpected accept in both accept loops, so that an error that
        /// keeps repeating does not turn the loop into a busy spin.
        /// </summary>
        private const int ConnectionRetryDelay = 5000; // milliseconds

        // Retry constants for SSL handshake per-connection
        private const int MaxAuthRetries = 5;

        /// <summary>
        /// Wait between handshake attempts on one connection. With MaxAuthRetries at 5, the async
        /// handler waits four times (about 8 seconds) before a connection counts as failed, because
        /// it skips the wait after the last attempt.
        /// </summary>
        private const int AuthRetryDelay = 2000; // milliseconds

        // Temporary block configuration
        private const int BlockDurationSeconds = 20;

        /// <summary>
        /// A failure here is a whole connection whose handshake attempts were all used up, not one
        /// attempt. With the value 2, the second failed connection from an address stores a block
        /// of BlockDurationSeconds (20 s) and resets the count to 0. Two more failed connections
        /// are then needed for the next block.
        /// </summary>
        private const int MaxFailuresBeforeBlock = 2;

        /// <summary>
        /// Maps address text to the moment its block ends. Both accept loops look here before
        /// handing a socket on. An entry whose time has passed no longer matches the time test but
        /// stays in the map until the next block of that address overwrites it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> tempBlockedIPs = new();
        /// <summary>
        /// Per-address count of failed connections. It is a plain Dictionary, so every read and
        /// write below happens under lock on the dictionary itself. Being static, it adds up
        /// failures from all instances for the same address.
        /// </summary>
        private static readonly Dictionary<string, int> ipFailureCount = new();

        /// <summary>
        /// Loaded by StartServer and offered in every handshake. As a static it is shared by all
        /// instances, so a later StartServer on any channel replaces it for all of them. While it
        /// is null the handshake loops do not run, and each connection is counted as a failed one.
        /// </summary>
        private static X509Certificate? serverCertificate { get; set; } = null;

        /// <summary>
        /// Source of the port, the certificate file and password, and the ReaderDevices list that
        /// each authenticated connection updates.
        /// </summary>
        private ReaderChannel? channel { get; set; }
        /// <summary>
        /// Set true in the constructor and read by both accept loops and both conversation loops.
        /// Only ListenForClients clears it, after an unexpected error; that also ends every
        /// conversation loop of this instance at its next check.
        /// </summary>
        private bool keeplistening { get; set; }
        /// <summary>
        /// Created by StartServer on all interfaces. Both accept loops return at once while it is
        /// null.
        /// </summary>
        private TcpListener? tcpListener { get; set; }

        /// <summary>
        /// Server-wide cancellation. RunAcceptLoopAsync links each client token to it, so
        /// cancelling it cancels every handler started by that loop.
        /// </summary>
        private CancellationTokenSource? _serverCts;
        /// <summary>
        /// The running accept loop, kept so that StopServer can wait for it to finish before
        /// stopping the listener.
        /// </summary>
        private Task? _acceptLoopTask;

        // track per-client cancellation to allow canceling client handlers
        private readonly ConcurrentDictionary<TcpClient, CancellationTokenSource> _clientCts;

        /// <summary>
        /// Serves the payment terminals of the channel on its port, with the channel's server
        /// certificate, the prompts and the EMV keys and applications of the JSON folder.
        /// </summary>
        public Conexxus(ReaderChannel channel)
        {
            this.channel = channel;
            _clientCts = new();
            // Must be true before StartServer runs, because the accept loop tests it before its
            // first accept.
            keeplistening = true;
            // Only the paths are built here. The files are read later, each time PrepareAPPs or
            // PreparePrompts runs for a device that reports its EMV applications as not loaded.
            PromptsFile = Path.Combine(Program.JSON_DIRECTORY_NAME, "prompts.json");
            EMVpublickeysFile = Path.Combine(Program.JSON_DIRECTORY_NAME, "emvpublickeys.json");
            // Starting from the constructor means the server listens as soon as the object exists.
            // If the certificate file is missing or the port parses to 0, StartServer returns
            // without listening, and only the missing certificate is logged.
            StartServer(channel.certificateFile);
        }

        /// <summary>
        /// Loads the certificate into the static serverCertificate and replaces the server
        /// cancellation source. It then listens on every interface at the channel port and launches
        /// RunAcceptLoopAsync without awaiting it. Any exception along the way is logged, and the
        /// server is left not listening from that point on.
        /// </summary>
        public void StartServer(string certificate)
        {
            try
            {
                // Checked before loading, so a missing file gives a clear log line instead of an
                // exception from the certificate constructor.
                if (!File.Exists(certificate))
                {
                    Utils.LogAndPrintMsg("Missing Certificate cannot start Conexxus Server", logfile, null, General.version);
                    return;
                }

                // A port text that Utils.ParseInt turns into 0 counts as no port configured. The
                // method returns without a log line and without loading the certificate.
                if (channel is null || Utils.ParseInt(channel.port) == 0)
                    return;

                // Keep the original behavior of loading the certificate
                serverCertificate = new X509Certificate2(
                    certificate,
                    channel.certificatePassword,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
                );

                // Create a new cancellation token source for the server
                _serverCts?.Cancel();
                // The old server token is cancelled before it is disposed and replaced. A loop
                // from an earlier start therefore sees cancellation instead of holding a disposed
                // source.
                _serverCts?.Dispose();
                _serverCts = new();

                // Start listeners and accept loop asynchronously
                tcpListener = new(IPAddress.Any, Utils.ParseInt(channel.port));
                // Start throws a SocketException when the port cannot be bound, for example when
                // it is in use. The catch below logs it, and _acceptLoopTask is then not started.
                tcpListener.Start();
                Utils.LogMsg("Server started and listening for clients.", logfile, null, 0, null, true, true, 25, General.version);

                // Start the async accept loop (fire-and-forget but observed in StopServer when awaiting accept task)
                _acceptLoopTask = RunAcceptLoopAsync(_serverCts.Token);
            }
            catch (Exception ex)
            {
                // Errors from the certificate password, the port or the listener all end up here.
                // The instance stays constructed but serves no clients.
                Utils.LogAndPrintMsg("Conexxus.StartServer error ", logfile, ex, General.version);
            }
        }

        /// <summary>
        /// Shuts down in a fixed order. It cancels the server token so a pending accept ends with
        /// OperationCanceledException, gives the accept loop up to 5 seconds to return and stops
        /// the listener. It then cancels every client token, closes each client and disposes its
        /// token source. Each step has its own try, so one failing step does not skip the later
        /// ones. keeplistening is left as it is, so a later StartServer on this instance can listen
        /// again.
        /// </summary>
        public void StopServer()
        {
            try
            {
                // Signal server to stop
                _serverCts?.Cancel();

                // Wait a short while for the accept loop to exit
                try
                {
                    // Wait with a timeout returns false if the loop is still running after 5
                    // seconds; the result is not checked and shutdown goes on.
                    _acceptLoopTask?.Wait(TimeSpan.FromSeconds(5));
                }
                catch { /* ignore */ }

                // Stop listener (if not already stopped by loop)
                try
                {
                    // Stopped after the wait, so a loop that already left on the token does not
                    // see a stopped listener first.
                    tcpListener?.Stop();
                }
                catch { /* ignore */ }

                // Cancel all client comms
                foreach (var kv in _clientCts)
                {
                    try
                    {
                        // Cancellation reaches each handler through its linked token: the
                        // handshake, the retry wait and the checks at the top of each pass all
                        // observe it.
                        kv.Value.Cancel();
                    }
                    catch { /* ignore */ }
                }

                // Close clients and dispose their cancellation sources
                foreach (var kv in _clientCts)
                {
                    try
                    {
                        // Closing here and disposing the sources happen after every token is
                        // cancelled, so handlers see the cancellation before their socket goes
                        // away.
                        kv.Key.Close();
                    }
                    catch { /* ignore */ }
                    try
                    {
                        kv.Value.Dispose();
                    }
                    catch { /* ignore */ }
                }
                // Cleared after all entries are handled. A handler's ContinueWith that runs later
                // finds no entry, so TryRemove gives nothing to dispose and only its Close runs.
                _clientCts.Clear();

                _serverCts?.Dispose();
                // Set to null so that a later StartServer does not cancel or dispose this source a
                // second time.
                _serverCts = null;

                Utils.LogMsg("Server stopped listening for clients.", logfile, null, 0, null, true, true, 25, General.version);
            }
            catch (Exception ex)
            {
                Utils.LogAndPrintMsg("Conexxus.StopServer error ", logfile, ex, General.version);
            }
        }

        // Async accept loop replacing previous blocking ListenForClients
        private async Task RunAcceptLoopAsync(CancellationToken serverToken)
        {
            // Runs until the server token is cancelled or keeplistening turns false. Each accepted
            // client gets a token source linked to the server token, stored in _clientCts, and a
            // handler started without awaiting. Accepts therefore keep going while earlier clients
            // are still talking.
            if (tcpListener is null)
                return;

            // Both conditions are checked before each accept. Cancellation during the accept
            // itself is handled by the OperationCanceledException catch below.
            while (!serverToken.IsCancellationRequested && keeplistening)
            {
                TcpClient? client = null;
                try
                {
                    // pass cancellation so we can exit promptly when asked.
                    client = await tcpListener.AcceptTcpClientAsync(serverToken).ConfigureAwait(false);

                    var remote = client.Client.RemoteEndPoint as IPEndPoint;
                    // An endpoint that is not an IPEndPoint gives the text unknown. That text is
                    // then used as the block-list key for this socket.
                    var clientIP = remote?.Address.ToString() ?? "unknown";

                    // Check if the client is temporarily blocked
                    if (tempBlockedIPs.TryGetValue(clientIP, out DateTime blockedUntil) && DateTime.Now < blockedUntil)
                    {
                        // A block counts only while DateTime.Now is before the stored end. A block
                        // set at time T with 20 seconds drops every connect from that address
                        // until T plus 20 s, and the next connect after that is accepted normally.
                        Utils.LogMsg($"Blocked connection from {clientIP}. Dropping immediately.", logfile, null, 0, null, true, true, 25, General.version);

                        // Immediately send a TCP RST to the client to "break the pipe"
                        try
                        {
                            // LingerState with LingerTime = 0 causes abortive close (RST)
                            client.LingerState = new LingerOption(true, 0);
                        }
                        catch { /* ignore */ }
                        try
                        {
                            // Linger enabled with zero time makes Close reset the connection
                            // instead of closing it gracefully, so the peer never reaches the TLS
                            // handshake. continue then goes back for the next accept.
                            client.Close();
                            continue;
                        }
                        catch { continue; }
                    }

                    // harden client socket options
                    client.NoDelay = true;
                    // Both timeouts are 16 seconds. ReceiveMessage later sets the SslStream's
                    // ReadTimeout to 400 ms, which passes down to this socket's receive timeout
                    // for the reads of the conversation.
                    client.ReceiveTimeout = 16000;
                    client.SendTimeout = 16000;

                    // create linked cancellation so that when server stops or client finishes, handler is cancelled
                    var linked = CancellationTokenSource.CreateLinkedTokenSource(serverToken);

                    // register so we can cancel later
                    if (!_clientCts.TryAdd(client, linked))
                    {
                        // already present (unlikely) -> ignore/ cleanup
                        try
                        {
                            client.Close();
                        }
                        catch
                        {
                        }
                        // TryAdd fails only when this same TcpClient object is already a key. The
                        // fresh token source is disposed and the client dropped, so no handler
                        // starts without an entry for StopServer to cancel.
                        linked.Dispose();
                        continue;
                    }

                    // Fire-and-forget handler, passing the client and its cancellation token
                    // We don't await here, so other clients can connect concurrently
                    _ = HandleClientCommAsync(client, linked.Token)
                        .ContinueWith(t =>
                        {
                            // cleanup mapping if still present
                            try
                            {
                                // Runs on the default scheduler after the handler ends in any
                                // state, faulted and cancelled included. It removes and disposes
                                // the client's token source and closes the socket, so a handler
                                // never leaves its entry behind.
                                _clientCts.TryRemove(client, out var removed);
                                removed?.Dispose();
                                client.Close();
                            }
                            catch
                            {
                            }
                        }, TaskScheduler.Default);
                }
                catch (OperationCanceledException)
                {
                    // Server was asked to stop while awaiting accept.
                    break;
                }
                catch (SocketException sex)
                {
                    // Listener probably stopped - exit loop.
                    if (serverToken.IsCancellationRequested)
                        break;
                    // Otherwise log and continue
                    Utils.LogMsg($"RunAcceptLoopAsync - Accept failed: {sex.Message}", logfile, null, 0, null, true, true, 25, General.version);
                    // slight delay to avoid tight error loop
                    try
                    {
                        // The wait can be cancelled by the server token. The empty catch swallows
                        // that cancellation, and the while condition then ends the loop.
                        await Task.Delay(ConnectionRetryDelay, serverToken).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    // Errors that arrive after cancellation are treated as part of shutdown and
                    // end the loop without a log line.
                    if (serverToken.IsCancellationRequested)
                        break;
                    Utils.LogMsg("RunAcceptLoopAsync - Unexpected error", logfile, ex, 0, null, true, true, 25, General.version);
                    try
                    {
                        // Same cancellable pause as for socket errors, so an unexpected exception
                        // that repeats is retried at most once per ConnectionRetryDelay.
                        await Task.Delay(ConnectionRetryDelay, serverToken).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Async conversion of HandleClientComm
        private async Task HandleClientCommAsync(TcpClient client, CancellationToken cancellationToken)
        {
            // Drives one connection from handshake to close. Up to MaxAuthRetries TLS 1.2
            // handshakes are tried. A connection that never authenticates updates the flood
            // counters and returns, and the using blocks dispose the streams. After a successful
            // handshake, this address's device entry is replaced. The conversation loop then runs
            // until keeplistening is false, the token is cancelled or an exception ends it.
            // Address and port stay empty strings when the endpoint is not an IPEndPoint.
            string clientIPAddress = string.Empty;
            string clientPort = string.Empty;
            if (client.Client.RemoteEndPoint is IPEndPoint iPEndPoint)
            {
                clientIPAddress = iPEndPoint.Address.ToString();
                clientPort = iPEndPoint.Port.ToString();
            }

            // Each colon in the address becomes an underscore, because IPv6 text contains colons
            // and Windows file names may not. Reconnects from the same address therefore write to
            // the same log file.
            string logForClient = $"conexxus-{clientIPAddress.Replace(':', '_')}.log";

            // Disposing sslStream also disposes nStream, because leaveInnerStreamOpen is false.
            using (NetworkStream nStream = client.GetStream())
            using (SslStream sslStream = new(nStream, leaveInnerStreamOpen: false))
            {
                bool authenticated = false;
                // Counts down from MaxAuthRetries; only handshake errors use up an attempt.
                int authRetryCount = MaxAuthRetries;

                Utils.LogAndPrintMsg($"Authenticating Client ({clientIPAddress}:{clientPort})...", logForClient, null, General.version);
                // The loop runs while attempts remain and a certificate is loaded. With
                // serverCertificate null, no attempt is made, authenticated stays false, and the
                // connection is counted as failed below.
                while (!authenticated && authRetryCount > 0 && serverCertificate != null)
                {
                    // The retry wait below swallows its own cancellation, so this check is what
                    // ends the handler after a stop request that arrives during the wait.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // Required TLS version is 1.2. Client is not using a certificate; no revocation check.
                        // Use async authentication so the awaiting thread isn't blocked while waiting for the client.
                        var opts = new SslServerAuthenticationOptions
                        {
                            ServerCertificate = serverCertificate,
                            ClientCertificateRequired = false,
                            EnabledSslProtocols = SslProtocols.Tls12,
                            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                        };

                        // AuthenticateAsServerAsync allows passing a CancellationToken meaning server shutdown will cancel it.
                        await sslStream.AuthenticateAsServerAsync(opts, cancellationToken).ConfigureAwait(false);
                        authenticated = true;
                    }
                    catch (OperationCanceledException)
                    {
                        // rethrow to unwind
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogMsg($"SSL Authentication error for {clientIPAddress}:{clientPort}", logForClient, ex, 0, null, true, true, 25, General.version);
                        // Decremented only for handshake errors. Cancellation is rethrown above
                        // and leaves the method without touching the failure counters.
                        authRetryCount--;

                        // There is no wait after the last failed attempt, so five attempts give
                        // four waits of AuthRetryDelay.
                        if (authRetryCount > 0)
                        {
                            try
                            {
                                await Task.Delay(AuthRetryDelay, cancellationToken).ConfigureAwait(false);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // --- Flood Protection Logic ---
                if (!authenticated)
                {
                    Utils.LogAndPrintMsg($"Authentication Failed ({clientIPAddress}:{clientPort})", logForClient);

                    // Track failures for this IP
                    lock (ipFailureCount)
                    {
                        // Counts whole failed connections per address under the lock, since
                        // handlers of other connections update the same dictionary at the same
                        // time. The first failed connection from an address stores 1. The second
                        // makes it 2, which reaches MaxFailuresBeforeBlock, so a block until now
                        // plus 20 seconds is stored and the count goes back to 0.
                        if (!ipFailureCount.ContainsKey(clientIPAddress))
                            ipFailureCount[clientIPAddress] = 1;
                        else
                            ipFailureCount[clientIPAddress]++;

                        // If this IP has failed MaxFailuresBeforeBlock times, block for BlockDurationSeconds
                        if (ipFailureCount[clientIPAddress] >= MaxFailuresBeforeBlock)
                        {
                            // The block affects only later accepts. This connection returns right
                            // after, and the using blocks and the accept loop's ContinueWith close
                            // it.
                            tempBlockedIPs[clientIPAddress] = DateTime.Now.AddSeconds(BlockDurationSeconds);
                            Utils.LogMsg(
                                $"Temporarily blocking {clientIPAddress} for {BlockDurationSeconds} seconds due to repeated authentication failures.",
                                logForClient, null, 0, null, true, true, 25, General.version);
                            // reset count so it doesn't block forever after expiry
                            ipFailureCount[clientIPAddress] = 0;
                        }
                    }
                    return;
                }

                // If successful, clear any failure history for this IP
                lock (ipFailureCount)
                {
                    // A successful handshake forgets earlier failures. A failure, then a success,
                    // then another failure from one address therefore leaves a count of 1 and no
                    // block.
                    if (ipFailureCount.ContainsKey(clientIPAddress))
                    {
                        ipFailureCount.Remove(clientIPAddress);
                    }
                }
                // --- End Flood Protection Logic ---

                Utils.LogMsg($"Client Authenticated ({clientIPAddress}:{clientPort})", logForClient, null, 0, null, true, true, 25, General.version);
                // Drops the ReaderDevice of any earlier connection from the same address. A
                // reconnect starts with fresh state, and the whole startup sequence runs again for
                // it.
                channel!.ReaderDevices.RemoveAll(r => r.ip == clientIPAddress);

                // isStartingUp true makes the loop call CheckStartup, and waitOnResponse false
                // lets the first call go out at once. While logicalFound is false, that first call
                // asks the device for its supported terminal ids.
                ReaderDevice reader = new()
                {
                    isStartingUp = true,
                    waitOnResponse = false,
                    ip = clientIPAddress,
                    logfile = logForClient
                };
                channel!.ReaderDevices.Add(reader);

                try
                {
                    // Each pass reads whatever arrives before a 400 ms silence and turns it into
                    // replies. It then adds startup commands when allowed, loads EMV data if
                    // flagged and adds queued commands once startup is over. Last, it writes every
                    // reply in the order built. The read timeout in ReceiveMessage paces the loop
                    // while the device is idle.
                    while (keeplistening && !cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        Queue<string> outbox = new();
                        // A zero-byte read means the peer closed. ReceiveMessage then throws an
                        // IOException with a ConnectionReset inner exception, which reaches the
                        // matching catch below and ends the conversation.
                        Queue<string> inbox = ReceiveMessage(sslStream, reader);

                        if (inbox.Count > 0)
                        {
                            // Replies to the received messages go into outbox first, ahead of any
                            // startup or queued commands added in this pass.
                            outbox = ProcessReceivedMessages(inbox, reader);
                        }

                        // CheckStartup sets waitOnResponse when it sends a query, and
                        // ProcessReceivedMessages clears it on the matching response. Startup
                        // therefore sends one step's commands and waits for an answer. Steps that
                        // leave waitOnResponse alone run again on the next pass.
                        if (reader.isStartingUp && !reader.waitOnResponse)
                        {
                            try
                            {
                                Queue<string> startupMsgsReady = CheckStartup(reader);
                                while (startupMsgsReady.Count > 0)
                                {
                                    outbox.Enqueue(startupMsgsReady.Dequeue());
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.LogMsg("CheckStartup error", reader.logfile, ex, 0, null, true, true, 25, General.version);
                            }
                        }

                        // EMV_Pending is set when a device reports EmvApplicationNotLoaded.
                        // PrepareAPPs clears it once logical readers are known, so the JSON files
                        // are read once per such report. Until then both calls do nothing and are
                        // repeated on each pass.
                        if (reader.EMV_Pending)
                        {
                            PrepareAPPs(reader);
                            PreparePrompts(reader);
                        }

                        // Queued commands wait until startup ends. CheckStartup clears
                        // isStartingUp only when none of its steps has anything left to send.
                        if (!reader.isStartingUp)
                        {
                            try
                            {
                                Queue<string> cmdQueueMsgsReady = PollCommandQue(reader);
                                while (cmdQueueMsgsReady.Count > 0)
                                {
                                    outbox.Enqueue(cmdQueueMsgsReady.Dequeue());
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.LogMsg("PollCommandQue error", reader.logfile, ex, 0, null, true, true, 25, General.version);
                            }
                        }

                        // SendMessage writes one frame per reply and catches its own write errors.
                        // A failed write is logged and the remaining replies are still tried, but
                        // a cancelled token stops the loop with an exception.
                        while (outbox.Count > 0)
                        {
                            var outboxMessage = outbox.Dequeue();
                            SendMessage(outboxMessage, sslStream, client, reader, cancellationToken);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Covers the token checks in this loop and in SendMessage. The finally below
                    // still closes the streams and logs the close.
                    Utils.LogMsg("HandleClientComm - Operation canceled.", reader.logfile, null, 0, null, true, true, 25, General.version);
                }
                catch (IOException ioEx) when (ioEx.InnerException is SocketException sockEx && sockEx.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Reached both for a real reset and for the zero-byte read that ReceiveMessage
                    // turns into a ConnectionReset, so a normal close by the device is logged here
                    // too.
                    Utils.LogMsg($"Connection reset by peer ({clientIPAddress}:{clientPort}). Closing connection.", reader.logfile, null, 0, null, true, true, 25, General.version);
                }
                catch (SocketException sex)
                {
                    // Socket errors with other codes end the conversation the same way. Only the
                    // message text is logged, without the exception.
                    Utils.LogMsg($"Socket error on connection ({clientIPAddress}:{clientPort}): {sex.Message}", reader.logfile, null, 0, null, true, true, 25, General.version);
                }
                catch (Exception ex)
                {
                    Utils.LogMsg("Message Handling error", reader.logfile, ex, 0, null, true, true, 25, General.version);
                }
                finally
                {
                    // Cleanup
                    try
                    {
                        // Closes the TLS stream and the socket before the using blocks dispose
                        // them. The accept loop's ContinueWith also closes the client after this
                        // method ends.
                        sslStream.Close();
                    }
                    catch
                    {
                    }
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                    Utils.LogMsg("Client connection closed.", reader.logfile, null, 0, null, true, true, 25, General.version);
                }
            }
        }

        /// <summary>
        /// Blocking accept loop. It starts the listener itself, accepts sockets on the calling
        /// thread, resets connections from blocked addresses and runs HandleClientComm on a task
        /// per client. Each client's token source is a local one that is disposed when its task
        /// ends and is not stored in _clientCts. The loop runs while keeplistening is true; an
        /// unexpected error clears it, and the listener is then stopped.
        /// </summary>
        private void ListenForClients(object? state)
        {
            if (tcpListener is null)
                return;

            tcpListener.Start();
            Utils.LogMsg("Server started and listening for clients.", logfile, null, 0, null, true, true, 25, General.version);

            Socket serverSocket = tcpListener.Server;
            // Blocking mode makes Accept below wait until a client connects, which holds this
            // thread for the whole life of the loop.
            serverSocket.Blocking = true;

            while (keeplistening)
            {
                try
                {
                    Console.WriteLine("Conexxus Reader Waiting for Client...");

                    // An exception from Accept, including one from a listener stopped elsewhere,
                    // goes to the catches below.
                    Socket clientSocket = serverSocket.Accept();
                    string clientIP = ((IPEndPoint)clientSocket.RemoteEndPoint!).Address.ToString();

                    // --- Flood Protection Check ---
                    if (tempBlockedIPs.TryGetValue(clientIP, out DateTime blockedUntil) && DateTime.Now < blockedUntil)
                    {
                        // Same block test as the async loop. The linger setting below makes Close
                        // send a reset instead of a graceful close.
                        Utils.LogMsg($"Blocked connection from {clientIP}. Dropping immediately.", logfile);

                        // Force RST by setting linger to 0, then close
                        clientSocket.LingerState = new LingerOption(true, 0);
                        clientSocket.Close();
                        continue;
                    }
                    // ------------------------------

                    TcpClient client = new() { Client = clientSocket };
                    Console.WriteLine("Conexxus Reader - Client Found");

                    var clientCts = new CancellationTokenSource();

                    // The token is passed to Task.Run as well, so a token cancelled before the
                    // task starts means HandleClientComm never runs.
                    var clientTask = Task.Run(() => HandleClientComm(client, clientCts.Token), clientCts.Token);

                    // Disposes the token source once the handler task ends, whatever its outcome.
                    _ = clientTask.ContinueWith(t => clientCts.Dispose());
                }
                catch (SocketException sex)
                {
                    Utils.LogMsg("ListenForClients - Connection attempt failed: " + sex.Message, logfile, null, 0, null, true, true, 25, General.version);
                    // Blocks this thread for ConnectionRetryDelay (5 s) before the next Accept.
                    Thread.Sleep(ConnectionRetryDelay);
                }
                catch (Exception ex)
                {
                    Utils.LogMsg("ListenForClients - Unexpected error", logfile, ex, 0, null, true, true, 25, General.version);
                    // Clearing keeplistening ends this loop. It also ends every conversation loop
                    // of this instance, since they test the same field.
                    keeplistening = false;
                }
            }

            // Stopped here only after the loop has ended, which happens through the
            // unexpected-error path or when keeplistening is cleared.
            tcpListener.Stop();
            Utils.LogMsg("Server stopped listening for clients.", logfile, null, 0, null, true, true, 25, General.version);
        }

        /// <summary>
        /// Blocking version of HandleClientCommAsync, with the same flood counting, device
        /// replacement and pass structure. It differs in error handling: each pass has its own try.
        /// A reset or socket error ends the loop, unless the token was cancelled; in that case the
        /// cancellation is thrown out of the method. Any other error clears Conversing.
        /// </summary>
        private void HandleClientComm(TcpClient client, CancellationToken cancellationToken)
        {
            string clientIPAddress = string.Empty;
            string clientPort = string.Empty;
            IPEndPoint? ep = (IPEndPoint?)client.Client.RemoteEndPoint;
            if (ep != null)
            {
                clientIPAddress = ep.Address.ToString();
                clientPort = ep.Port.ToString();
            }

            // using (client) disposes the TcpClient too, so the connection is released even when
            // the method returns early after a failed handshake.
            using (client)
            using (NetworkStream nStream = client.GetStream())
            using (SslStream sslStream = new(nStream, leaveInnerStreamOpen: false))
            {
                // Only the receive timeout is set here. ReceiveMessage sets the stream's read
                // timeout to 400 ms on every call.
                client.ReceiveTimeout = 16000;
                bool authenticated = false;
                int authRetryCount = MaxAuthRetries;
                // Same per-address log name as the async handler: each colon in the address
                // becomes an underscore.
                string logForClient = $"conexxus-{clientIPAddress.Replace(':', '_')}.log";

                Utils.LogAndPrintMsg($"Authenticating Client ({clientIPAddress}:{clientPort})...", logForClient);
                // As in the async handler, a null serverCertificate skips every attempt, and the
                // connection is then counted as failed.
                while (!authenticated && authRetryCount > 0 && serverCertificate != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // required TLS version is 1.2. Client is not using a certificate; no revocation check.
                        sslStream.AuthenticateAsServer(serverCertificate, false, SslProtocols.Tls12, true);
                        authenticated = true;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogMsg($"SSL Authentication error for {clientIPAddress}:{clientPort}", logForClient, ex, 0, null, true, true, 25, General.version);

                        authRetryCount--;
                        // Sleeps after every failed attempt, the last one included. Five failures
                        // therefore take about 10 seconds before the connection is counted.
                        Thread.Sleep(AuthRetryDelay);
                    }
                }

                // --- FLOOD PROTECTION LOGIC FOR HandleClientComm ---
                if (!authenticated)
                {
                    Utils.LogAndPrintMsg($"Authentication Failed ({clientIPAddress}:{clientPort})", logForClient);

                    // Track failures for this IP
                    lock (ipFailureCount)
                    {
                        // Same counting as the async handler: the second failed connection from an
                        // address stores a 20-second block and resets the count to 0.
                        if (!ipFailureCount.ContainsKey(clientIPAddress))
                        {
                            ipFailureCount[clientIPAddress] = 1;
                        }
                        else
                        {
                            ipFailureCount[clientIPAddress]++;
                        }

                        // If this IP has failed MaxFailuresBeforeBlock times, block for duration
                        if (ipFailureCount[clientIPAddress] >= MaxFailuresBeforeBlock)
                        {
                            tempBlockedIPs[clientIPAddress] = DateTime.Now.AddSeconds(BlockDurationSeconds);
                            Utils.LogMsg(
                                $"Temporarily blocking {clientIPAddress} for {BlockDurationSeconds} seconds due to repeated authentication failures.",
                                logForClient);

                            // Reset the count so the IP can reconnect after the block expires
                            ipFailureCount[clientIPAddress] = 0;
                        }
                    }
                    return;
                }

                // If successful, clear any failure history for this IP
                lock (ipFailureCount)
                {
                    if (ipFailureCount.ContainsKey(clientIPAddress))
                    {
                        ipFailureCount.Remove(clientIPAddress);
                    }
                }
                // --- End Flood Protection Logic ---

                Utils.LogMsg($"Client Authenticated ({clientIPAddress}:{clientPort})", logForClient, null, 0, null, true, true, 25, General.version);
                // An earlier device entry for this address is dropped, so the startup sequence
                // runs again from the beginning for this connection.
                channel!.ReaderDevices.RemoveAll(r => r.ip == clientIPAddress);

                ReaderDevice reader = new()
                {
                    isStartingUp = true,
                    waitOnResponse = false
                };

                reader.ip = clientIPAddress;
                reader.logfile = logForClient;
                channel!.ReaderDevices.Add(reader);

                // Conversing is cleared only by an unexpected error. Reset, socket and
                // cancellation cases leave with break or a throw instead.
                bool Conversing = true;
                while (Conversing && keeplistening && !cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    Queue<string> inbox;

                    // The try covers the whole pass, so an error in any step ends the pass at that
                    // point, and replies not yet written are lost with it.
                    try
                    {
                        inbox = ReceiveMessage(sslStream, reader);

                        Queue<string> outbox = new();

                        if (inbox.Count > 0)
                        {
                            outbox = ProcessReceivedMessages(inbox, reader);
                        }

                        if (reader.isStartingUp && !reader.waitOnResponse)
                        {
                            try
                            {
                                Queue<string> startupMsgsReady = CheckStartup(reader);
                                while (startupMsgsReady.Count > 0)
                                {
                                    outbox.Enqueue(startupMsgsReady.Dequeue());
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.LogMsg("CheckStartup error", reader.logfile, ex, 0, null, true, true, 25, General.version);
                            }
                        }

                        if (reader.EMV_Pending)
                        {
                            PrepareAPPs(reader);
                            PreparePrompts(reader);
                        }

                        if (!reader.isStartingUp)
                        {
                            try
                            {
                                Queue<string> cmdQueueMsgsReady = PollCommandQue(reader);
                                while (cmdQueueMsgsReady.Count > 0)
                                {
                                    outbox.Enqueue(cmdQueueMsgsReady.Dequeue());
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.LogMsg("PollCommandQue error", reader.logfile, ex, 0, null, true, true, 25, General.version);
                            }
                        }

                        while (outbox.Count > 0)
                        {
                            var outboxMessage = outbox.Dequeue();
                            SendMessage(outboxMessage, sslStream, client, reader, cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Utils.LogMsg("HandleClientComm - Operation canceled.", reader.logfile, null, 0, null, true, true, 25, General.version);
                        break;
                    }
                    catch (IOException ioEx) when (ioEx.InnerException is SocketException sockEx && sockEx.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        Utils.LogMsg($"Connection reset by peer ({clientIPAddress}:{clientPort}). Closing connection.", reader.logfile, null, 0, null, true, true, 25, General.version);
                        // If the token is cancelled, this throws from inside the catch. The
                        // exception then leaves the method and skips the cleanup lines below,
                        // though the using blocks still dispose the streams and the client.
                        cancellationToken.ThrowIfCancellationRequested();
                        break;
                    }
                    catch (SocketException sex)
                    {
                        Utils.LogMsg($"Socket error on connection ({clientIPAddress}:{clientPort}): {sex.Message}", reader.logfile, null, 0, null, true, true, 25, General.version);
                        cancellationToken.ThrowIfCancellationRequested();
                        break;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogMsg("Message Handling error", reader.logfile, ex, 0, null, true, true, 25, General.version);
                        // The loop condition is checked next, so the conversation ends after this
                        // pass and the cleanup below runs.
                        Conversing = false;
                    }
                }

                // Cleanup
                sslStream.Close();
                // Closed here and disposed again by the using block; the log line below marks the
                // end of the conversation in the client's file.
                client.Close();
                Utils.LogMsg("Client connection closed.", reader.logfile, null, 0, null, true, true, 25, General.version);
            }
        }

        /// <summary>
        /// Writes one framed message to the TLS stream and logs it, formatted, with a T-&gt;
        /// marker. The cancellation check runs before the try, so a cancelled token throws
        /// OperationCanceledException to the caller rather than being caught here. Each catch ends
        /// the loop with break, and success sets sent, so the body runs once per call. Write errors
        /// are logged and not rethrown.
        /// </summary>
        private void SendMessage(string message, SslStream clientStream, TcpClient client, ReaderDevice reader, CancellationToken cancellationToken)
        {
            int retryCount = 0;
            bool sent = false;

            // Bounded by MaxConnectionRetries (3), though every path through the body either sets
            // sent or leaves with break.
            while (retryCount < MaxConnectionRetries && !sent)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // buildMessage returns an empty array on failure. Writing zero bytes sends
                    // nothing, and the message is then still logged and marked as sent.
                    byte[] buffer = buildMessage(message);
                    clientStream.Write(buffer, 0, buffer.Length);

                    // Logged only after Write returns, so the log shows messages that reached the
                    // stream. The text is formatted as XML but not passed through
                    // MaskSensitiveData.
                    Utils.LogMsg("T->" + Environment.NewLine + Utils.FormatXml(message), reader.logfile, null, 0, null, true, true, 25, General.version);
                    sent = true;
                }
                catch (IOException ioEx) when (ioEx.InnerException is SocketException sockEx && (sockEx.SocketErrorCode == SocketError.ConnectionAborted || sockEx.SocketErrorCode == SocketError.ConnectionReset || sockEx.SocketErrorCode == SocketError.ConnectionRefused))
                {
                    // Aborted, reset or refused sockets mean the peer is gone. The message is
                    // dropped, and the failure line below is logged.
                    Utils.LogMsg("SendMessage - Connection reset/aborted by remote client: " + sockEx.Message + ". Stopping message attempts.", reader.logfile, null, 0, null, true, true, 25, General.version);
                    sent = false;
                    break;
                }
                catch (OperationCanceledException)
                {
                    Utils.LogMsg("SendMessage - Operation canceled.", reader.logfile, null, 0, null, true, true, 25, General.version);
                    break;
                }
                catch (Exception ex)
                {
                    Utils.LogMsg("SendMessage - Unexpected error", reader.logfile, ex, 0, null, true, true, 25, General.version);
                    break;
                }
            }

            if (!sent)
            {
                // Logged for every message left unsent, whichever catch ended the loop.
                Utils.LogMsg("SendMessage - Failed to send message after maximum retries. Client may be disconnected.", reader.logfile, null, 0, null, true, true, 25, General.version);
            }
        }

        /// <summary>
        /// Frames a message as an 8-digit uppercase hex length followed by the hex text of the
        /// message, then converts the whole hex string to bytes. GetSingleMessages reads the same
        /// layout, taking two hex digits per byte. A 300-character message thus gets the prefix
        /// 0000012C, which becomes the four bytes 00 00 01 2C ahead of the payload.
        /// </summary>
        private byte[] buildMessage(string message)
        {
            try
            {
                string frameHex = string.Empty;
                // The length is the string's character count. X8 pads it with zeros to eight
                // digits, so 26 becomes 0000001A.
                string messageLength = message.Length.ToString("X8");
                string hexMessage = Utils.CharStringToHexString(message);
                frameHex = messageLength + hexMessage;

                // The prefix and payload are joined as hex first, so one conversion yields the
                // whole frame.
                return Utils.ConvertHexStringToByteArray(frameHex);
            }
            catch (Exception ex)
            {
                Utils.LogMsg("buildMessage", logfile, ex, 0, null, true, true, 25, General.version);
                // Any conversion error is logged in the server log rather than the client's, and
                // the caller receives an empty frame.
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Reads from the TLS stream in 4096-byte chunks until a read times out after 400 ms of
        /// silence. It then joins the chunks and splits them into messages with GetSingleMessages.
        /// A timeout ends the collection rather than failing it. A zero-byte read, meaning the peer
        /// closed, is thrown as an IOException with a ConnectionReset inner exception. IOExceptions
        /// pass through to the caller because the catch filter excludes them; other exceptions are
        /// logged and give an empty queue.
        /// </summary>
        private Queue<string> ReceiveMessage(SslStream sslStream, ReaderDevice reader)
        {
            try
            {
                int totalReadLength = 0;
                int bytesRead;
                // Chunks are copied into the MemoryStream after each read, so this buffer is
                // reused for every read of the call.
                byte[] buffer = new byte[4096];
                byte[] messageBuffer = null!;
                int cnt = 0;

                // Set on every call. SslStream passes ReadTimeout to its inner NetworkStream, so
                // this also changes the socket's receive timeout from 16 s to 400 ms.
                sslStream.ReadTimeout = 400;

                using (var ms = new MemoryStream(4096))
                {
                    do
                    {
                        try
                        {
                            bytesRead = sslStream.Read(buffer, 0, buffer.Length);
                            // a read of nothing is the peer closing the connection, unlike the read timeout below
                            if (bytesRead == 0)
                                throw new IOException("Connection closed by peer", new SocketException((int)SocketError.ConnectionReset));
                        }
                        catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
                        {
                            // A timeout comes back as an IOException whose inner SocketException
                            // has TimedOut. Turning it into bytesRead 0 ends the do-while with
                            // whatever was read so far.
                            bytesRead = 0;
                        }

                        if (bytesRead > 0)
                        {
                            totalReadLength += bytesRead;
                            ms.Write(buffer, 0, bytesRead);
                            cnt++;
                        }
                    } while (bytesRead != 0);

                    // messageBuffer keeps its unset value when nothing arrived, and the short
                    // sleep applies only in that case.
                    if (ms.Length > 0)
                    {
                        messageBuffer = ms.ToArray();
                    }
                    else
                    {
                        Thread.Sleep(3);
                    }
                }

                // Frames are split only after the silence, so several frames that arrived together
                // come out as separate messages in arrival order.
                return GetSingleMessages(messageBuffer);
            }
            catch (Exception ex) when (ex is not IOException)
            {
                // The filter lets IOExceptions through, so a peer close or reset still ends the
                // caller's loop. Any other error here gives an empty inbox for this pass.
                Utils.LogMsg("ReceiveMessageAsync", reader.logfile, ex, 0, null, true, true, 25, General.version);
                return new Queue<string>();
            }
        }

        /// <summary>
        /// Splits a byte buffer into frames laid out as buildMessage writes them. The buffer is
        /// turned into hex text. Each frame's first 8 digits give its byte length n, the next 2n
        /// digits are its payload, and the loop repeats on what is left. For example, 00000002 plus
        /// four payload digits plus 00000001 plus two digits gives two messages, of 2 and 1 bytes.
        /// </summary>
        private Queue<string> GetSingleMessages(byte[] message)
        {
            Queue<string> messages = new();
            try
            {
                // Working in hex text means every index below counts two characters per byte.
                string HexEncoding = Utils.ByteArrayToHexString(message);
                while (HexEncoding.Length > 0)
                {
                    // Parsed as base 16, so 0000012C gives a payload of 300 bytes, which is 600
                    // hex digits.
                    int pLen = Convert.ToInt32(HexEncoding.Substring(0, 8), 16);
                    int c = 8;
                    // A length that runs past the end of the buffer makes Substring throw. The
                    // catch logs it, and the frames split before it are still returned.
                    string hexPayload = HexEncoding.Substring(c, pLen * 2);

                    c = c + pLen * 2;
                    // The rest of the buffer becomes the new input, so the loop ends exactly when
                    // the last frame is used up.
                    HexEncoding = HexEncoding.Substring(c);

                    string response = Utils.HexStringToCharString(hexPayload);
                    // The console line is masked; the log line that ProcessReceivedMessages writes
                    // for the same message is masked too.
                    Console.WriteLine("MB-> " + MaskSensitiveData(response));
                    messages.Enqueue(response);
                }
            }
            catch (Exception ex)
            {
                // Logged to the server log. The queue keeps whatever frames were parsed before the
                // error.
                Utils.LogMsg("GetSingleMessages", logfile, ex, 0, null, true, true, 25, General.version);
            }
            return messages;
        }

        /// <summary>
        /// Replaces the quoted value of any TrackData or PINBlock attribute with three asterisks,
        /// keeping the original quote character. The pattern allows spaces around the equals sign
        /// and drops them, so TrackData = 'abc' becomes TrackData='***'.
        /// </summary>
        private static string MaskSensitiveData(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return xml;

            // The backreference \2 makes the closing quote match the opening one, so single-quoted
            // and double-quoted values are both handled.
            return Regex.Replace(xml, @"(TrackData|PINBlock)\s*=\s*([""'])[^""']*\2", "$1=$2***$2");
        }

        /// <summary>
        /// Parses each received message as XML after its first three characters and walks the
        /// children of the TerminalMessage root. TerminalEvent children update the logical Reader
        /// named by TerminalId, feed card, PIN, key, barcode and EMV data to Program.GRM queues and
        /// may queue replies. TerminalResponse children record answers to earlier queries, often
        /// clearing reader.waitOnResponse so that CheckStartup can go on. The returned queue holds
        /// reply commands in the order they were built.
        /// </summary>
        private Queue<string> ProcessReceivedMessages(Queue<string> inbox, ReaderDevice reader)
        {
            Queue<string> outbox = new();
            // First SequenceNumber found in a TerminalResponse during this call. Once it is
            // nonzero the generic lookup below stops looking, although several EMV responses still
            // overwrite it. It starts at 0 again in the recursive call made by the catch.
            int rxsq = 0;
            try
            {
                while (inbox.Count > 0)
                {
                    var TopOfQ = inbox.Dequeue();
                    // The first three characters are dropped before formatting and parsing, and
                    // the text is masked after formatting. A message shorter than three characters
                    // throws here and is handled by the catch at the end.
                    Utils.LogMsg("R->" + Environment.NewLine + MaskSensitiveData(Utils.FormatXml(TopOfQ.Substring(3))), reader.logfile, null, 0, null, true, true, 25, General.version);

                    XmlDocument msg = new();
                    msg.LoadXml(TopOfQ.Substring(3));
                    // The indexer returns null when the root is not TerminalMessage, so the access
                    // throws. The catch then logs it and goes on with the rest of the inbox.
                    var nodes = msg["TerminalMessage"]!.ChildNodes;

                    if (nodes != null)
                    {
                        foreach (XmlNode node in nodes)
                        {
                            // termId stays 0 when TerminalId is missing. Every event branch checks
                            // for 0 before looking up a reader, so such events change nothing.
                            int termId = 0;

                            switch (node.Name)
                            {
                                #region Messages from Reader

                                case "TerminalEvent":
                                    {
                                        if (node.Attributes!["TerminalId"] != null)
                                        {
                                            // Convert.ToInt16 throws for text that is not a number
                                            // in the Int16 range. The rest of that message is then
                                            // dropped by the catch, while later messages are still
                                            // handled.
                                            termId = Convert.ToInt16(node.Attributes["TerminalId"]!.Value);
                                        }

                                        foreach (XmlNode node2 in node.ChildNodes!)
                                        {
                                            switch (node2.Name)
                                            {
                                                case "Heartbeat":
                                                    {
                                                        //Heartbeat received, send back heartbeat
                                                        outbox.Enqueue(ConexxusCommands.BuildHeartBeat());
                                                        // Clearing waitingOnHeartbeat records that the
                                                        // device answered. This branch is the only place in
                                                        // this class that sets the field.
                                                        reader.waitingOnHeartbeat = false;
                                                        break;
                                                    }
                                                case "OperationalStatusChanged":
                                                    {
                                                        if (node2.Attributes!["OperationalState"] is not null)
                                                        {
                                                            /* Set ready state
                                                                    if it is not set, auto EMV won't start unless EMV params are set
                                                                    EMV start negates the need for EMV params, we set them manually in these cases
                                                             */
                                                            if (termId != 0)
                                                            {
                                                                // The reader is looked up by its TerminalId. An
                                                                // unknown id skips the branch, so the state is
                                                                // neither stored nor answered.
                                                                Reader? rOpStat = reader.GetReader(termId);

                                                                if (rOpStat != null)
                                                                {
                                                                    rOpStat.OperationalState = node2.Attributes["OperationalState"]!.Value;
                                                                    // Increase is called on reader.s before each command
                                                                    // is built, and the CurValue that follows is passed
                                                                    // to the builder. Every command this class builds
                                                                    // uses the same pair of calls.
                                                                    reader.s.Increase();
                                                                    if (rOpStat.readerModel == ReaderModel.BENNETT)
                                                                    {
                                                                        // ReaderModel.BENNETT readers get true as the
                                                                        // builder's flag and others false; both use the
                                                                        // MEDIUM timeout setting. The chip reader branch and
                                                                        // the chipcardcommand handler use the same split.
                                                                        outbox.Enqueue(ConexxusCommands.BuildOpenChipCardReaderCommand(rOpStat.readerId, reader.s.CurValue, true, (int)TerminalTimeoutSetting.MEDIUM));
                                                                    }
                                                                    else
                                                                    {
                                                                        outbox.Enqueue(ConexxusCommands.BuildOpenChipCardReaderCommand(rOpStat.readerId, reader.s.CurValue, false, (int)TerminalTimeoutSetting.MEDIUM));
                                                                    }

                                                                    // EmvApplicationNotLoaded marks this reader as
                                                                    // needing EMV applications and sets the device's
                                                                    // EMV_Pending flag. That flag makes the handler loop
                                                                    // run PrepareAPPs and PreparePrompts on its next
                                                                    // pass.
                                                                    if (rOpStat.OperationalState == "EmvApplicationNotLoaded")
                                                                    {
                                                                        rOpStat.EMVApplicationsRequired = true;
                                                                        reader.EMV_Pending = true;
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        break;
                                                    }
                                                case "TerminalStatusChanged":
                                                    {
                                                        if (node2.Attributes != null && node2.Attributes["TerminalState"] != null)
                                                        {
                                                            if (termId != 0)
                                                            {
                                                                // Only the state text is stored; no reply is queued
                                                                // for terminal status changes.
                                                                Reader? rTermState = reader.GetReader(termId);

                                                                if (rTermState != null)
                                                                {
                                                                    rTermState.TerminalState = node2.Attributes["TerminalState"]!.Value;
                                                                }
                                                            }
                                                        }

                                                        break;
                                                    }
                                                case "MagStripeReaderEvent":
                                                    {
                                                        if (termId != 0)
                                                        {
                                                            // Mag stripe events need a known reader;
                                                            // CardPositionChanged, MagStripeData and OpenChanged
                                                            // are handled independently, so one event may carry
                                                            // several of them.
                                                            Reader? rMagStripe = reader.GetReader(termId);

                                                            if (rMagStripe != null)
                                                            {
                                                                foreach (XmlNode node3 in node2.ChildNodes!)
                                                                {
                                                                    if (node3.Name == "CardPositionChanged")
                                                                    {
                                                                        if (node3.Attributes!["CardPosition"] != null)
                                                                        {
                                                                            rMagStripe.CardPosition = node3.Attributes["CardPosition"]!.Value;
                                                                        }
                                                                    }

                                                                    if (node3.Name == "MagStripeData")
                                                                    {
                                                                        // All three tracks are blanked first, so a swipe
                                                                        // carrying fewer tracks does not keep data from an
                                                                        // earlier swipe.
                                                                        rMagStripe.TrackData[0] = string.Empty;
                                                                        rMagStripe.TrackData[1] = string.Empty;
                                                                        rMagStripe.TrackData[2] = string.Empty;
                                                                        foreach (XmlNode node4 in node3.ChildNodes!)
                                                                        {
                                                                            // Both Tracks and Track element names are accepted.
                                                                            if (node4.Name == "Tracks" || node4.Name == "Track")
                                                                            {
                                                                                int tNum = 0;
                                                                                if (node4.Attributes!["TrackNumber"] != null)
                                                                                {
                                                                                    tNum = Convert.ToInt16(node4.Attributes["TrackNumber"]!.Value);
                                                                                }

                                                                                // TrackNumber 1 to 3 goes to index 0 to 2. Other
                                                                                // numbers, or a missing attribute that leaves 0, are
                                                                                // skipped.
                                                                                if (tNum > 0 && tNum < 4)
                                                                                {
                                                                                    if (node4.Attributes!["TrackData"] != null)
                                                                                    {
                                                                                        rMagStripe.TrackData[tNum - 1] = node4.Attributes["TrackData"]!.Value;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }

                                                                        CardTrackQueueEntry t = new();
                                                                        t.DeviceNumber = rMagStripe.readerId;
                                                                        bool hasData = false;

                                                                        // Each non-empty track gets a trailing NUL character
                                                                        // before it goes into the queue entry. Track text
                                                                        // ABC is thus stored as ABC followed by char 0.
                                                                        if (!string.IsNullOrEmpty(rMagStripe.TrackData[0]))
                                                                        {
                                                                            var trackData = rMagStripe.TrackData[0];
                                                                            trackData += '\0';
                                                                            t.Track1 = trackData;

                                                                            hasData = true;
                                                                        }
                                                                        if (!string.IsNullOrEmpty(rMagStripe.TrackData[1]))
                                                                        {
                                                                            var trackData = rMagStripe.TrackData[1];
                                                                            trackData += '\0';
                                                                            t.Track2 = trackData;
                                                                            hasData = true;
                                                                        }
                                                                        if (!string.IsNullOrEmpty(rMagStripe.TrackData[2]))
                                                                        {
                                                                            var trackData = rMagStripe.TrackData[2];
                                                                            trackData += '\0';
                                                                            t.Track3 = trackData;
                                                                            hasData = true;
                                                                        }

                                                                        // The entry is queued only when at least one track
                                                                        // had data, so a MagStripeData with no usable tracks
                                                                        // produces nothing.
                                                                        if (hasData)
                                                                        {
                                                                            Program.GRM.CardEnqueueCommand(t);
                                                                        }
                                                                    }

                                                                    if (node3.Name == "OpenChanged")
                                                                    {
                                                                        if (node3.Attributes!["Open"] != null)
                                                                        {
                                                                            // Compared exactly with lowercase true. The chip
                                                                            // reader branch below uppercases the value first.
                                                                            rMagStripe.MagStripeOpen = node3.Attributes["Open"]!.Value == "true";
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        break;
                                                    }
                                                case "ChipCardReaderEvent":
                                                    {
                                                        //ChipCardReaderEvent' and sub-type 'GetStatusChanged' and state 'Ready' and message 'ExternalProcessingStarted' 

                                                        if (termId != 0)
                                                        {
                                                            Reader? rChipCard = reader.GetReader(termId);
                                                            if (rChipCard != null)
                                                            {
                                                                foreach (XmlNode node3 in node2.ChildNodes!)
                                                                {
                                                                    if (node3.Name == "OpenChanged")
                                                                    {
                                                                        if (node3.Attributes!["Open"] != null)
                                                                        {
                                                                            // Open TRUE marks the chip reader open and clears a
                                                                            // pending card removal, which lets deferred
                                                                            // displaydata commands in PollCommandQue go out.
                                                                            // Open FALSE marks it closed and queues a reopen
                                                                            // straight away.
                                                                            if (node3.Attributes!["Open"]!.Value.ToUpper() == "TRUE")
                                                                            {
                                                                                rChipCard.EMVOpen = true;
                                                                                if (rChipCard.PendingRemoveCard)
                                                                                {
                                                                                    rChipCard.PendingRemoveCard = false;
                                                                                }
                                                                            }

                                                                            if (node3.Attributes!["Open"]!.Value.ToUpper() == "FALSE")
                                                                            {
                                                                                rChipCard.EMVOpen = false;
                                                                                // remediation - reopen any time the device has "closed" the chip reader

                                                                                reader.s.Increase();
                                                                                if (rChipCard.readerModel == ReaderModel.BENNETT)
                                                                                {
                                                                                    // Same flag choice as the operational-state branch:
                                                                                    // true for ReaderModel.BENNETT, false for other
                                                                                    // models.
                                                                                    outbox.Enqueue(ConexxusCommands.BuildOpenChipCardReaderCommand(rChipCard.readerId, reader.s.CurValue, true, (int)TerminalTimeoutSetting.MEDIUM));
                                                                                }
                                                                                else
                                                                                {
                                                                                    outbox.Enqueue(ConexxusCommands.BuildOpenChipCardReaderCommand(rChipCard.readerId, reader.s.CurValue, false, (int)TerminalTimeoutSetting.MEDIUM));
                                                                                }

                                                                            }
                                                                        }
                                                                    }
                                                                    else if (node3.Name == "StatusChanged")
                                                                    {
                                                                        if (node3.Attributes!["Status"] != null)
                                                                        {
                                                                            // Stored text only; nothing in this branch reacts to
                                                                            // the value.
                                                                            rChipCard.Chip_Status = node3.Attributes["Status"]!.Value;
                                                                        }
                                                                    }
                                                                    else if (node3.Name == "CardPositionChanged")
                                                                    {
                                                                        if (node3.Attributes!["CardPosition"] != null)
                                                                        {
                                                                            // EMVPosition is what PollCommandQue compares with
                                                                            // NoCard before showing a deferred prompt or opening
                                                                            // the chip reader.
                                                                            rChipCard.EMVPosition = node3.Attributes["CardPosition"]!.Value;
                                                                        }
                                                                    }
                                                                    else if (node3.Name == "ChipCardData")
                                                                    {
                                                                        if (node3.Attributes!["AtrData"] != null)
                                                                        {
                                                                            rChipCard.EMVOpen = true;
                                                                            // AtrData means a card was read: EMVOpen is set, and
                                                                            // the ATR is kept for the EMV queue entries that
                                                                            // follow.
                                                                            rChipCard.EMV_AtrData = node3.Attributes["AtrData"]!.Value;

                                                                            // The preset amount text is left-padded with zeros
                                                                            // to 12 characters, so a preset whose text is 1500
                                                                            // is sent as 000000001500.
                                                                            var PST_str = reader.presetAmount.ToString().PadLeft(12, '0');

                                                                            //since we are now processing this transaction, reset ask for pin bool
                                                                            rChipCard.AskedForPIN = false;

                                                                            // The initiate-transaction command follows the ATR
                                                                            // in the same pass, ahead of any queued commands.
                                                                            reader.s.Increase();
                                                                            outbox.Enqueue(ConexxusCommands.BuildInitiateTransactionCommand(rChipCard.readerId, reader.s.CurValue, PST_str));
                                                                            try
                                                                            {
                                                                                // Both logging calls sit in one try, so a failure
                                                                                // there cannot undo the transaction command already
                                                                                // queued.
                                                                                CommonLogging.ReaderBeginOrContinue(rChipCard.readerId, "ATR received");
                                                                                CommonLogging.ReaderAtr(rChipCard.readerId, rChipCard.EMV_AtrData);
                                                                            }
                                                                            catch
                                                                            {
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    }
                                                case "EMVModuleEvent":
                                                    {
                                                        if (termId != 0)
                                                        {
                                                            Reader? rEmv = reader.GetReader(termId);

                                                            if (rEmv != null)
                                                            {
                                                                foreach (XmlNode node3 in node2.ChildNodes!)
                                                                {
                                                                    if (node3.Name == "ApplicationSelected")
                                                                    {
                                                                        // All EmvDataElement texts are joined in document
                                                                        // order with no separator and queued together with
                                                                        // the ATR stored when the card was read.
                                                                        string AppTags = "";
                                                                        string tacs = "";
                                                                        foreach (XmlNode node4 in node3.ChildNodes!)
                                                                        {
                                                                            if (node4.Name == "EmvDataElement")
                                                                            {
                                                                                AppTags += node4.InnerText;
                                                                            }
                                                                        }

                                                                        EMVDataQueueEntry emvEntry = new();
                                                                        emvEntry.TerminalID = rEmv.readerId;
                                                                        emvEntry.EMVTags = AppTags;
                                                                        emvEntry.AtrData = rEmv.EMV_AtrData;
                                                                        // Queued for Program.GRM before the amount command
                                                                        // below is built.
                                                                        Program.GRM.EMVAppSelectionEnqueue(emvEntry);
                                                                        reader.s.Increase();

                                                                        //bennett software has a function to set amounts, its probably cleaner to use that
                                                                        if (rEmv.readerModel == ReaderModel.BENNETT)
                                                                        {
                                                                            var pst_str = reader.presetAmount.ToString().PadLeft(12, '0');
                                                                            outbox.Enqueue(ConexxusCommands.BuildSetAmountsCommand(rEmv.readerId, reader.s.CurValue, pst_str));
                                                                        }

                                                                        try
                                                                        {
                                                                            // The AID is used only for logging, and a null or
                                                                            // empty result skips the log call.
                                                                            string? aid = CommonLogging.ExtractAidFromEmvTags(AppTags);
                                                                            if (!string.IsNullOrEmpty(aid))
                                                                            {
                                                                                CommonLogging.ReaderAidSelected(rEmv.readerId, aid);
                                                                            }
                                                                        }
                                                                        catch
                                                                        {
                                                                        }
                                                                    }
                                                                    else if (node3.Name == "OnlineApprovalRequest")
                                                                    {
                                                                        // Joins the EmvDataElement texts the same way as
                                                                        // ApplicationSelected but queues them as an online
                                                                        // approval request. No reply is queued here.
                                                                        string AppTags = "";
                                                                        foreach (XmlNode node4 in node3.ChildNodes!)
                                                                        {
                                                                            if (node4.Name == "EmvDataElement")
                                                                            {
                                                                                AppTags += node4.InnerText;
                                                                            }
                                                                        }

                                                                        EMVDataQueueEntry emvEntry = new();
                                                                        emvEntry.TerminalID = rEmv.readerId;
                                                                        emvEntry.EMVTags = AppTags;
                                                                        emvEntry.AtrData = rEmv.EMV_AtrData;
                                                                        // Goes out as soon as the request is parsed; the
                                                                        // answer arrives later as an emv_continuetransaction
                                                                        // or emv_completetransaction command in
                                                                        // PollCommandQue.
                                                                        Program.GRM.EMVOnlineApprovalRequestEnqueue(emvEntry);
                                                                        try
                                                                        {
                                                                            CommonLogging.ReaderOnlineApproval(rEmv.readerId, rEmv.AskedForPIN);
                                                                        }
                                                                        catch { }
                                                                    }
                                                                    else if (node3.Name == "TransactionResult")
                                                                    {
                                                                        // tlv collects the tag strings sent with the result.
                                                                        // approval starts as Denied and reasonCode as
                                                                        // Unknown. A missing TransactionCompletionStatus
                                                                        // therefore leaves a denied result with reason
                                                                        // Unknown and no prompt, because the whole status
                                                                        // block is skipped.
                                                                        string tlv = "";
                                                                        EMVTransactionApprovalEnum approval = EMVTransactionApprovalEnum.Denied;
                                                                        string reasonCode = "Unknown";
                                                                        EMVTransactionFailReasonEnum failReason = EMVTransactionFailReasonEnum.Unknown;

                                                                        if (node3.Attributes!["TransactionCompletionStatus"] != null)
                                                                        {
                                                                            // The status text is uppercased first. A text other
                                                                            // than the three listed leaves approval at Denied.
                                                                            switch (node3.Attributes["TransactionCompletionStatus"]!.Value.ToUpper())
                                                                            {
                                                                                case "APPROVED":
                                                                                    {
                                                                                        approval = EMVTransactionApprovalEnum.Approved;
                                                                                        break;
                                                                                    }
                                                                                case "DENIED":
                                                                                    {
                                                                                        approval = EMVTransactionApprovalEnum.Denied;
                                                                                        break;
                                                                                    }
                                                                                case "ABORTED":
                                                                                    {
                                                                                        approval = EMVTransactionApprovalEnum.Aborted;
                                                                                        break;
                                                                                    }
                                                                            }

                                                                            // Without FailureReasonCode the text stays Unknown,
                                                                            // which the switch below sends to the UNKNOWN
                                                                            // branch.
                                                                            if (node3.Attributes["FailureReasonCode"] != null)
                                                                            {
                                                                                reasonCode = node3.Attributes["FailureReasonCode"]!.Value;
                                                                            }

                                                                            // The prompt cases find prompts by their exact text
                                                                            // in rEmv.PromptList and show one only when it is
                                                                            // found. Increase is called before the lookup, so it
                                                                            // also runs when no prompt is sent.
                                                                            DisplayPrompts p = new();
                                                                            switch (reasonCode.ToUpper())
                                                                            {
                                                                                case "CARDBLOCKED":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.CardBlocked;
                                                                                        reader.s.Increase();
                                                                                        // CARDBLOCKED and APPLICATIONBLOCKED both show the
                                                                                        // prompt whose text is Card Blocked.
                                                                                        p = rEmv.PromptList.Find(m => m.PromptText == "Card Blocked")!;
                                                                                        if (p != null)
                                                                                        {
                                                                                            outbox.Enqueue(ConexxusCommands.BuildDisplayPromptCommand(rEmv.readerId, reader.s.CurValue, p.PromptId, false));
                                                                                        }
                                                                                        break;
                                                                                    }
                                                                                case "CARDERROR":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.CardError;
                                                                                        break;
                                                                                    }
                                                                                case "APPLICATIONBLOCKED":
                                                                                    {
                                                                                        reader.s.Increase();
                                                                                        p = rEmv.PromptList.Find(m => m.PromptText == "Card Blocked")!;
                                                                                        if (p != null)
                                                                                        {
                                                                                            outbox.Enqueue(ConexxusCommands.BuildDisplayPromptCommand(rEmv.readerId, reader.s.CurValue, p.PromptId, false));
                                                                                        }

                                                                                        failReason = EMVTransactionFailReasonEnum.ApplicationBlocked;
                                                                                        break;
                                                                                    }
                                                                                case "APPLICATIONDISABLED":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.ApplicationDisabled;
                                                                                        break;
                                                                                    }
                                                                                case "PROCESSINGERROR":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.ProcessingError;
                                                                                        break;
                                                                                    }
                                                                                case "DECLINED":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.Declined;
                                                                                        break;
                                                                                    }
                                                                                case "NOTACCEPTED":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.NotAccepted;
                                                                                        reader.s.Increase();
                                                                                        // NOTACCEPTED shows the prompt whose text is Denied,
                                                                                        // when the reader's list has one.
                                                                                        p = rEmv.PromptList.Find(m => m.PromptText == "Denied")!;
                                                                                        if (p != null)
                                                                                        {
                                                                                            outbox.Enqueue(ConexxusCommands.BuildDisplayPromptCommand(rEmv.readerId, reader.s.CurValue, p.PromptId, false));
                                                                                        }
                                                                                        break;
                                                                                    }

                                                                                case "CUSTOMERCANCELLED":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.CustomerCancelled;
                                                                                        break;
                                                                                    }
                                                                                case "CUSTOMERENTRYTIMEOUT":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.CustomerEntryTimeout;
                                                                                        break;
                                                                                    }
                                                                                case "PINTRIESEXCEEDED":
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.PINTriesExceeded;
                                                                                        break;
                                                                                    }
                                                                                // Any reason text not listed above lands here
                                                                                // together with UNKNOWN and shows Please Try Again
                                                                                // when that prompt exists.
                                                                                case "UNKNOWN":
                                                                                default:
                                                                                    {
                                                                                        failReason = EMVTransactionFailReasonEnum.Unknown;
                                                                                        reader.s.Increase();
                                                                                        p = rEmv.PromptList.Find(m => m.PromptText == "Please Try Again")!;
                                                                                        if (p != null)
                                                                                        {
                                                                                            outbox.Enqueue(ConexxusCommands.BuildDisplayPromptCommand(rEmv.readerId, reader.s.CurValue, p.PromptId, false));
                                                                                        }
                                                                                        break;
                                                                                    }
                                                                            }
                                                                        }

                                                                        //if we found a cryptogram tag 9F26, 9F27, or 9F10 we want to use it and not the one given by the reader, however the reader returns the same tags
                                                                        //so we parse the received data, and remove the cryptogram tags, and append our own on the end to leave the order in which the reader provided.
                                                                        //as we append them, they will always be at the end, this resolves the issue regardless of data structure provided to us.
                                                                        bool usedQC26 = false;
                                                                        // Each flag records that its tag came from an
                                                                        // attribute, so the same tag among the child
                                                                        // elements is skipped below. The attribute values
                                                                        // are added to tlv before any child element, so they
                                                                        // lead the string.
                                                                        bool usedQC27 = false;
                                                                        bool usedQC10 = false;

                                                                        // The value is taken only when it starts with the
                                                                        // 9F26 tag, compared without regard to case. A value
                                                                        // without that prefix is ignored, and the reader's
                                                                        // own 9F26 element is kept.
                                                                        if (node3.Attributes["QuickChipApplicationCryptogram"] != null)
                                                                        {
                                                                            string qc26 = node3.Attributes["QuickChipApplicationCryptogram"]!.Value;
                                                                            if (qc26.ToUpper().StartsWith("9F26"))
                                                                            {
                                                                                tlv += qc26;
                                                                                usedQC26 = true;
                                                                            }
                                                                        }

                                                                        // Same rule for the 9F27 tag: a value that starts
                                                                        // with the tag replaces the reader's 9F27 element.
                                                                        if (node3.Attributes["QuickChipCryptogramInformation"] != null)
                                                                        {
                                                                            string qc27 = node3.Attributes["QuickChipCryptogramInformation"]!.Value;
                                                                            if (qc27.ToUpper().StartsWith("9F27"))
                                                                            {
                                                                                tlv += qc27;
                                                                                usedQC27 = true;
                                                                            }
                                                                        }

                                                                        // Same rule for the 9F10 tag.
                                                                        if (node3.Attributes["QuickChipIssuerApplicationData"] != null)
                                                                        {
                                                                            string qc10 = node3.Attributes["QuickChipIssuerApplicationData"]!.Value;
                                                                            if (qc10.ToUpper().StartsWith("9F10"))
                                                                            {
                                                                                tlv += qc10;
                                                                                usedQC10 = true;
                                                                            }
                                                                        }

                                                                        foreach (XmlNode node4 in node3.ChildNodes!) //Only some reader software returns the EMV tags as child nodes
                                                                        {
                                                                            if (node4.Name == "EmvDataElement")
                                                                            {
                                                                                // An element is dropped only when its tag was
                                                                                // already taken from an attribute; everything else
                                                                                // is appended in the order received.
                                                                                bool canAppend = true;
                                                                                if (usedQC26 && node4.InnerText.ToUpper().StartsWith("9F26"))
                                                                                {
                                                                                    canAppend = false;
                                                                                }
                                                                                else if (usedQC27 && node4.InnerText.ToUpper().StartsWith("9F27"))
                                                                                {
                                                                                    canAppend = false;
                                                                                }
                                                                                else if (usedQC10 && node4.InnerText.ToUpper().StartsWith("9F10"))
                                                                                {
                                                                                    canAppend = false;
                                                                                }

                                                                                // A 9F06 element also produces an 84 tag: its first
                                                                                // four characters are replaced by 84, and the result
                                                                                // goes in before the 9F06 element itself. For
                                                                                // example, 9F0605AABBCCDDEE adds 8405AABBCCDDEE and
                                                                                // then 9F0605AABBCCDDEE.
                                                                                if (node4.InnerText.ToUpper().StartsWith("9F06"))
                                                                                {
                                                                                    string aid = "84";
                                                                                    aid += node4.InnerText.Substring(4, node4.InnerText.Length - 4);
                                                                                    tlv += aid;
                                                                                }

                                                                                if (canAppend)
                                                                                {
                                                                                    tlv += node4.InnerText;
                                                                                }
                                                                            }
                                                                        }

                                                                        // The result entry carries the tag string, approval,
                                                                        // failure reason, ATR and AskedForPIN. A
                                                                        // close-chip-reader command follows it.
                                                                        EMVDataQueueEntry emvEntry = new();
                                                                        emvEntry.TerminalID = rEmv.readerId;
                                                                        emvEntry.EMVTags = tlv;
                                                                        emvEntry.AtrData = rEmv.EMV_AtrData;
                                                                        emvEntry.Approval = approval;
                                                                        emvEntry.FailReason = failReason;
                                                                        emvEntry.AskedForPIN = rEmv.AskedForPIN;
                                                                        Program.GRM.EMVTransactionResultEnqueue(emvEntry);
                                                                        reader.s.Increase();
                                                                        // The chip reader is closed after every transaction
                                                                        // result, whatever the approval, and a Complete
                                                                        // state can queue its own prompt and beep.
                                                                        outbox.Enqueue(ConexxusCommands.BuildCloseChipReaderCommand(rEmv.readerId, reader.s.CurValue));

                                                                        try
                                                                        {
                                                                            string approveStr = approval.ToString();
                                                                            CommonLogging.ReaderResult(rEmv.readerId, approveStr, reasonCode);
                                                                        }
                                                                        catch { }
                                                                    }
                                                                    else if (node3.Name == "EMVModuleStatusChanged")
                                                                    {
                                                                        if (node3.Attributes!["EMVModuleState"] != null)
                                                                        {
                                                                            // States are compared with both sides uppercased, so
                                                                            // the case of the device's text does not matter.
                                                                            rEmv.EMV_State = node3.Attributes["EMVModuleState"]!.Value;
                                                                            if (rEmv.EMV_State.ToUpper() == "ApplicationSelection".ToUpper())
                                                                            {
                                                                                # region bennett specific code
                                                                                // bennett requires operational state is "ApplicationSelection" in order to select an AID related to when its difficult to hit "ApplicationSelected" state and timeout
                                                                                // thus, we resend this command multiple times - doesnt seem to cause issues on tested hardware
                                                                                if (rEmv.readerModel == ReaderModel.BENNETT)
                                                                                {
                                                                                    // ReaderModel.BENNETT readers get the amount command
                                                                                    // again on each ApplicationSelection state, in
                                                                                    // addition to the one sent at ApplicationSelected.
                                                                                    var pst_str = reader.presetAmount.ToString().PadLeft(12, '0');
                                                                                    reader.s.Increase();
                                                                                    outbox.Enqueue(ConexxusCommands.BuildSetAmountsCommand(rEmv.readerId, reader.s.CurValue, pst_str));
                                                                                }
                                                                            }
                                                                            #endregion

                                                                            if (rEmv.EMV_State.ToUpper() == "PendingOnlineApproval".ToUpper())
                                                                            {

                                                                            }

                                                                            if (rEmv.EMV_State.ToUpper() == "EnterPin".ToUpper())
                                                                            {
                                                                                // AskedForPIN stays true until the next ATR resets
                                                                                // it. Until then it goes with the online approval
                                                                                // log and the transaction result.
                                                                                rEmv.AskedForPIN = true;
                                                                            }

                                                                            if (rEmv.EMV_State.ToUpper() == "Complete".ToUpper())
                                                                            {
                                                                                // Complete queues the Please Remove Card prompt when
                                                                                // it exists, then a beep. The beep and the
                                                                                // completion log happen even without the prompt.
                                                                                DisplayPrompts p = new();
                                                                                p = rEmv.PromptList.Find(m => m.PromptText == "Please Remove Card")!;
                                                                                if (p != null)
                                                                                {
                                                                                    reader.s.Increase();
                                                                                    outbox.Enqueue(ConexxusCommands.BuildDisplayPromptCommand(rEmv.readerId, reader.s.CurValue, p.PromptId, false));
                                                                                }

                                                                                reader.s.Increase();
                                                                                outbox.Enqueue(ConexxusCommands.BuildBeepCommand(rEmv.readerId, reader.s.CurValue, 500, 500, 3));
                                                                                CommonLogging.ReaderComplete(rEmv.readerId);
                                                                            }
                                                                        }
                                                                    }
                                                                    else if (node3.Name == "CardDetails")
                                                                    {
                                                                        // CardDetails is skipped with no action.
                                                                        continue;
                                                                    }

                                                                    // Capture the AIDCandidates message for LilyPad and Porche
                                                                    // in order to filter responses strictly to AID's we support on the remote server for those devices as they seem
                                                                    // to have a bug in which they dont read the supported EmvApplications correctly.
                                                                    else if (node3.Name == "AIDCandidates")
                                                                    {
                                                                        // A set, so an AID listed twice is sent once in the
                                                                        // filtered list.
                                                                        HashSet<string> aidSet = new();
                                                                        foreach (XmlNode node4 in node3.ChildNodes!)
                                                                        {
                                                                            if (node4.Name == "AIDCandidate" && node4.Attributes!["AID"] != null)
                                                                            {
                                                                                string aid = node4.Attributes["AID"]!.Value;
                                                                                aidSet.Add(aid);
                                                                            }
                                                                        }

                                                                        //lets send back the filtered set of applications
                                                                        // even for non-pad items, it can help to filter the incoming on the reader side
                                                                        // as it may decrease the size of the applications on api request, preventing some chip reading failures
                                                                        reader.s.Increase();
                                                                        // The list goes to ConexxusCommands together with
                                                                        // the Reader itself, so the reader's own data can be
                                                                        // taken into account along with the candidates.
                                                                        outbox.Enqueue(ConexxusCommands.BuildRemoteAIDFilteredListCommand(rEmv.readerId, reader.s.CurValue, rEmv, aidSet));
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    }
                                                case "KeypadEvent":
                                                    {
                                                        if (termId != 0)
                                                        {
                                                            Reader? rKeyPad = reader.GetReader(termId);

                                                            if (rKeyPad != null)
                                                            {
                                                                foreach (XmlNode node3 in node2.ChildNodes!)
                                                                {
                                                                    // EntryComplete keys are sent as text with a final
                                                                    // marker: C when Cancelled is exactly true, E
                                                                    // otherwise. KeyData 1234 that is not cancelled
                                                                    // becomes the five bytes of 1234E.
                                                                    if (node3.Name == "EntryComplete" && node3.Attributes != null)
                                                                    {
                                                                        string keypayload = "";
                                                                        bool isCanceled = false;
                                                                        if (node3.Attributes["KeyData"] != null) { keypayload = node3.Attributes["KeyData"]!.Value; }
                                                                        if (node3.Attributes["Cancelled"] != null)
                                                                        {
                                                                            if (node3.Attributes["Cancelled"]!.Value == "true")
                                                                            {
                                                                                isCanceled = true;
                                                                            }
                                                                        }

                                                                        if (isCanceled)
                                                                        {
                                                                            keypayload += 'C';
                                                                        }
                                                                        else
                                                                        {
                                                                            keypayload += 'E';
                                                                        }
                                                                        CardKeyQueueEntry k = new();
                                                                        // DeviceNumber is the event's TerminalId here, while
                                                                        // the other key entries use the reader's readerId.
                                                                        k.DeviceNumber = termId;
                                                                        k.ByteCount = (uint)keypayload.Length;
                                                                        // Each character is cast straight to a byte, and
                                                                        // ByteCount matches the text length including the
                                                                        // marker.
                                                                        k.KeyBuffer = new byte[k.ByteCount];
                                                                        for (int c = 0; c < keypayload.Length; c++)
                                                                        {
                                                                            k.KeyBuffer[c] = (byte)keypayload[c];
                                                                        }

                                                                        Program.GRM.KeyEnqueue(k);
                                                                    }

                                                                    if (node3.Name == "PINEntryComplete")
                                                                    {
                                                                        bool isCanceled = false;
                                                                        string pinblock = "";
                                                                        string ksn = "";
                                                                        // Cancelled counts only with the exact lowercase
                                                                        // text true. PINBlock and KSN default to empty
                                                                        // strings when absent.
                                                                        if (node3.Attributes!["Cancelled"] != null)
                                                                        {
                                                                            if (node3.Attributes!["Cancelled"]!.Value == "true")
                                                                            {
                                                                                isCanceled = true;
                                                                            }
                                                                        }

                                                                        if (node3.Attributes["PINBlock"] != null) { pinblock = node3.Attributes["PINBlock"]!.Value.ToString(); }
                                                                        if (node3.Attributes["KSN"] != null) { ksn = node3.Attributes["KSN"]!.Value.ToString(); }

                                                                        // The entry is queued even for a cancelled entry,
                                                                        // carrying the Cancelled flag, so the consumer sees
                                                                        // every PIN entry outcome.
                                                                        PINBlockDataQueueEntry p = new();
                                                                        p.TerminalID = rKeyPad.readerId;
                                                                        p.Cancelled = isCanceled;
                                                                        p.PINBlock = pinblock;
                                                                        p.KSN = ksn;
                                                                        Program.GRM.PINEntryEnqueueCommand(p);

                                                                        try
                                                                        {
                                                                            CommonLogging.ReaderPinEntry(rKeyPad.readerId, isCanceled);
                                                                        }
                                                                        catch { }
                                                                    }
                                                                    if (node3.Name == "FunctionKeyPressed")
                                                                    {
                                                                        if (node3.Attributes!["FunctionKey"] != null)
                                                                        {
                                                                            // Only the first character of FunctionKey is used,
                                                                            // mapped by GetSoftKeyMapped, so 1 becomes a and 2
                                                                            // becomes b.
                                                                            char c = node3.Attributes["FunctionKey"]!.Value[0];

                                                                            CardKeyQueueEntry k = new CardKeyQueueEntry();
                                                                            k.KeyBuffer = new byte[1];
                                                                            k.DeviceNumber = rKeyPad.readerId;
                                                                            k.ByteCount = 1;
                                                                            k.KeyBuffer[0] = (byte)GetSoftKeyMapped(c);
                                                                            Program.GRM.KeyEnqueue(k);
                                                                            reader.s.Increase();
                                                                            // After one key press, the function keys are
                                                                            // disabled on the device, so a second press is not
                                                                            // reported until they are enabled again.
                                                                            outbox.Enqueue(ConexxusCommands.BuildDisableFunctionKeysCommand(rKeyPad.readerId, reader.s.CurValue, false, (int)TerminalTimeoutSetting.MEDIUM, false));
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    }
                                                case "FunctionKeyPressed":
                                                    {
                                                        if (termId != 0)
                                                        {
                                                            Reader? rKeyPad = reader.GetReader(termId);

                                                            if (rKeyPad != null)
                                                            {
                                                                if (node2.Attributes!["FunctionKey"] != null)
                                                                {
                                                                    // Same handling as FunctionKeyPressed inside
                                                                    // KeypadEvent, for the same element placed directly
                                                                    // under TerminalEvent: the first character is
                                                                    // mapped, queued as one key, and the keys are
                                                                    // disabled.
                                                                    char c = node2.Attributes["FunctionKey"]!.Value[0];

                                                                    CardKeyQueueEntry k = new CardKeyQueueEntry();
                                                                    k.KeyBuffer = new byte[1];
                                                                    k.DeviceNumber = rKeyPad.readerId;
                                                                    k.ByteCount = 1;
                                                                    k.KeyBuffer[0] = (byte)GetSoftKeyMapped(c);
                                                                    Program.GRM.KeyEnqueue(k);
                                                                    reader.s.Increase();
                                                                    outbox.Enqueue(ConexxusCommands.BuildDisableFunctionKeysCommand(rKeyPad.readerId, reader.s.CurValue, false, (int)TerminalTimeoutSetting.MEDIUM, false));
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    }
                                                case "BarcodeReaderEvent":
                                                    {
                                                        if (termId != 0)
                                                        {
                                                            Reader? rBarcode = reader.GetReader(termId);

                                                            if (rBarcode != null)
                                                            {
                                                                foreach (XmlNode node3 in node2.ChildNodes!)
                                                                {
                                                                    if (node3.Name == "BarcodeData")
                                                                    {
                                                                        BarcodeEntry barcode = new BarcodeEntry();
                                                                        barcode.DeviceNumber = rBarcode.readerId;
                                                                        if (node3.Attributes!["Barcode"] != null) { barcode.BarcodeData = node3.Attributes["Barcode"]!.Value; }
                                                                        if (node3.Attributes!["Symbology"] != null) { barcode.BarcodeType = GetBarcodeSymbologyEnum(node3.Attributes["Symbology"]!.Value); }
                                                                        // Barcodes without data are dropped. A missing
                                                                        // Symbology leaves BarcodeType at the value a new
                                                                        // BarcodeEntry starts with.
                                                                        if (barcode.BarcodeData is not null && barcode.BarcodeData.Length > 0)
                                                                        {
                                                                            Program.GRM.BarcodeEnqueue(barcode);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    }
                                                case "PrinterEvent":
                                                    {
                                                        //'PrinterEvent' and sub-type 'GetStatusChanged' and state 'Ready' and message '' 

                                                        if (termId != 0)
                                                        {
                                                            Reader? rPtr = reader.GetReader(termId);

                                                            if (rPtr != null)
                                                            {
                                                                foreach (XmlNode node3 in node2.ChildNodes!)
                                                                {
                                                                    if (node3.Name == "PrinterPaperStatusChanged")
                                                                    {
                                                                        // PrinterPaperStatus is preferred, and Status is
                                                                        // read only when it is absent. Either way
                                                                        // ApplyPrinterStatus turns the text into paper and
                                                                        // error flags.
                                                                        if (node3.Attributes!["PrinterPaperStatus"] is not null)
                                                                        {
                                                                            rPtr.PaperStatus = node3.Attributes["PrinterPaperStatus"]!.Value;
                                                                            ApplyPrinterStatus(reader, rPtr.readerId);
                                                                        }
                                                                        else if (node3.Attributes!["Status"] is not null)
                                                                        {
                                                                            rPtr.PaperStatus = node3.Attributes["Status"]!.Value;
                                                                            ApplyPrinterStatus(reader, rPtr.readerId);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        break;
                                                    }

                                                default:
                                                    {
                                                        //unknown, just ignore for now
                                                        //some messages cannot be mapped to an enum
                                                        break;
                                                    }
                                                    #endregion
                                            }
                                        }
                                        // continue moves to the next child of TerminalMessage. The
                                        // break statements inside the nested switch leave only
                                        // that switch.
                                        continue;
                                    }
                                case "TerminalResponse":
                                    {
                                        if (node.Attributes != null)
                                        {
                                            if (node.Attributes["TerminalId"] != null)
                                            {
                                                termId = Convert.ToInt16(node.Attributes["TerminalId"]!.Value);
                                            }

                                            foreach (XmlNode node2 in node.ChildNodes!)
                                            {

                                                switch (node2.Name)
                                                {
                                                    // Handled before the TerminalId check, since the
                                                    // answer lists ids that may not have Reader entries
                                                    // yet. Each new id becomes a logical Reader, and
                                                    // logicalFound then lets CheckStartup move past its
                                                    // first step.
                                                    case "GetSupportedTerminalIdsResponse":
                                                        {
                                                            foreach (XmlNode node3 in node2.ChildNodes!)
                                                            {
                                                                if (node3.Name == "SupportedTerminal")
                                                                {
                                                                    if (node3.Attributes!["TerminalId"] != null)
                                                                    {
                                                                        // An id that already has a Reader is left alone, so
                                                                        // repeated answers do not add duplicates.
                                                                        var r = reader.GetReader(Utils.ParseInt(node3.Attributes["TerminalId"]!.Value));
                                                                        if (r == null)
                                                                        {
                                                                            //not found .... lets add a logical reader
                                                                            reader.waitOnResponse = false;
                                                                            // waitOnResponse is cleared only when a new reader
                                                                            // is added. The later startup steps fill in the
                                                                            // reader's other fields from the device's answers.
                                                                            Reader nr = new()
                                                                            {
                                                                                loggedOn = true,
                                                                                readerId = Utils.ParseInt(node3.Attributes["TerminalId"]!.Value)
                                                                            };
                                                                            reader.logicalReaders.Add(nr);
                                                                            reader.logicalFound = true;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        }
                                                }
                                            }

                                            // The remaining responses need a nonzero TerminalId
                                            // whose Reader exists; otherwise they are ignored,
                                            // apart from the terminal id list above.
                                            if (termId != 0)
                                            {
                                                Reader? rDevice = reader.GetReader(termId);

                                                if (rDevice != null)
                                                {
                                                    foreach (XmlNode node2 in node.ChildNodes!)
                                                    {
                                                        //set sequence number to pair to request
                                                        if (rxsq == 0)
                                                        {
                                                            // Looks first on the response element and, failing
                                                            // that, on its first child that carries a
                                                            // SequenceNumber; reader.rxsq keeps the value found.
                                                            if (node2.Attributes!["SequenceNumber"] != null)
                                                            {
                                                                rxsq = Convert.ToInt16(node2.Attributes["SequenceNumber"]!.Value);
                                                                reader.rxsq = rxsq;
                                                            }
                                                            else if (node2.HasChildNodes)
                                                            {
                                                                foreach (XmlNode node3 in node2.ChildNodes)//chip is 2 levels deep, others are 1.  to keep this std we just check the inner
                                                                {
                                                                    if (node3.Attributes!["SequenceNumber"] != null)
                                                                    {
                                                                        rxsq = Convert.ToInt16(node3.Attributes["SequenceNumber"]!.Value);
                                                                        reader.rxsq = rxsq;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        switch (node2.Name)
                                                        {
                                                            case "GetTerminalIdResponse":
                                                                {
                                                                    /* Set Reader devices Id  */
                                                                    if (node2.Attributes!["TerminalId"] != null)
                                                                    {
                                                                        // GetTerminalIdResponse can change this reader's
                                                                        // readerId, which later lookups by id depend on.
                                                                        rDevice.readerId = Convert.ToInt16(node2.Attributes["TerminalId"]!.Value);
                                                                    }

                                                                    break;
                                                                }
                                                            case "GetPackageVersionResponse":
                                                                {
                                                                    if (node2.Attributes!["PackageVersion"] != null)
                                                                    {
                                                                        // PackageVersion and the other query answers below
                                                                        // clear waitOnResponse, which lets CheckStartup send
                                                                        // its next step.
                                                                        reader.waitOnResponse = false;
                                                                        rDevice.PackageVersion = node2.Attributes["PackageVersion"]!.Value;
                                                                    }
                                                                    break;
                                                                }
                                                            case "GetDeviceManufacturerResponse":
                                                                {
                                                                    if (node2.Attributes!["DeviceManufacturer"] != null)
                                                                    {
                                                                        reader.waitOnResponse = false;
                                                                        rDevice.DeviceManufacturer = node2.Attributes["DeviceManufacturer"]!.Value;
                                                                        // A manufacturer text containing Bennett, matched
                                                                        // case-sensitively, switches this reader to
                                                                        // ReaderModel.BENNETT. That model changes which
                                                                        // startup steps run and the flag passed when opening
                                                                        // the chip reader.
                                                                        if (rDevice.DeviceManufacturer.Contains("Bennett"))
                                                                        {
                                                                            rDevice.readerModel = ReaderModel.BENNETT;
                                                                        }
                                                                    }

                                                                    if (node2.Attributes["Type"] != null)
                                                                    {
                                                                        rDevice.DeviceType = node2.Attributes["Type"]!.Value;
                                                                    }
                                                                    break;
                                                                }
                                                            case "GetOperationalStateResponse":
                                                                {
                                                                    // Filling OperationalState ends the startup step
                                                                    // that asks for it.
                                                                    if (node2.Attributes!["OperationalState"] != null)
                                                                    {
                                                                        reader.waitOnResponse = false;
                                                                        rDevice.OperationalState = node2.Attributes["OperationalState"]!.Value;
                                                                    }

                                                                    break;
                                                                }
                                                            case "GetTerminalStateResponse":
                                                                {
                                                                    if (node2.Attributes!["TerminalState"] != null)
                                                                    {
                                                                        reader.waitOnResponse = false;
                                                                        rDevice.TerminalState = node2.Attributes["TerminalState"]!.Value;
                                                                    }
                                                                    break;
                                                                }

                                                            case "GetBatteryStateResponse":
                                                                {
                                                                    if (node2.Attributes!["BatteryState"] != null)
                                                                    {
                                                                        rDevice.BatteryState = node2.Attributes["BatteryState"]!.Value;
                                                                    }
                                                                    break;
                                                                }

                                                            case "SetToIdleResponse":
                                                                {
                                                                    //hack for device with a bug in the return string, LilyPad
                                                                    if (rDevice.TerminalState == "")
                                                                    {
                                                                        // Only when TerminalState is still empty: a
                                                                        // successful SetToIdle fills it with IDLE, which
                                                                        // also ends the startup step that asks for the
                                                                        // terminal state.
                                                                        if (node2.Attributes!["Success"] != null && node2.Attributes["Success"]!.Value.ToUpper() == "TRUE")
                                                                        {
                                                                            rDevice.TerminalState = "IDLE";
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            case "DisplayResponse":
                                                                {
                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        if (node3.Name == "GetStatusResponse")
                                                                        {
                                                                            if (node3.Attributes!["State"] != null)
                                                                            {
                                                                                // Filling DisplayStatus ends the startup step that
                                                                                // asks for the display status.
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.DisplayStatus = node3.Attributes["State"]!.Value;
                                                                            }
                                                                        }
                                                                        else if (node3.Name == "DisplayStringResponse")
                                                                        {
                                                                            string s = node3.Attributes!["Success"]!.Value;
                                                                        }
                                                                        else if (node3.Name == "GetCurrentLanguageResponse")
                                                                        {
                                                                            if (node3.Attributes!["Language"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.CurrentDisplayLanguage = node3.Attributes["Language"]!.Value;
                                                                            }
                                                                        }
                                                                        else if (node3.Name == "GetSupportedLanguagesResponse")
                                                                        {
                                                                            foreach (XmlNode node4 in node3.ChildNodes!)
                                                                            {
                                                                                if (node4.Name == "SupportedLanguage")
                                                                                {
                                                                                    if (node4.Attributes!["Language"] != null)
                                                                                    {
                                                                                        reader.waitOnResponse = false;
                                                                                        // Adds each language once. A non-empty list ends the
                                                                                        // startup step that asks for supported languages.
                                                                                        bool found = false;
                                                                                        try
                                                                                        {
                                                                                            foreach (string lang in rDevice.SupportedDisplayLanguages)
                                                                                            {
                                                                                                if (lang == node4.Attributes["Language"]!.Value)
                                                                                                {
                                                                                                    found = true;
                                                                                                    break;
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                        catch { }

                                                                                        if (!found)
                                                                                        {
                                                                                            rDevice.SupportedDisplayLanguages.Add(node4.Attributes["Language"]!.Value);
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        else if (node3.Name == "GetFontsResponse")
                                                                        {
                                                                            foreach (XmlNode node4 in node3.ChildNodes!)
                                                                            {
                                                                                if (node4.Name == "Font")
                                                                                {
                                                                                    if (node4.Attributes!["Name"] != null)
                                                                                    {
                                                                                        string fontName = node4.Attributes!["Name"]!.Value;
                                                                                        bool found = false;


                                                                                        // Fonts are recorded only when DisplayFonts already
                                                                                        // exists; a null list leaves them unrecorded.
                                                                                        if (rDevice.DisplayFonts != null)
                                                                                        {
                                                                                            foreach (string font in rDevice.DisplayFonts)
                                                                                            {
                                                                                                if (fontName == font)
                                                                                                {
                                                                                                    found = true;
                                                                                                    break;
                                                                                                }
                                                                                            }

                                                                                            if (!found)
                                                                                            {
                                                                                                rDevice.DisplayFonts.Add(fontName);
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }

                                                                        }
                                                                        else if (node3.Name == "GetPromptListResponse")
                                                                        {
                                                                            // A prompt list answer clears StartupPromptCheck,
                                                                            // which ends the startup step that deletes all
                                                                            // prompts and asks for the list.
                                                                            reader.waitOnResponse = false;
                                                                            rDevice.StartupPromptCheck = false;

                                                                            foreach (XmlNode node4 in node3.ChildNodes!)
                                                                            {
                                                                                if (node4.Name == "PromptSummary")
                                                                                {
                                                                                    if (rDevice.PromptList != null)
                                                                                    {
                                                                                        var lx = rDevice.PromptList;

                                                                                        var lx_total = 0;
                                                                                        // The loop runs once per entry already in the list,
                                                                                        // but its body does not use x: each pass looks up
                                                                                        // the summary's PromptId again. The first pass
                                                                                        // updates a matching entry or adds a new one, and
                                                                                        // later passes find that entry and write the same
                                                                                        // values again. Entries touched here are marked
                                                                                        // Sent, so CheckStartup does not upload them.
                                                                                        for (int x = 0; x < lx.Count(); x++)
                                                                                        {
                                                                                            lx_total++;
                                                                                            bool found = false;
                                                                                            DisplayPrompts? pe = null;
                                                                                            try
                                                                                            {
                                                                                                if (node4.Attributes!["PromptId"] != null)
                                                                                                {
                                                                                                    // A matching entry takes the device's Description
                                                                                                    // and PromptText, so the local list follows what the
                                                                                                    // device reports.
                                                                                                    pe = rDevice.PromptList.Find(p => p.PromptId == Utils.ParseInt(node4.Attributes["PromptId"]!.Value));
                                                                                                    if (pe != null)
                                                                                                    {
                                                                                                        found = true;
                                                                                                        pe.Sent = true;
                                                                                                    }
                                                                                                }

                                                                                                if (node4.Attributes!["Description"] != null)
                                                                                                {
                                                                                                    if (pe != null)
                                                                                                    {
                                                                                                        pe.Description = node4.Attributes["Description"]!.Value;
                                                                                                    }
                                                                                                }

                                                                                                if (node4.Attributes!["PromptText"] != null)
                                                                                                {
                                                                                                    if (pe != null)
                                                                                                    {
                                                                                                        pe.PromptText = node4.Attributes["PromptText"]!.Value;
                                                                                                    }
                                                                                                }

                                                                                                // A new entry is added only when no prompt with that
                                                                                                // ID was found. It gets Sent true when the summary
                                                                                                // has a PromptId.
                                                                                                if (pe == null)
                                                                                                {
                                                                                                    DisplayPrompts nd = new();
                                                                                                    if (node4.Attributes!["PromptId"] != null)
                                                                                                    {
                                                                                                        nd.PromptId = Utils.ParseInt(node4.Attributes["PromptId"]!.Value);
                                                                                                        nd.Sent = true;
                                                                                                    }

                                                                                                    if (node4.Attributes!["Description"] != null)
                                                                                                    {
                                                                                                        nd.Description = node4.Attributes["Description"]!.Value;
                                                                                                    }

                                                                                                    if (node4.Attributes!["PromptText"] != null)
                                                                                                    {
                                                                                                        nd.PromptText = node4.Attributes["PromptText"]!.Value;
                                                                                                    }
                                                                                                    rDevice.PromptList.Add(nd);
                                                                                                }

                                                                                            }
                                                                                            catch { }
                                                                                        }

                                                                                        //prompt list is empty, add the received prompt
                                                                                        if (lx_total == 0)
                                                                                        {
                                                                                            DisplayPrompts nd = new();
                                                                                            if (node4.Attributes!["PromptId"] != null)
                                                                                            {
                                                                                                nd.PromptId = Utils.ParseInt(node4.Attributes["PromptId"]!.Value);
                                                                                                nd.Sent = true;
                                                                                            }

                                                                                            if (node4.Attributes!["Description"] != null)
                                                                                            {
                                                                                                nd.Description = node4.Attributes["Description"]!.Value;
                                                                                            }

                                                                                            if (node4.Attributes!["PromptText"] != null)
                                                                                            {
                                                                                                nd.PromptText = node4.Attributes["PromptText"]!.Value;
                                                                                            }
                                                                                            rDevice.PromptList.Add(nd);
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        else if (node3.Name == "DisplayPromptResponse")
                                                                        {
                                                                            // A successful display clears waitOnResponse, which
                                                                            // the boot and start prompt steps of CheckStartup
                                                                            // rely on.
                                                                            if (node3.Attributes!["Success"] != null)
                                                                            {
                                                                                if (node3.Attributes["Success"]!.Value.ToUpper() == "TRUE")
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                }
                                                                            }
                                                                        }
                                                                        else if (node3.Name == "SetPromptDetailsResponse")
                                                                        {
                                                                            if (node3.Attributes!["Success"] != null)
                                                                            {
                                                                                if (node3.Attributes["Success"]!.Value.ToUpper() == "TRUE")
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                    // Success also clears waitOnResponse, which lets the
                                                                                    // prompt upload step of CheckStartup send the next
                                                                                    // batch.
                                                                                    rDevice.BootMessagePrep = true;
                                                                                }
                                                                            }
                                                                        }
                                                                        else if (node3.Name == "DisplaySecurePromptResponse")
                                                                        {
                                                                            if (node3.Attributes!["Success"] != null)
                                                                            {
                                                                                if (node3.Attributes["Success"]!.Value.ToUpper() == "TRUE")
                                                                                {
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            //unknown, just ignore for now
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            case "MagStripeReaderResponse":
                                                                {
                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        if (node3.Name == "MagStripeData")
                                                                        {
                                                                        }
                                                                        else if (node3.Name == "GetStatusResponse")
                                                                        {
                                                                            if (node3.Attributes!["State"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.MagStripeStatus = node3.Attributes["State"]!.Value;
                                                                            }
                                                                        }
                                                                        else if (node3.Name == "GetOpenedResponse")
                                                                        {
                                                                            if (node3.Attributes!["Open"] != null)
                                                                            {
                                                                                // Exact lowercase true is required; any other text
                                                                                // leaves MagStripeOpen false.
                                                                                rDevice.MagStripeOpen = node3.Attributes["Open"]!.Value == "true";
                                                                            }
                                                                            // The open-check answer clears
                                                                            // DEBUG_CARD_OPEN_CHECK, the flag that both mag
                                                                            // stripe open steps of CheckStartup test.
                                                                            if (rDevice.DEBUG_CARD_OPEN_CHECK)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.DEBUG_CARD_OPEN_CHECK = false;
                                                                            }

                                                                        }
                                                                        else if (node3.Name == "OpenMagStripeReaderResponse")
                                                                        {
                                                                            // waitOnResponse is cleared whatever the outcome.
                                                                            // MagStripeOpen is set only on success.
                                                                            reader.waitOnResponse = false;
                                                                            if (node3.Attributes!["Success"] != null && node3.Attributes!["Success"]!.Value.ToUpper() == "TRUE")
                                                                            {
                                                                                rDevice.MagStripeOpen = true;
                                                                            }
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            case "ChipCardReaderResponse":
                                                                {
                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        if (node3.Name == "GetStatusResponse")
                                                                        {

                                                                            // Only the first present attribute among Message,
                                                                            // State and Status is stored, because the checks are
                                                                            // chained with else.
                                                                            if (node3.Attributes!["Message"] != null)
                                                                            {
                                                                                rDevice.Chip_Message = node3.Attributes["Message"]!.Value;
                                                                            }
                                                                            else if (node3.Attributes!["State"] != null)
                                                                            {
                                                                                rDevice.Chip_State = node3.Attributes["State"]!.Value;
                                                                            }
                                                                            else if (node3.Attributes!["Status"] != null)
                                                                            {
                                                                                rDevice.Chip_Status = node3.Attributes["Status"]!.Value;
                                                                            }
                                                                        }

                                                                        if (node3.Name == "GetOpenedResponse")
                                                                        {
                                                                            if (node3.Attributes!["Open"] != null)
                                                                            {
                                                                                // Exact lowercase true sets EMVOpen; anything else
                                                                                // clears it, so the startup open step will send an
                                                                                // open command again.
                                                                                rDevice.EMVOpen = node3.Attributes["Open"]!.Value == "true";
                                                                            }
                                                                        }

                                                                        if (node3.Name == "ChipCardProcessAPDUResponse")
                                                                        {
                                                                            string resp = "";
                                                                            if (node3.Attributes!["RAPDU"] != null)
                                                                            {
                                                                                resp = node3.Attributes["RAPDU"]!.Value;
                                                                            }

                                                                            APDUDataQueueEntry a = new();
                                                                            // The response is queued only when its
                                                                            // SequenceNumber equals EMV_RAPDU_seq, the CurValue
                                                                            // saved when PollCommandQue sent the apdurequest.
                                                                            // Any other APDU response is dropped.
                                                                            if (rDevice.EMV_RAPDU_seq == Utils.ParseInt(node3.Attributes!["SequenceNumber"]!.Value))
                                                                            {
                                                                                a.TerminalID = rDevice.readerId;
                                                                                a.RAPDU = resp;
                                                                                Program.GRM.APDUEnqueueCommand(a);
                                                                            }
                                                                        }

                                                                        if (node3.Name == "OpenChipCardReaderResponse")
                                                                        {
                                                                            if (node3.Attributes!["Success"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                // waitOnResponse is cleared whatever the result. A
                                                                                // false result leaves EMVOpen unset, so
                                                                                // CheckStartup's open step sends the command again.
                                                                                if (node3.Attributes!["Success"]!.Value == "true")
                                                                                {
                                                                                    rDevice.EMVOpen = true;
                                                                                }
                                                                            }
                                                                        }

                                                                        if (node3.Name == "DeactivateChipCardResponse")
                                                                        {
                                                                            if (node3.Attributes!["Success"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                // Either attribute clears
                                                                                // DEBUG_CHIP_DEACTIVATE_CHECK, which ends the
                                                                                // ReaderModel.BENNETT startup step that sends the
                                                                                // deactivate command.
                                                                                rDevice.DEBUG_CHIP_DEACTIVATE_CHECK = false;
                                                                                if (node3.Attributes!["Success"]!.Value == "true")
                                                                                {
                                                                                    rDevice.EMVOpen = false;
                                                                                }
                                                                            }

                                                                            if (node3.Attributes!["ReleaseCard"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.DEBUG_CHIP_DEACTIVATE_CHECK = false;
                                                                                if (node3.Attributes!["ReleaseCard"]!.Value == "true")
                                                                                {
                                                                                    rDevice.EMVOpen = false;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            case "EMVModuleResponse":
                                                                {
                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        switch (node3.Name)
                                                                        {
                                                                            case "ContinueTransactionResponse":
                                                                                {

                                                                                    if (node3.Attributes!["SequenceNumber"] != null)
                                                                                    {
                                                                                        // ContinueTransactionResponse overwrites rxsq even
                                                                                        // when a value was found earlier in this call.
                                                                                        rxsq = Convert.ToInt16(node3.Attributes["SequenceNumber"]!.Value);
                                                                                        reader.rxsq = rxsq;
                                                                                    }
                                                                                    break;
                                                                                }
                                                                            case "DownloadApplicationPublicKeysResponse":
                                                                                {
                                                                                    if (node3.Attributes!["SequenceNumber"] != null)
                                                                                    {
                                                                                        rxsq = Convert.ToInt16(node3.Attributes["SequenceNumber"]!.Value);
                                                                                        // Finds the key set whose sequence was stored when
                                                                                        // CheckStartup sent it. Only a Success of exact text
                                                                                        // true marks it sent; otherwise the key keeps
                                                                                        // waitForResponse set and CheckStartup does not
                                                                                        // offer it again.
                                                                                        var key = rDevice.EMVPublicKeys.Find(e => e.sequence == rxsq);

                                                                                        if (node3.Attributes["Success"]!.Value == "true")
                                                                                        {
                                                                                            key!.DataSent = true;
                                                                                        }
                                                                                    }
                                                                                    break;
                                                                                }
                                                                            case "DownloadApplicationResponse":
                                                                                {
                                                                                    if (node3.Attributes!["SequenceNumber"] != null)
                                                                                    {
                                                                                        rxsq = Convert.ToInt16(node3.Attributes["SequenceNumber"]!.Value);
                                                                                        // Same matching for applications. DataSent also
                                                                                        // decides when the ReaderModel.BENNETT completion
                                                                                        // step in CheckStartup may go ahead.
                                                                                        var app = rDevice.EMVApplications.Find(e => e.sequence == rxsq);

                                                                                        if (node3.Attributes["Success"]!.Value == "true")
                                                                                        {
                                                                                            app!.DataSent = true;
                                                                                        }
                                                                                    }
                                                                                    break;
                                                                                }
                                                                            case "GetEMVModuleStatusResponse":
                                                                                {
                                                                                    if (node3.Attributes!["EMVModuleState"] != null)
                                                                                    {
                                                                                        // Filling EMV_State ends the startup step that asks
                                                                                        // for the EMV module status.
                                                                                        rDevice.EMV_State = node3.Attributes["EMVModuleState"]!.Value;
                                                                                    }

                                                                                    break;
                                                                                }
                                                                            case "ClearAllApplicationsAndKeysResponse":
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                    // waitOnResponse is cleared whatever the result, and
                                                                                    // AppsCleared ends the ReaderModel.BENNETT startup
                                                                                    // step that clears applications and keys.
                                                                                    if (node3.Attributes!["Success"]!.Value == "true")
                                                                                    {
                                                                                        rDevice.AppsCleared = true;
                                                                                    }
                                                                                    break;
                                                                                }
                                                                            default:
                                                                                {
                                                                                    if (node3.Attributes!["SequenceNumber"] != null)
                                                                                    {
                                                                                        rxsq = Convert.ToInt16(node3.Attributes["SequenceNumber"]!.Value);
                                                                                        reader.rxsq = rxsq;
                                                                                    }
                                                                                    break;
                                                                                }
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            case "PrinterResponse":
                                                                {
                                                                    //'PrinterResponse' and sub-type 'RequestRejectedReasonInvalidMessageFormat' and message 'Invalid Printer Message' 

                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        if (node3.Name == "GetStatusResponse")
                                                                        {
                                                                            if (node3.Attributes!["State"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                // Filling PrinterStatus ends the startup step that
                                                                                // asks for printer status.
                                                                                rDevice.PrinterStatus = node3.Attributes["State"]!.Value;
                                                                            }
                                                                        }

                                                                        if (node3.Name == "GetPaperStatusResponse")
                                                                        {
                                                                            if (node3.Attributes!["PrinterPaperStatus"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.PaperStatus = node3.Attributes["PrinterPaperStatus"]!.Value;
                                                                                ApplyPrinterStatus(reader, rDevice.readerId);
                                                                            }
                                                                            else if (node3.Attributes!["Status"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.PaperStatus = node3.Attributes["Status"]!.Value;
                                                                                ApplyPrinterStatus(reader, rDevice.readerId);
                                                                            }
                                                                        }

                                                                        if (node3.Name == "GetCapabilitiesResponse")
                                                                        {
                                                                            reader.waitOnResponse = false;
                                                                            // Setting 0 moves PrintCapabilities off 255, the
                                                                            // value that makes CheckStartup ask for
                                                                            // capabilities.
                                                                            rDevice.PrintCapabilities = 0;
                                                                        }

                                                                        if (node3.Name == "GetFontsResponse")
                                                                        {
                                                                            foreach (XmlNode node4 in node3.ChildNodes!)
                                                                            {
                                                                                if (node4.Name == "Font")
                                                                                {
                                                                                    // waitOnResponse is cleared per Font element, before
                                                                                    // the Name check.
                                                                                    reader.waitOnResponse = false;
                                                                                    if (node4.Attributes!["Name"] != null)
                                                                                    {
                                                                                        string fontName = node4.Attributes!["Name"]!.Value;
                                                                                        bool found = false;

                                                                                        foreach (string font in rDevice.PrinterFonts)
                                                                                        {
                                                                                            if (fontName == font)
                                                                                            {
                                                                                                found = true;
                                                                                                break;
                                                                                            }
                                                                                        }

                                                                                        if (!found)
                                                                                        {
                                                                                            rDevice.PrinterFonts.Add(fontName);
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            case "KeypadResponse":
                                                                {
                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        if (node3.Name == "GetStatusResponse")
                                                                        {
                                                                            if (node3.Attributes!["State"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.KeypadStatus = node3.Attributes["State"]!.Value;
                                                                            }
                                                                        }
                                                                        if (node3.Name == "GetKeypadTypeResponse")
                                                                        {
                                                                            if (node3.Attributes!["KeypadType"] != null)
                                                                            {
                                                                                reader.waitOnResponse = false;
                                                                                rDevice.KeypadType = node3.Attributes["KeypadType"]!.Value;
                                                                            }
                                                                        }
                                                                        if (node3.Name == "ValidatePINBlockResponse")
                                                                        {
                                                                            var pvs = false;

                                                                            if (node3.Attributes!["PINValid"] != null)
                                                                            {
                                                                                // Only success is set on this entry; the other
                                                                                // fields keep the values a new
                                                                                // PINBlockDataQueueEntry starts with.
                                                                                pvs = node3.Attributes["PINValid"]!.Value == "true";
                                                                            }

                                                                            PINBlockDataQueueEntry p = new();
                                                                            p.success = pvs;
                                                                            Program.GRM.PINEntryEnqueueCommand(p);
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            case "SecurityModuleResponse":
                                                                {

                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        // A hierarchy is added per grandchild only under
                                                                        // GetSupportedKeyHierarchiesResponse. Attributes
                                                                        // missing from the element leave that field of the
                                                                        // hierarchy unset.
                                                                        foreach (XmlNode node4 in node3.ChildNodes!)
                                                                        {
                                                                            if (node3.Name == "GetSupportedKeyHierarchiesResponse")
                                                                            {
                                                                                SupportedKeyHierarchies h = new();
                                                                                if (node4.Attributes!["Id"] != null)
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                    h.Id = Utils.ParseInt(node4.Attributes!["Id"]!.Value);
                                                                                }
                                                                                if (node4.Attributes!["Name"] != null)
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                    h.Name = node4.Attributes!["Name"]!.Value;
                                                                                }
                                                                                if (node4.Attributes!["HierarchyType"] != null)
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                    h.HierarchyType = node4.Attributes!["HierarchyType"]!.Value;
                                                                                }
                                                                                if (node4.Attributes!["Active"] != null)
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                    if (node4.Attributes!["Active"]!.Value == "true")
                                                                                    {
                                                                                        h.Active = true;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        h.Active = false;
                                                                                    }
                                                                                }
                                                                                if (node4.Attributes!["PINVerification"] != null)
                                                                                {
                                                                                    reader.waitOnResponse = false;
                                                                                    h.PINVerification = node4.Attributes!["PINVerification"]!.Value;
                                                                                }
                                                                                rDevice.hierarchies.Add(h);
                                                                            }
                                                                        }
                                                                        // Cleared after every child of the security module
                                                                        // response, so any answer ends the startup step that
                                                                        // asks for hierarchies.
                                                                        rDevice.GetHierarchies = false;
                                                                    }
                                                                    break;
                                                                }
                                                            default:
                                                                {
                                                                    // Unlisted response types only record a
                                                                    // SequenceNumber, taken from the element and then
                                                                    // from each child that has one; the last one found
                                                                    // wins.
                                                                    if (node2.Attributes!["SequenceNumber"] != null)
                                                                    {
                                                                        rxsq = Convert.ToInt16(node2.Attributes["SequenceNumber"]!.Value);
                                                                        reader.rxsq = rxsq;
                                                                    }

                                                                    foreach (XmlNode node3 in node2.ChildNodes!)
                                                                    {
                                                                        if (node3.Attributes!["SequenceNumber"] != null)
                                                                        {
                                                                            rxsq = Convert.ToInt16(node3.Attributes["SequenceNumber"]!.Value);
                                                                            reader.rxsq = rxsq;
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        continue;
                                    }
                                default:
                                    {
                                        //unknown, just ignore for now
                                        break;
                                    }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message that threw was already taken from inbox, so it is dropped. Replies
                // built before the failure stay in outbox, and the recursive call handles the
                // messages that remain.
                Utils.LogMsg("ProcessReceivedMessages", reader.logfile, ex, 0, null, true, true, 25, General.version);
                // the rest of the batch still goes through
                foreach (var next in ProcessReceivedMessages(inbox, reader))
                    outbox.Enqueue(next);
            }
            // Replies are returned in the order built: responses to events first, in the order the
            // events arrived.
            return outbox;
        }

        /// <summary>
        /// Turns the stored paper status text into flags by uppercase substring tests, in the order
        /// OK, LOW, OUT, then JAM or ERROR, and the first match wins. Only OK clears flags,
        /// resetting low and out and setting printerIdle; the other matches only set their own
        /// flag. For example, PaperLow sets printerPaperLow and leaves printerPaperOut as it was. A
        /// readerid of 0 is ignored.
        /// </summary>
        private void ApplyPrinterStatus(ReaderDevice reader, int readerid)
        {
            if (readerid != 0)
            {
                var r = reader.GetReader(readerid);
                // The text is uppercased for each test, so the device's casing does not matter.
                if (r.PaperStatus.ToUpper().Contains("OK"))
                {
                    r.printerPaperLow = false;
                    r.printerPaperOut = false;
                    r.printerIdle = true;
                }
                else if (r.PaperStatus.ToUpper().Contains("LOW"))
                {
                    r.printerPaperLow = true;
                }
                else if (r.PaperStatus.ToUpper().Contains("OUT"))
                {
                    r.printerPaperOut = true;
                }
                else if (r.PaperStatus.ToUpper().Contains("JAM") || r.PaperStatus.ToUpper().Contains("ERROR"))
                {
                    r.printerError = true;
                }
            }
        }

        /// <summary>
        /// Picks the next startup step for a device and returns its commands. It goes through the
        /// checks in a fixed order and returns as soon as one of them queues something. Each step
        /// looks at every logical reader, and its commands carry that reader's id. Exceptions
        /// inside a step are swallowed by its empty catch, and the next step is tried. When no step
        /// has anything left to send, isStartingUp is cleared and an empty queue is returned.
        /// </summary>
        private Queue<string> CheckStartup(ReaderDevice r)
        {
            string buf = string.Empty;
            var reader = r;
            Queue<string> xmlOut = new();

            // Until an answer to this query has created logical readers, this is the only command
            // sent. It uses CurValue without calling Increase first.
            if (reader.logicalFound == false)
            {
                //empty return, identify a logical reader list
                buf = ConexxusCommands.BuildGetSupportedTerminalId(r.s.CurValue);
                r.waitOnResponse = true;
                xmlOut.Enqueue(buf);
                return xmlOut;
            }
            else
            {
                try
                {
                    // Asks each reader whose manufacturer is still unknown. The answer can set
                    // ReaderModel.BENNETT, which later steps test, so this step comes before them.
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (String.IsNullOrEmpty(lr.DeviceManufacturer))
                        {
                            // The 200 ms sleeps block the handler thread before each command, so
                            // with several readers they add up within one call.
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetDeviceManufacturer(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // StartupPromptCheck is cleared by a GetPromptListResponse. Until that
                        // answer arrives, each call deletes all prompts on the device and asks for
                        // the list again.
                        if (lr.StartupPromptCheck == true)
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildDeleteAllPromptsCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetPromptListCommand(lr.readerId, r.s.CurValue, "en");
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (lr.PromptList != null)
                        {
                            // Sends SetPromptDetails for every unsent prompt of the first reader
                            // that has any, marking each Sent before the command goes out. The
                            // return after the inner loop stops at that reader.
                            foreach (var prompt in lr.PromptList)
                            {
                                if (prompt.Sent == false)
                                {
                                    // lrpro and pro are looked up again by id. With unique ids
                                    // they are the same objects as lr and prompt.
                                    var lrpro = r.logicalReaders!.Find(f => f.readerId == lr.readerId)!;
                                    var pro = lrpro.PromptList!.Find(ef => ef.PromptId == prompt.PromptId)!;
                                    pro.Sent = true;

                                    Thread.Sleep(200);
                                    r.waitOnResponse = true;
                                    r.s.Increase();

                                    buf = ConexxusCommands.BuildSetPromptDetailsCommand(lr.readerId, r.s.CurValue, prompt.PromptId, "en", prompt.PromptText, prompt.Description);
                                    xmlOut.Enqueue(buf);
                                }
                            }

                            //did enqueue one, lets leave the rest until next time streams a command in
                            if (xmlOut.Count > 0)
                                return xmlOut;
                        }
                    }
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Prompt 100 is shown once per reader. BootMessageSent is set when the
                        // command is queued, not when the device answers.
                        if (!lr.BootMessageSent)
                        {
                            Thread.Sleep(200);
                            var lrpro = r.logicalReaders!.Find(f => f.readerId == lr.readerId)!;
                            lrpro.BootMessageSent = true;
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildDisplayPromptCommand(lr.readerId, r.s.CurValue, 100, false);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Asks each reader whose OperationalState is still empty. The answer fills
                        // it, and so do OperationalStatusChanged events.
                        if (String.IsNullOrEmpty(lr.OperationalState))
                        {
                            Thread.Sleep(200);
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetOperationalStateCommand(lr.readerId, r.s.CurValue);
                            r.waitOnResponse = true;
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // ReaderModel.BENNETT readers skip the terminal state query.
                        if (lr.readerModel != ReaderModel.BENNETT)
                        {
                            if (String.IsNullOrEmpty(lr.TerminalState))
                            {
                                Thread.Sleep(200);
                                r.waitOnResponse = true;
                                r.s.Increase();
                                buf = ConexxusCommands.BuildGetTerminalStateCommand(lr.readerId, r.s.CurValue);
                                xmlOut.Enqueue(buf);
                            }
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (lr.readerModel == ReaderModel.BENNETT)
                        {
                            // Only for ReaderModel.BENNETT readers. The step returns after the
                            // first reader that needs clearing, so with several such readers, one
                            // is cleared per call.
                            if (!lr.AppsCleared)
                            {
                                Thread.Sleep(200);
                                r.s.Increase();
                                r.waitOnResponse = true;
                                buf = ConexxusCommands.BuildClearAllApplicationsAndKeysCommand(lr.readerId, r.s.CurValue);
                                xmlOut.Enqueue(buf);

                                //did enqueue one, lets leave the rest until next time streams a command in
                                if (xmlOut.Count > 0)
                                    return xmlOut;
                            }
                        }
                    }
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Repeats while DisplayStatus is empty; a DisplayResponse
                        // GetStatusResponse with a State attribute fills it.
                        if (String.IsNullOrEmpty(lr.DisplayStatus))
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetDisplayStatusCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Runs while DEBUG_CARD_OPEN_CHECK is set; the GetOpenedResponse handler
                        // clears the flag.
                        if (lr.DEBUG_CARD_OPEN_CHECK)
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildMagStripeReaderGetOpenedCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (lr.DEBUG_CARD_OPEN_CHECK)
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildOpenMagStripeReaderCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Repeats while MagStripeStatus is empty; a MagStripeReaderResponse
                        // GetStatusResponse with a State attribute fills it.
                        if (String.IsNullOrEmpty(lr.MagStripeStatus))
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetMagStripeReaderStatusCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Repeats while PrinterStatus is empty; a PrinterResponse
                        // GetStatusResponse with a State attribute fills it.
                        if (String.IsNullOrEmpty(lr.PrinterStatus))
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetPrinterStatusCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);

                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (lr.readerModel != ReaderModel.BENNETT)
                        {
                            // Here 255 means the capabilities are not known yet; the
                            // GetCapabilitiesResponse handler sets 0, which ends this step.
                            // ReaderModel.BENNETT readers are not asked.
                            if (lr.PrintCapabilities == 255)
                            {
                                Thread.Sleep(200);
                                r.waitOnResponse = true;
                                r.s.Increase();
                                buf = ConexxusCommands.BuildGetPrinterCapabilitiesCommand(lr.readerId, r.s.CurValue);
                                xmlOut.Enqueue(buf);
                            }
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }


                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Repeats while KeypadStatus is empty; a KeypadResponse GetStatusResponse
                        // fills it.
                        if (String.IsNullOrEmpty(lr.KeypadStatus))
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetKeypadStatusCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (String.IsNullOrEmpty(lr.KeypadType))
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetKeypadTypeCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // A null or empty list asks again; the GetSupportedLanguagesResponse
                        // handler adds each language.
                        if (lr.SupportedDisplayLanguages == null || lr.SupportedDisplayLanguages.Count == 0)
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetSupportedLanguagesCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Repeats while CurrentDisplayLanguage is empty; a
                        // GetCurrentLanguageResponse with a Language attribute fills it.
                        if (String.IsNullOrEmpty(lr.CurrentDisplayLanguage))
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetCurrentLanguageCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // This step does not set waitOnResponse, so the next pass may run
                        // CheckStartup again before the EMV status answer arrives.
                        if (String.IsNullOrEmpty(lr.EMV_State))
                        {
                            Thread.Sleep(200);
                            r.s.Increase();
                            buf = ConexxusCommands.BuildGetEMVModuleStatusCommand(lr.readerId, r.s.CurValue);
                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Sends every key set that is neither sent nor awaiting an answer, for the
                        // first reader that has any. waitOnResponse is not set, so later passes go
                        // on while answers are pending.
                        foreach (var vk in lr.EMVPublicKeys)
                        {
                            if (vk.DataSent == false && vk.waitForResponse == false)
                            {
                                Thread.Sleep(500);
                                r.s.Increase();

                                var lrpropki = r.logicalReaders!.Find(f => f.readerId == lr.readerId)!;

                                //sometimes blank entries are created in this list for each cycle thru.  Might just step thru them, they should be null, so flag in the search if found and not null
                                var pke = lrpropki.EMVPublicKeys.Find(ef => ef.Rid == vk.Rid)!;

                                List<object> keydetails = new();
                                foreach (var nextvk in pke.Keys)
                                {
                                    // Each key definition is copied into an anonymous object with
                                    // six fields, and the list goes to the command builder along
                                    // with the Rid.
                                    var keyDefinition = new
                                    {
                                        SignAlgorithm = nextvk.SignAlgorithm,
                                        Exponent = nextvk.Exponent,
                                        Modulus = nextvk.Modulus,
                                        Number = nextvk.Number,
                                        HashAlgorithm = nextvk.HashAlgorithm,
                                        HashValue = nextvk.HashValue,
                                    };
                                    keydetails.Add(keyDefinition);
                                }

                                buf = ConexxusCommands.BuildDownloadApplicationPublicKeysCommand(lr.readerId, r.s.CurValue, keydetails, vk.Rid!);
                                // The command's CurValue is stored as the key's sequence so that
                                // DownloadApplicationPublicKeysResponse can find it.
                                // waitForResponse keeps the key from being sent twice.
                                pke.sequence = r.s.CurValue;
                                pke.waitForResponse = true;
                                xmlOut.Enqueue(buf);
                            }
                        }
                        //did enqueue one, lets leave the rest until next time streams a command in
                        if (xmlOut.Count > 0)
                            return xmlOut;
                    }
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        foreach (var apl in lr.EMVApplications)
                        {
                            // Same pattern for applications: every unsent application of the first
                            // reader that has any is sent, and its sequence and waitForResponse
                            // are set for the answer to match.
                            if (apl.DataSent == false && apl.waitForResponse == false)
                            {
                                Thread.Sleep(500);
                                r.s.Increase();

                                var lrpropa = r.logicalReaders.Find(f => f.readerId == lr.readerId)!;
                                var application = lrpropa.EMVApplications.Find(ef => ef.ID == apl.ID)!;

                                // The application's stored ApprovalAmount, set from the preset
                                // amount by PrepareAPPs, goes with it. emvIndex carries the same
                                // CurValue as the command.
                                var downloadApplication = new
                                {
                                    Name = apl.Name,
                                    Rid = apl.Rid,
                                    Pix = apl.Pix,
                                    Version = apl.Version,
                                    TACDefault = apl.TerminalActionCodeDefault,
                                    TACDenial = apl.TerminalActionCodeDenial,
                                    TACOnline = apl.TerminalActionCodeOnline,
                                    SelectionIndicator = apl.SelectionIndicator,
                                    DDOL = apl.DDOL,
                                    TDOL = apl.TDOL,
                                    FloorLimit = apl.FloorLimit,
                                    ThresholdValue = apl.ThresholdValue,
                                    TargetPercentage = apl.TargetPercentage,
                                    MaxPercentage = apl.MaxTargetPercentage,
                                    PinBypass = apl.PinBypass,
                                    TermCap = apl.TerminalCapability,
                                    ApprovalAmount = apl.ApprovalAmount,
                                    emvIndex = r.s.CurValue
                                };

                                buf = ConexxusCommands.BuildDownloadApplicationCommand(lr.readerId, r.s.CurValue, downloadApplication);
                                application.sequence = r.s.CurValue;
                                application.waitForResponse = true;
                                xmlOut.Enqueue(buf);
                            }
                        }

                        //did enqueue one, lets leave the rest until next time streams a command in
                        if (xmlOut.Count > 0)
                            return xmlOut;
                    }
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (lr.readerModel != ReaderModel.BENNETT)
                        {
                            // Non-ReaderModel.BENNETT readers are asked while GetHierarchies is
                            // set. Any security module response clears it.
                            if (lr.GetHierarchies)
                            {
                                Thread.Sleep(200);
                                r.s.Increase();
                                r.waitOnResponse = true;
                                buf = ConexxusCommands.BuildGetSupportedKeyHierarchiesCommand(lr.readerId, r.s.CurValue);
                                xmlOut.Enqueue(buf);
                            }
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                //BENNETT REQUIRES PROMPTS IMMEDIATELY BEFORE START - keyfob
                try
                {
                    // ReaderModel.BENNETT readers wait here until every application is marked
                    // sent. Until then the step returns an empty queue, which leaves isStartingUp
                    // set and, with waitOnResponse untouched, repeats on the next pass.
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (lr.readerModel == ReaderModel.BENNETT)
                        {
                            if (!lr.EMVCOMPLETE)
                            {
                                // Checked per reader before anything is sent, so one reader with
                                // an unsent application holds back the rest of startup for the
                                // whole device.
                                bool found = lr.EMVApplications.Any(e => e.DataSent == false);
                                if (found)
                                {
                                    return xmlOut;//returns emptyxml
                                }

                                var lrpro = r.logicalReaders!.Find(f => f.readerId == lr.readerId)!;
                                var pro = lrpro.PromptList!.Find(ef => ef.PromptId == 101)!;
                                pro.Sent = true;

                                Thread.Sleep(200);
                                r.waitOnResponse = true;
                                r.s.Increase();

                                buf = ConexxusCommands.BuildSetPromptDetailsCommand(lr.readerId, r.s.CurValue, 101, "en", pro.PromptText, pro.Description);
                                xmlOut.Enqueue(buf);

                                DisplayPrompts p = new();
                                // The prompt with text EMV LOADING COMPLETE is shown if it exists.
                                // EMVCOMPLETE is set only then; without that prompt, the details
                                // upload above repeats on each call.
                                p = lr.PromptList!.Find(m => m.PromptText == "EMV LOADING COMPLETE")!;
                                if (p != null)
                                {
                                    r.s.Increase();
                                    xmlOut.Enqueue(ConexxusCommands.BuildDisplayPromptCommand(lr.readerId, r.s.CurValue, p.PromptId, false));

                                    lr.EMVCOMPLETE = true;
                                }
                            }
                        }
                    }

                    //during emv loading the prompt, only BENNETT readers require this TYPE of prompts - these isnt thoroughly documented anywhere but works apparently
                    //on other devices because the defaults can be used by the application.
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        if (lr.readerModel == ReaderModel.BENNETT)
                        {
                            if (!lr.EMVCOMPLETE)
                            {
                                // Runs for ReaderModel.BENNETT readers before EMVCOMPLETE while
                                // DEBUG_CHIP_DEACTIVATE_CHECK is set; a DeactivateChipCardResponse
                                // clears the flag.
                                if (lr.DEBUG_CHIP_DEACTIVATE_CHECK)
                                {
                                    Thread.Sleep(200);
                                    r.s.Increase();
                                    r.waitOnResponse = true;
                                    buf = ConexxusCommands.BuildDeactivateChipCardCommand(lr.readerId, r.s.CurValue, true);
                                    xmlOut.Enqueue(buf);
                                }
                            }
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        {
                            // Any reader whose chip reader is not marked open gets an open command
                            // with false and the MEDIUM timeout, whatever its model.
                            if (!lr.EMVOpen)
                            {
                                Thread.Sleep(200);
                                r.s.Increase();
                                r.waitOnResponse = true;
                                buf = ConexxusCommands.BuildOpenChipCardReaderCommand(lr.readerId, r.s.CurValue, false, (int)TerminalTimeoutSetting.MEDIUM);  //becareful with automatic contactless stuff we dont have support missing detection
                                xmlOut.Enqueue(buf);
                            }
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }

                try
                {
                    foreach (var lr in reader.logicalReaders!)
                    {
                        // Prompt 1 is shown once per reader. StartMessageSent is set when the
                        // command is queued.
                        if (!lr.StartMessageSent)
                        {
                            Thread.Sleep(200);
                            r.waitOnResponse = true;
                            r.s.Increase();
                            buf = ConexxusCommands.BuildDisplayPromptCommand(lr.readerId, r.s.CurValue, 1, false);

                            var lrpro = r.logicalReaders!.Find(f => f.readerId == lr.readerId)!;
                            lrpro.StartMessageSent = true;

                            xmlOut.Enqueue(buf);
                        }
                    }
                    //did enqueue one, lets leave the rest until next time streams a command in
                    if (xmlOut.Count > 0)
                        return xmlOut;
                }
                catch { }


                // Reached only when no step queued anything. From then on, the handler polls the
                // command queues and stops calling CheckStartup.
                r.isStartingUp = false;
                return xmlOut; //empty
            }
        }

        /// <summary>
        /// Loads EMV keys, applications and AID filters from the JSON file into every logical
        /// reader. It appends to the lists that CheckStartup later uploads. The file is parsed
        /// again for each reader. Until logical readers are known it does nothing and leaves
        /// EMV_Pending set, so the handler tries again; after loading it clears EMV_Pending. It
        /// returns true in both cases.
        /// </summary>
        private bool PrepareAPPs(ReaderDevice reader)
        {
            if (reader.logicalFound == true)
            {
                string jsonkeyout = string.Empty;

                if (File.Exists(EMVpublickeysFile))
                {
                    jsonkeyout = File.ReadAllText(EMVpublickeysFile);
                }
                foreach (var lr in reader.logicalReaders!)
                {
                    // Parsed once per reader, so each reader gets its own objects rather than
                    // shared ones.
                    var json = JObject.Parse(jsonkeyout);

                    foreach (var publickey in json["PublicKeys"]!)
                    {
                        // r is found by the same id as lr, so with unique ids the entries are
                        // added to lr itself.
                        var r = reader.logicalReaders!.Find(f => f.readerId == lr.readerId)!;

                        EMVPublicKeys a = new();
                        a.Rid = (string)publickey["Rid"]!;

                        var keydesc = publickey["KeyDefinitions"];
                        foreach (var kd in keydesc!)
                        {
                            Keydefinitions d = new();
                            d.SignAlgorithm = (string)kd["SignAlgorithm"]!;
                            d.Exponent = (string)kd["Exponent"]!;
                            d.Modulus = (string)kd["Modulus"]!;
                            d.Number = (string)kd["Number"]!;
                            d.HashAlgorithm = (string)kd["HashAlgorithm"]!;
                            d.HashValue = (string)kd["HashValue"]!;
                            a.Keys.Add(d);
                        }

                        r.EMVPublicKeys.Add(a);
                    }

                    // IDs are numbered from 1 in file order for each reader. CheckStartup and the
                    // sendemvdata command find applications by this ID.
                    int aidIndex = 1;
                    foreach (var apd in json["APPLICATION_DATA"]!)
                    {
                        var r = reader.logicalReaders!.Find(f => f.readerId == lr.readerId)!;

                        EMVApplications a = new();
                        a.ID = aidIndex;
                        a.Name = (string)apd["Name"]!;
                        a.Rid = (string)apd["Rid"]!;
                        a.Pix = (string)apd["Pix"]!;
                        a.Version = (string)apd["Version"]!;
                        a.TerminalActionCodeDefault = (string)apd["TACDefault"]!;
                        a.TerminalActionCodeDenial = (string)apd["TACDenial"]!;
                        a.TerminalActionCodeOnline = (string)apd["TACOnline"]!;
                        a.SelectionIndicator = (string)apd["SelectionIndicator"]!;
                        a.DDOL = (string)apd["DDOL"]!;
                        a.TDOL = (string)apd["TDOL"]!;
                        a.FloorLimit = (string)apd["FloorLimit"]!;
                        a.ThresholdValue = (string)apd["ThresholdValue"]!;
                        a.TargetPercentage = (string)apd["TargetPercentage"]!;
                        a.MaxTargetPercentage = (string)apd["MaxPercentage"]!;
                        // PinBypass takes the JSON token's text in lower case, so a JSON true
                        // becomes the string true.
                        a.PinBypass = apd["PinBypass"]!.ToString().ToLower();
                        a.TerminalCapability = (string)apd["TermCap"]!;

                        // Each application gets the device's preset amount padded to 12 digits at
                        // load time. A later change of presetAmount does not update applications
                        // already loaded.
                        a.ApprovalAmount = reader.presetAmount.ToString().PadLeft(12, '0');

                        r.EMVApplications.Add(a);
                        aidIndex++;
                    }

                    //Neither Porche nor LilyPad do a good job of filtering out the available AID's that we have setup for EMV in EMV Applications.
                    //So this is a section that will be used to filter the AIDS returned by these devices when parsing AIDCandidates responses.
                    // NOTE: LilyPad has a max AID number... upload more than 25 can crash its EMV Chip. 25 because 25 is num allowable in its I80 SoftKeys
                    foreach (var ldata in json["RemoteAIDData"]!)
                    {
                        var r = reader.logicalReaders!.Find(f => f.readerId == lr.readerId)!;

                        // Each RemoteAIDData entry adds an AID and its soft key label to the
                        // reader's RemoteAIDFilter.
                        RemoteAIDFilter a = new();
                        a.AID = (string)ldata["AID"]!;
                        a.SoftkeyLabel = (string)ldata["SoftkeyLabel"]!;
                        r.RemoteAIDFilter.Add(a);
                        aidIndex++;
                    }
                }
                // Cleared only after every reader is loaded. An exception partway through leaves
                // it set, and the next call appends again.
                reader.EMV_Pending = false;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Appends every prompt from the prompts file to each logical reader's PromptList with Sent
        /// false, so that CheckStartup's prompt step uploads them with SetPromptDetails. Nothing
        /// happens until logical readers are known; after loading, PromptListLoaded is set. It
        /// returns true in both cases.
        /// </summary>
        private bool PreparePrompts(ReaderDevice reader)
        {
            if (reader.logicalFound == true)
            {
                string jsonkeyout = string.Empty;

                if (File.Exists(PromptsFile))
                {
                    jsonkeyout = File.ReadAllText(PromptsFile);
                }
                foreach (var lr in reader.logicalReaders!)
                {
                    // Parsed once per reader, as in PrepareAPPs.
                    var json = JObject.Parse(jsonkeyout);
                    foreach (var preptdPrompt in json["Prompts"]!)
                    {
                        var r = reader.logicalReaders!.Find(f => f.readerId == lr.readerId)!;

                        DisplayPrompts p = new();
                        // The ID text goes through Utils.ParseInt; Text and Description are copied
                        // as they are.
                        p.PromptId = Utils.ParseInt((string)preptdPrompt["ID"]!);
                        p.PromptText = (string)preptdPrompt["Text"]!;
                        p.Description = (string)preptdPrompt["Description"]!;
                        p.Sent = false;

                        r.PromptList!.Add(p);
                    }
                }
                // Set only on the path that loaded prompts.
                reader.PromptListLoaded = true;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Drains each logical reader's command queue and turns the commands into device messages,
        /// calling Increase on reader.s before each message it builds. Some commands only change
        /// stored state, such as print headers, footers and soft key texts. displaydata commands
        /// that cannot be done yet are put back after the drain, so they come up on the next pass.
        /// If anything throws, the command being handled is lost. The messages built so far are
        /// still returned, and deferred commands go back to the queue of the reader in hand.
        /// </summary>
        private Queue<string> PollCommandQue(ReaderDevice reader)
        {
            Queue<string> xmlOut = new();
            // Kept outside the try so the catch can put deferred commands back on the reader being
            // handled.
            Reader r = null!;
            List<GeneralReaderCommand> pendingcmds = new();
            try
            {
                string buf = "";
                foreach (var fx in reader.logicalReaders!)
                {
                    // r is the first logical reader with this readerId. Commands are taken from
                    // fx, and deferred ones go back on r; with unique ids both are the same
                    // reader.
                    r = reader.logicalReaders!.Find(f => f.readerId == fx.readerId)!;

                    if (r != null) //if the specific reader is not yet established, the ENTIRE message q for the system on this given ip is blocked
                    {
                        // Deferred commands are held in pendingcmds until after the drain, so this
                        // loop does not take them again straight away.
                        while (fx.Commands.Count > 0)
                        {
                            GeneralReaderCommand c = null!;
                            fx.Commands.TryDequeue(out c!);

                            switch (c.type)
                            {
                                case GeneralReaderCommand.CommandType.beepercontrol:
                                    {
                                        reader.s.Increase();
                                        // beepDurationMs comes from the command; the other two
                                        // arguments are fixed at 500 and 1.
                                        xmlOut.Enqueue(ConexxusCommands.BuildBeepCommand(r.readerId, reader.s.CurValue, c.settings.beepDurationMs, 500, 1));
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.displaydata:
                                    {
                                        var str = c.settings.displayString;

                                        reader.s.Increase();

                                        DisplayPrompts p = new();
                                        // Looked up by exact prompt text. Increase has already
                                        // been called, even if the command is deferred below.
                                        p = r.PromptList!.Find(m => m.PromptText == str)!;
                                        if (r.PendingRemoveCard)
                                        {
                                            // While a card removal is pending and the card is
                                            // still in, the command waits. Once the position reads
                                            // NoCard, the flag is cleared and the prompt goes out.
                                            if (r.EMVPosition != "NoCard")
                                            {
                                                //wait for card removal before trying to send a new prompt, we need to do this
                                                //or the message will just get lost as it is in flight
                                                pendingcmds.Add(c);
                                                break;
                                            }
                                            else
                                            {
                                                //pos is no card
                                                r.PendingRemoveCard = false;
                                            }
                                        }

                                        if (p != null)
                                        {
                                            xmlOut.Enqueue(ConexxusCommands.BuildDisplayPromptCommand(r.readerId, reader.s.CurValue, p.PromptId, false));
                                        }
                                        else
                                        {
                                            // Text with no matching prompt gets a new ID one above
                                            // the highest in the list, or 1 for an empty list,
                                            // since Max over nullable IDs gives null there. With
                                            // IDs 1 to 12, the new one is 13.
                                            var num = r.PromptList!.Max(m => m.PromptId);
                                            var nxtnum = num.HasValue ? num.Value + 1 : 1;

                                            xmlOut.Enqueue(ConexxusCommands.BuildSetPromptDetailsCommand(r.readerId, reader.s.CurValue, nxtnum, "en", str, str));
                                            r.PromptList.Add(new DisplayPrompts { PromptId = nxtnum, PromptText = str, Description = str, Sent = true });

                                            reader.s.Increase();
                                            // The prompt list is read again with a second
                                            // Increase, and the command is re-queued, so a later
                                            // pass finds the prompt by its text and displays it.
                                            xmlOut.Enqueue(ConexxusCommands.BuildGetPromptListCommand(r.readerId, reader.s.CurValue, "en"));

                                            //this is a bit of a hack... we lost track of prompts after device disconnect and reconnect because we use "sent" as a way to ensure we only send new ones
                                            // in this repull we test to see which prompts to send by ensuring the array in our local software matches the reader state exactly.
                                            pendingcmds.Add(c);
                                        }

                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.keyentrytype:
                                    {
                                        // keyentrytype handles three entry types; any other type
                                        // queues nothing.
                                        int reader_ = r.readerId;
                                        int KeyEntry_type = c.settings.keyEntry_type;
                                        switch (KeyEntry_type)
                                        {
                                            case (int)KeypadEntryType.NumericWithProtection:
                                            case (int)KeypadEntryType.SecureNumeric:
                                                {
                                                    int KeyEntry_securePromptID = c.settings.keyEntry_securePromptID;
                                                    int KeyEntry_spMin = c.settings.keyEntry_spMin;
                                                    int KeyEntry_spMax = c.settings.keyEntry_spMax;
                                                    bool KeyEntry_Encrypt = false;

                                                    if (KeyEntry_type == (int)KeypadEntryType.SecureNumeric)
                                                    {
                                                        KeyEntry_Encrypt = true;
                                                    }

                                                    // Prompt IDs are remapped only for device types
                                                    // containing WAYNE; see TranslateSecurePromptID.
                                                    KeyEntry_securePromptID = TranslateSecurePromptID(KeyEntry_securePromptID, r.DeviceType);

                                                    // NumericWithProtection sends the Unencrypted input
                                                    // mode and SecureNumeric sends Encrypted. Both use
                                                    // Numeric entry with the command's minimum and
                                                    // maximum lengths and its PANforPIN value.
                                                    var InputMode = "Unencrypted";
                                                    if (KeyEntry_Encrypt)
                                                    {
                                                        InputMode = "Encrypted";
                                                    }

                                                    reader.s.Increase();
                                                    xmlOut.Enqueue(ConexxusCommands.BuildDisplaySecurePromptCommand(reader_, reader.s.CurValue, KeyEntry_securePromptID, "en", InputMode, "Numeric", KeyEntry_spMin, KeyEntry_spMax, false, false, c.settings.PANforPIN));
                                                    break;
                                                }

                                            case (int)KeypadEntryType.EnableFunctionKeys:  //FunctionKeysCnt
                                                {
                                                    // Enables the function keys with the texts stored by
                                                    // earlier softkeydata SET commands; empty slots are
                                                    // left out.
                                                    var skl = GetFunctionKeys(r);
                                                    reader.s.Increase();
                                                    xmlOut.Enqueue(ConexxusCommands.BuildEnableFunctionKeysCommand(reader_, reader.s.CurValue, skl, false, (int)TerminalTimeoutSetting.MEDIUM, false));
                                                    break;
                                                }
                                        }

                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.printoutput:
                                    {
                                        var prnOut = c.settings.printBuffer;
                                        var prnJob = c.settings.printJob;

                                        // PrintBody is replaced for every job type, H and F
                                        // included, before the switch.
                                        r.PrintBody = c.settings.printBuffer;

                                        switch (prnJob)
                                        {
                                            // An R job prints the stored header, this body and the
                                            // stored footer, joined by newlines. The header and
                                            // footer come from earlier H and F jobs on this
                                            // reader.
                                            case 'R':
                                                {
                                                    prnOut = r.PrintHeader + Environment.NewLine;
                                                    prnOut += r.PrintBody + Environment.NewLine;
                                                    prnOut += r.PrintFooter;

                                                    reader.s.Increase();
                                                    xmlOut.Enqueue(ConexxusCommands.BuildPrinterPrintCommand(r.readerId, reader.s.CurValue, prnOut, "Left", true, true, false));
                                                    break;
                                                }
                                            // H and F jobs only store text and send nothing, so
                                            // they must come before the R job that uses them.
                                            case 'H':
                                                {
                                                    r.PrintHeader = prnOut;
                                                    break;
                                                }
                                            case 'F':
                                                {
                                                    r.PrintFooter = prnOut;
                                                    break;
                                                }
                                        }

                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.softkeydata:
                                    {
                                        {
                                            switch (c.settings.softkeyaction)
                                            {
                                                case SoftKeyAction.SET:
                                                    {
                                                        int skId = c.settings.softkeyID;
                                                        string skstr = c.settings.softkeyString;
                                                        // IDs 1 to 8 are stored at index ID minus 1 in a
                                                        // 10-slot array created on first use; other IDs are
                                                        // ignored. SET only stores the text, and ON_USENEW
                                                        // sends it.
                                                        if (skId > 0 && skId < 9)
                                                        {
                                                            if (r.SoftKeyStrings == null)
                                                            {
                                                                r.SoftKeyStrings = new string[10];
                                                            }

                                                            r.SoftKeyStrings[skId - 1] = skstr;
                                                        }

                                                        break;
                                                    }
                                                case SoftKeyAction.CLR:
                                                    {
                                                        if (r.SoftKeyStrings != null)
                                                        {
                                                            // CLR blanks every slot, and GetFunctionKeys skips
                                                            // blank slots.
                                                            for (int xy = 0; xy < r.SoftKeyStrings.Length; xy++)
                                                            {
                                                                r.SoftKeyStrings[xy] = "";

                                                            }
                                                        }
                                                        break;
                                                    }

                                                case SoftKeyAction.OFF:
                                                    {
                                                        // OFF disables the keys without touching the stored
                                                        // texts, so ON_USENEW can bring them back.
                                                        reader.s.Increase();
                                                        xmlOut.Enqueue(ConexxusCommands.BuildDisableFunctionKeysCommand(r.readerId, reader.s.CurValue, false, (int)TerminalTimeoutSetting.MEDIUM, false));
                                                        break;
                                                    }
                                                case SoftKeyAction.ON_USENEW:
                                                    {
                                                        // ON_USENEW sends whatever the slots hold now,
                                                        // including texts set since the last enable.
                                                        var SKL = GetFunctionKeys(r);
                                                        reader.s.Increase();
                                                        xmlOut.Enqueue(ConexxusCommands.BuildEnableFunctionKeysCommand(r.readerId, reader.s.CurValue, SKL, false, (int)TerminalTimeoutSetting.MEDIUM, false));
                                                        break;
                                                    }
                                            }
                                            break;
                                        }
                                    }
                                case GeneralReaderCommand.CommandType.barcodecontrol:
                                    {
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.emv_continuetransaction:
                                    {
                                        reader.s.Increase();
                                        // Answers the device's online approval request; the
                                        // command carries only the reader id and CurValue.
                                        xmlOut.Enqueue(ConexxusCommands.BuildContinueTransactionCommand(r.readerId, reader.s.CurValue));
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.emv_completetransaction:
                                    {
                                        reader.s.Increase();
                                        // The other answer to an online approval request, again
                                        // carrying only the reader id and CurValue.
                                        xmlOut.Enqueue(ConexxusCommands.BuildCompleteOnlineTransactionCommand(r.readerId, reader.s.CurValue));
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.apdurequest:
                                    {
                                        var capdu = c.settings.CAPDU;
                                        reader.s.Increase();
                                        // CurValue is saved in EMV_RAPDU_seq, so the
                                        // ChipCardProcessAPDUResponse with the same SequenceNumber
                                        // is the only one passed on to Program.GRM.
                                        r.EMV_RAPDU = capdu;
                                        r.EMV_RAPDU_seq = reader.s.CurValue;
                                        xmlOut.Enqueue(ConexxusCommands.BuildChipCardProcessAPDUCommand(r.readerId, reader.s.CurValue, capdu));
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.validatepinblock:
                                    {
                                        var pblk = c.settings.PINBlock;
                                        reader.s.Increase();
                                        // The answer comes back as a ValidatePINBlockResponse and
                                        // is queued as a PIN entry with its success flag.
                                        xmlOut.Enqueue(ConexxusCommands.BuildValidatePINBlockCommand(r.readerId, reader.s.CurValue, pblk));
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.preloaddisplaymessage:
                                    {
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.chipcardcommand:
                                    {
                                        // Enabling happens only while EMVPosition is NoCard;
                                        // otherwise the command is dropped, not deferred. EMVOpen
                                        // is set when the command is built, before any answer.
                                        if (c.settings.ChipCardEnable == true)
                                        {
                                            //must only be called when not inserted
                                            if (r.EMVPosition == "NoCard")
                                            {
                                                reader.s.Increase();
                                                r.EMVOpen = true;
                                                if (r.readerModel == ReaderModel.BENNETT)
                                                {
                                                    xmlOut.Enqueue(ConexxusCommands.BuildOpenChipCardReaderCommand(r.readerId, reader.s.CurValue, true, (int)TerminalTimeoutSetting.MEDIUM));
                                                }
                                                else
                                                {
                                                    xmlOut.Enqueue(ConexxusCommands.BuildOpenChipCardReaderCommand(r.readerId, reader.s.CurValue, false, (int)TerminalTimeoutSetting.MEDIUM));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Disabling sends the close command whatever the card
                                            // position, and EMVOpen is cleared straight away.
                                            reader.s.Increase();
                                            r.EMVOpen = false;
                                            xmlOut.Enqueue(ConexxusCommands.BuildCloseChipReaderCommand(r.readerId, reader.s.CurValue));
                                        }

                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.setemvappdata:
                                    {
                                        StoreEMVAppData(c.settings.EmvAppData);
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.setemvpublickey:
                                    {
                                        StoreEMVPublicKey(c.settings.EmvPublicKey);
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.pinprompt:
                                    {
                                        int PPreaderIdx = r.readerId;
                                        int PPKeyEntry_spMin = c.settings.keyEntry_spMin;
                                        int PPKeyEntry_spMax = c.settings.keyEntry_spMax;
                                        bool PPKeyEntry_Encrypt = c.settings.keyEntry_Encrypt;

                                        var PPInputMode = "Unencrypted"; //identifies secure or nonsecure entry
                                        if (PPKeyEntry_Encrypt)
                                        {
                                            PPInputMode = "Encrypted";
                                        }

                                        // The PIN prompt always starts from secure prompt ID 44,
                                        // remapped for device types containing WAYNE.
                                        var KeyEntry_securePromptID = TranslateSecurePromptID(44, r.DeviceType);
                                        reader.s.Increase();
                                        xmlOut.Enqueue(ConexxusCommands.BuildDisplaySecurePromptCommand(PPreaderIdx, reader.s.CurValue, KeyEntry_securePromptID, "en", PPInputMode, "Numeric", PPKeyEntry_spMin, PPKeyEntry_spMax, false, false, c.settings.PANforPIN));
                                        break;
                                    }

                                case GeneralReaderCommand.CommandType.sendemvdata:
                                    {
                                        //this is basically a bypass on the startup build process to process these immediately
                                        var apps = r.EMVApplications;
                                        foreach (var app in apps)
                                        {
                                            // Every application of this reader is marked unsent,
                                            // and isStartingUp is set on this logical Reader.
                                            var x = r.EMVApplications.Find(a => a.ID == app.ID);
                                            x!.DataSent = false;
                                        }

                                        r.isStartingUp = true;
                                        break;
                                    }
                            }
                        }

                        // Put back after the drain so that the next call sees them again.
                        foreach (var pendingcmd in pendingcmds)
                            r.Commands.Enqueue(pendingcmd);
                        pendingcmds = new();
                    }
                }

                return xmlOut;
            }
            catch (Exception ex)
            {
                // the failing command is dropped; what was built goes out, the commands put off and those still queued go on the next pass
                Utils.LogMsg("PollCommandQue", reader.logfile, ex, 0, null, true, true, 25, General.version);
                // The reader in r when the error occurred gets the deferred commands back.
                // Commands still queued on other readers stay for the next pass.
                foreach (var pendingcmd in pendingcmds)
                    r.Commands.Enqueue(pendingcmd);
                return xmlOut;
            }
        }

        private void StoreEMVPublicKey(object emvAppData)
        {
        }

        private void StoreEMVAppData(object emvAppData)
        {
        }

        /// <summary>
        /// Builds the soft key list from SoftKeyStrings. Each non-empty slot i becomes an entry
        /// with KeyNumber and EntryId both equal to i plus 1, and the slot text as Response. Slots
        /// 0 and 2 holding Yes and No give entries 1 and 3. A null array gives an empty list.
        /// </summary>
        private List<object> GetFunctionKeys(Reader r)
        {
            List<object> SKL = new();
            for (int i = 0; i < (r.SoftKeyStrings?.Length ?? 0); i++)
            {
                // The loop bound uses ?. on the array, so SoftKeyStrings is read here only while
                // it is not null.
                string? t = r.SoftKeyStrings[i];
                if (t != null)
                {
                    if (t.Length > 0)
                    {
                        var tmpskl = new
                        {
                            KeyNumber = i + 1,
                            EntryId = i + 1,
                            Response = t
                        };
                        SKL.Add(tmpskl);
                    }
                }
            }

            return SKL;
        }

        /// <summary>
        /// For device types whose uppercase text contains WAYNE, maps the listed prompt IDs to
        /// SecurePromptID values or, in two cases, to fixed numbers. Some pairs map to the same
        /// value, as 19 and 59 do, and 1 and 65. Any other device type, or an unlisted ID, is
        /// returned unchanged.
        /// </summary>
        private int TranslateSecurePromptID(int promptid, string modelType)
        {
            //* get wayne dart pumps to use new prompts instead of legacy dual prompts
            if (modelType.ToUpper().Contains("WAYNE"))
            {
                switch (promptid)
                {
                    case 75: return (int)SecurePromptID.PromptID_CARDWASH_PURCHASE_OPTIONS;
                    case 76: return (int)SecurePromptID.PromptID_UNUSED_SECURE_76;
                    case 77: return (int)SecurePromptID.PromptID_UNUSED_SECURE_77;
                    case 78: return (int)SecurePromptID.PromptID_SYSTEM_TESTING;
                    case 79: return (int)SecurePromptID.PromptID_WAYNE_PIN_TEST;
                    case 44: return (int)SecurePromptID.PromptID_KEYPAD_PIN;
                    case 40: return (int)SecurePromptID.PromptID_PROVIDE_DRIVERS_LICENSE_OR_CREDIT_CARD;
                    case 60: return (int)SecurePromptID.PromptID_BUSINESS_NUMBER;
                    case 80: return (int)SecurePromptID.PromptID_PLEASE_WAIT;
                    case 58: return (int)SecurePromptID.PromptID_PLEASE_WAIT_OR_TYPE_KEYPAD_ID;
                    case 81: return (int)SecurePromptID.PromptID_USE_CREDIT_TO_CONTINUE;
                    case 56: return (int)SecurePromptID.PromptID_USE_MONEY_CARD_TO_CONTINUE;
                    case 82: return (int)SecurePromptID.PromptID_USE_CREDIT_OR_MONEY_TO_CONTINUE;
                    case 83: return (int)SecurePromptID.PromptID_PLEASE_WAIT_OR_TYPE_KEYPAD_ID_1;
                    case 57: return (int)SecurePromptID.PromptID_TAKE_RECEIPT;
                    case 27: return (int)SecurePromptID.PromptID_TAKE_RECEIPT_TO_CASHIER;
                    case 68: return (int)SecurePromptID.PromptID_NEED_ASSISTANCE;
                    case 45: return (int)SecurePromptID.PromptID_PLEASE_REMIND_CASHIER_TO_ARM_PUMP;
                    case 84: return (int)SecurePromptID.PromptID_TOLL_FRAUD_WARNING;
                    case 85: return (int)SecurePromptID.PromptID_WASH_CUSTOMER_OPTION;
                    case 86: return (int)SecurePromptID.PromptID_WAYNE_50_SERIES_PROMPT;
                    case 20: return (int)SecurePromptID.PromptID_DUAL_IT4_DECLINED;
                    case 66: return (int)SecurePromptID.PromptID_DUAL_IT2_PROCESSING;
                    case 19:
                    case 59: return (int)SecurePromptID.PromptID_DUAL_IT2_RECEIVING;
                    case 69: return (int)SecurePromptID.PromptID_PROVIDE_ZIP_CODE;
                    case 5: return (int)SecurePromptID.PromptID_PROVIDE_POSTAL_CODE;
                    case 87: return (int)SecurePromptID.PromptID_ENTER_POSTAL_CODE_PRESS_ENTER;
                    case 88: return (int)SecurePromptID.PromptID_WAIT_OR_ENTER_KEYPAD_ID;
                    // This case and case 90 return fixed numbers instead of SecurePromptID
                    // members.
                    case 89: return 69;
                    case 1:
                    case 65: return (int)SecurePromptID.PromptID_PROVIDE_ATTENDANT_KEYPAD_ID;
                    case 90: return 72;
                    case 91: return (int)SecurePromptID.PromptID_ENTER_DRIVERS_LICENSE_PRESS_ENTER;
                    case 92: return (int)SecurePromptID.PromptID_USE_BUILD_INEXPENSIVE_CAR_WASH;
                }
            }

            return promptid;
        }

        /// <summary>
        /// Maps the device's symbology text to BarcodeType without regard to case by uppercasing it
        /// first. Unlisted names give BarcodeType.UNKNOWN.
        /// </summary>
        public BarcodeType GetBarcodeSymbologyEnum(string typestr)
        {
            switch (typestr.ToUpper())
            {
                case "CODABAR":
                    return BarcodeType.CodaBar;
                case "CODE128":
                    return BarcodeType.Code128;
                case "CODE39":
                    return BarcodeType.Code39;
                case "CODE93":
                    return BarcodeType.Code93;
                case "EAN_8":
                    return BarcodeType.EAN_8;
                case "EAN_8S":
                    return BarcodeType.EAN_8S;
                case "EAN_13":
                    return BarcodeType.EAN_13;
                case "EAN_13S":
                    return BarcodeType.EAN_13S;
                case "EAN_128":
                    return BarcodeType.EAN_128;
                case "ITF":
                    return BarcodeType.ITF;
                case "JAN_8":
                    return BarcodeType.JAN_8;
                case "JAN_13":
                    return BarcodeType.JAN_13;
                case "OCRA":
                    return BarcodeType.OCRa;
                case "OCRB":
                    return BarcodeType.OCRb;
                case "TF":
                    return BarcodeType.TF;
                case "UPC_A":
                    return BarcodeType.UPC_A;
                case "UPC_AS":
                    return BarcodeType.UPC_AS;
                case "UPC_D1":
                    return BarcodeType.UPC_D1;
                case "UPC_D2":
                    return BarcodeType.UPC_D2;
                case "UPC_D3":
                    return BarcodeType.UPC_D3;
                case "UPC_D4":
                    return BarcodeType.UPC_D4;
                case "UPC_D5":
                    return BarcodeType.UPC_D5;
                case "UPC_E":
                    return BarcodeType.UPC_E;
                case "UPC_ES":
                    return BarcodeType.UPC_ES;
                case "CODE128A":
                    return BarcodeType.Code128A;
                case "CODE128B":
                    return BarcodeType.Code128B;
                case "CODE128C":
                    return BarcodeType.Code128C;
                case "INTERLEAVED2_5":
                    return BarcodeType.InterLeaved2_5;
                default:
                    {
                        //unknown symbology
                        return BarcodeType.UNKNOWN;
                    }
            }
        }

        /// <summary>
        /// The result is the character a plus the digit minus one: 1 gives a, and 5 gives e, since
        /// a plus (53 minus 48 minus 1) is a plus 4.
        /// </summary>
        private char GetSoftKeyMapped(char softKeyID)
        {
            //'0' - '9' translates to 'a' - 'j'.
            return (char)('a' + (softKeyID - '0' - 1));
        }
    }
}

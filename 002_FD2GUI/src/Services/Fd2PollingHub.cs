/*
 * Runs one background loop that asks the client for the overall position status and then for each
 * watched position, and passes every non-null reply to subscribers on the Avalonia UI thread.
 * WatchPosition may be called from any thread. The loop copies the watched set under the same lock
 * on each pass, so changes take effect on the next pass. Start and Stop switch the loop on and off
 * through a cancellation token, and Stop also sends empty values to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace FD2GUI.Services
{
    /// <summary>
    /// Polling hub:
    ///  - After connection: GETPOSITIONSTATUS -> update status string
    ///  - Per position: GETSINGELPOSITIONSTATUS|position -> update that slot detail
    /// </summary>
    public sealed class Fd2PollingHub
    {
        private readonly Fd2Client client;
        private CancellationTokenSource? cts;
        /// <summary>
        /// Guards Start and Stop against repeat calls, and is volatile so that a change is seen
        /// across threads.
        /// </summary>
        private volatile bool running;

        public event Action<string>? PositionStatusStringUpdated;
        public event Action<int, string[]>? PositionDetailsUpdated;        // position -> tokens
        
        private readonly HashSet<int> watchedPositions = new();
        private readonly object watchLock = new();

        public Fd2PollingHub(Fd2Client client)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
        }
        
        public void WatchPosition(int position, bool enable)
        {
            lock (watchLock)
            {
                if (enable)
                {
                    watchedPositions.Add(position);
                }
                else
                {
                    watchedPositions.Remove(position);
                }
            }
        }

        public void Start()
        {
            if (running) return;
            running = true;

            cts = new CancellationTokenSource();
            var ct = cts.Token;

            // With 3 watched positions, each pass sends 4 requests, waits 40 ms after each detail
            // request and 1000 ms at the end, so a pass takes at least 1120 ms plus request time.
            _ = Task.Run(async () =>
            {
                await Task.Delay(120, ct).ConfigureAwait(false);

                while (!ct.IsCancellationRequested)
                {
                    // Global summary poll
                    var summary = await client.SendAsync("GETPOSITIONSTATUS", ct).ConfigureAwait(false);
                    if (summary != null)
                    {
                        // The handler is read into a local so that an unsubscribe between the
                        // check and the call cannot make it null.
                        var h = PositionStatusStringUpdated;
                        if (h != null)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() => h(summary));
                        }
                    }

                    // Per-position polls – only the positions someone is watching
                    int[] targets;
                    // The copy is made under the lock so that WatchPosition can change the set
                    // while the awaits below run without the lock.
                    lock (watchLock)
                    {
                        targets = new int[watchedPositions.Count];
                        watchedPositions.CopyTo(targets);
                    }

                    for (int i = 0; i < targets.Length && !ct.IsCancellationRequested; i++)
                    {
                        var pos = targets[i];

                        var detail = await client.SendAsync($"GETSINGELPOSITIONSTATUS|{pos}", ct).ConfigureAwait(false);
                        if (detail != null)
                        {
                            // An empty reply yields a single empty token, not an empty array.
                            var tokens = detail.Split('|');
                            var h = PositionDetailsUpdated;
                            if (h != null)
                            {
                                await Dispatcher.UIThread.InvokeAsync(() => h(pos, tokens));
                            }
                        }

                        await Task.Delay(40, ct).ConfigureAwait(false);
                    }

                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
            }, ct);
        }

        public void Stop()
        {
            if (!running) return;
            running = false;

            // Cancelling ends the loop at its next delay or cancellation check.
            try { cts?.Cancel(); } catch { }
            try { cts?.Dispose(); } catch { }
            cts = null;
            
            int[] positions;
            lock (watchLock)
            {
                positions = new int[watchedPositions.Count];
                watchedPositions.CopyTo(positions);
            }

            var statusHandler = PositionStatusStringUpdated;
            var detailHandler = PositionDetailsUpdated;
            
            // The post is not awaited: subscribers get an empty status and an empty token array
            // for each position watched when Stop was called.
            Dispatcher.UIThread.Post(() =>
            {
                statusHandler?.Invoke(string.Empty);
                
                for (var i = 0; i < positions.Length; i++)
                {
                    detailHandler?.Invoke(positions[i], Array.Empty<string>());
                }
            });
        }

    }
}

/*
 * Keeps one sale-lock state object per dispenser id in a dictionary guarded by one lock.
 * GetOrCreate makes an entry with zeroed readings and all three times set to the given time, and
 * TryGet, Save, Remove and Clear act on the same map. The lock covers only the dictionary:
 * returned states are shared references whose fields are changed without locking, so edits to them
 * are seen by the store without calling Save.
 */
using System;
using System.Collections.Generic;

namespace SOLRENIX.Models.Dispensers
{
    public sealed class KrausSaleLockState
    {
        public DateTime StartedAt { get; set; }
        public DateTime NextSalePollAt { get; set; }
        public DateTime SaleStableSince { get; set; }
        public bool HadAnyRead { get; set; }
        public decimal LastAmt { get; set; }
        public decimal LastVol { get; set; }
        public decimal LastPpu { get; set; }
        public int LastHose { get; set; }
    }

    public sealed class KrausSaleLockStore
    {
        private readonly object gate = new object();
        private readonly Dictionary<int, KrausSaleLockState> items = new Dictionary<int, KrausSaleLockState>();

        public bool TryGet(int dispenserId, out KrausSaleLockState state)
        {
            lock (gate)
            {
                // For a missing id this returns false and state is null.
                return items.TryGetValue(dispenserId, out state);
            }
        }

        public KrausSaleLockState GetOrCreate(int dispenserId, DateTime now)
        {
            lock (gate)
            {
                // An existing entry comes back unchanged, so now is used only when the id is first
                // created.
                if (!items.TryGetValue(dispenserId, out KrausSaleLockState state))
                {
                    state = new KrausSaleLockState
                    {
                        StartedAt = now,
                        SaleStableSince = now,
                        NextSalePollAt = now,
                        HadAnyRead = false,
                        LastAmt = 0,
                        LastVol = 0,
                        LastPpu = 0,
                        LastHose = 0
                    };
                    items[dispenserId] = state;
                }

                return state;
            }
        }

        public void Save(int dispenserId, KrausSaleLockState state)
        {
            lock (gate)
            {
                items[dispenserId] = state;
            }
        }

        public void Remove(int dispenserId)
        {
            lock (gate)
            {
                // A missing id is left alone, so removing twice does nothing the second time.
                if (items.ContainsKey(dispenserId))
                {
                    items.Remove(dispenserId);
                }
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                // References already handed out stay usable but are no longer reachable through
                // the store.
                items.Clear();
            }
        }
    }
}

/*
 * Holds the sale and authorisation details of one pump position for display. Attach subscribes to
 * the hub's detail event and asks the hub to watch this position; Detach undoes both, and
 * attaching to another hub detaches first. Each update for this position copies fields out of a
 * string array by fixed index, turns flag fields into booleans, then raises change notifications
 * for every property at once. Until Detach runs, the hub's event keeps a reference to this object.
 */
using FD2GUI.Services;

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FD2GUI.ViewModels
{
    public sealed class PositionInfoViewModel : INotifyPropertyChanged
    {
        private readonly int position;
        private Fd2PollingHub? hub;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int PositionNumber => position;
        /// <summary>
        /// The private setters raise nothing themselves; OnAllChanged announces all properties
        /// together after each update.
        /// </summary>
        public string SaleAmount { get; private set; }
        public string SaleVolume { get; private set; }
        public string SaleHose { get; private set; }
        public string SaleMOP { get; private set; }
        public string AuthorizedLimit { get; private set; }
        public string AuthorizedMOP { get; private set; }
        public bool LoggedOn { get; private set; }
        public bool Authorized { get; private set; }
        public bool OffHook { get; private set; }
        public bool Armed { get; private set; }
        public bool FuelFlowing { get; private set; }
        public bool DriveAway { get; private set; }
        public bool SaleReady { get; private set; }
        public bool Stopped { get; private set; }

        public PositionInfoViewModel(int position)
        {
            this.position = position;
            SaleAmount = "";
            SaleVolume = "";
            SaleHose = "";
            SaleMOP = "";
            AuthorizedLimit = "";
            // Starts as "Unknown" rather than empty, the same value used when an update carries an
            // empty entry at index 24.
            AuthorizedMOP = "Unknown";
        }

        public void Attach(Fd2PollingHub hub)
        {
            if (hub == null) throw new ArgumentNullException(nameof(hub));
            // Re-attaching first unhooks the previous hub, so this object is subscribed to one hub
            // at most.
            if (this.hub != null) Detach();
            this.hub = hub;
            // subscribe to detailed updates
            this.hub.PositionDetailsUpdated += OnDetailsUpdated;
            // tell hub to keep polling this position
            this.hub.WatchPosition(position, true);
        }

        public void Detach()
        {
            // Safe to call repeatedly or before Attach, because a null hub makes it a no-op.
            if (hub == null) return;
            // stop watching
            hub.WatchPosition(position, false);
            hub.PositionDetailsUpdated -= OnDetailsUpdated;
            hub = null;
        }
        
        private void OnDetailsUpdated(int pos, string[] det)
        {
            // The hub raises this event for every watched position, so updates for other positions
            // are ignored.
            if (pos != position) return;

            // Defensive: ensure we have enough elements.
            if (det == null || det.Length < 16) return;

            // Index -> meaning:
            // 5 => SaleAmount
            // 6 => SaleVolume
            // 3 => AuthorizedLimit
            // 1 => SaleHose
            // 4 => SaleMOP
            // 8 => Armed (flag)
            // 7 => LoggedOn (flag)
            // 13 => Offhook
            // 9 => Authorized (flag)
            // 12 => FuelFlowing
            // 11 => DriveAway
            // 14 => SaleReady
            // 15 => Stopped
            // 24 => AuthorizedMOP (if present)

            // assign strings (strings may be empty)
            SaleAmount = det[5];
            SaleVolume = det[6];
            AuthorizedLimit = det[3];
            SaleHose = det[1];
            SaleMOP = det[4];
            Armed = SafeFlag(det, 8);
            LoggedOn = SafeFlag(det, 7);
            OffHook = SafeFlag(det, 13);
            Authorized = SafeFlag(det, 9);
            FuelFlowing = SafeFlag(det, 12);
            DriveAway = SafeFlag(det, 11);
            SaleReady = SafeFlag(det, 14);
            Stopped = SafeFlag(det, 15);
            // Index 24 is read only when the array has at least 25 entries; shorter updates keep
            // the previous AuthorizedMOP.
            if (det.Length > 24)
            {
                var s = det[24];
                if (string.IsNullOrEmpty(s)) s = "Unknown";
                AuthorizedMOP = s;
            }

            OnAllChanged();
        }

        /// <summary>
        /// A flag is true only when the entry parses as the integer 1, so "1", "01" and " 1 "
        /// count, while "2", "" or null give false; an index past the end is caught and also gives
        /// false.
        /// </summary>
        private static bool SafeFlag(string[] arr, int idx)
        {
            try
            {
                var v = arr[idx];
                if (int.TryParse(v, out int iv)) return iv == 1;
                return v == "1";
            }
            catch { return false; }
        }

        private void OnAllChanged()
        {
            // Raises PropertyChanged for all fourteen properties without comparing old values, so
            // bindings refresh on every update even when nothing changed.
            void N(string n) => OnPropertyChanged(n);
            N(nameof(SaleAmount));
            N(nameof(SaleVolume));
            N(nameof(SaleHose));
            N(nameof(SaleMOP));
            N(nameof(AuthorizedLimit));
            N(nameof(AuthorizedMOP));
            N(nameof(LoggedOn));
            N(nameof(Authorized));
            N(nameof(OffHook));
            N(nameof(Armed));
            N(nameof(FuelFlowing));
            N(nameof(DriveAway));
            N(nameof(SaleReady));
            N(nameof(Stopped));
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

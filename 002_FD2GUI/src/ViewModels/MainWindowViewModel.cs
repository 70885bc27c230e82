/*
 * Drives the main window: it holds 64 position tiles, the connection fields and a status line, and
 * exposes commands that start the controller process, open the configuration tool, and connect or
 * disconnect the TCP client. Connecting is refused until the controller process reports running.
 * After a successful connect, one polling hub is created on first use, subscribed to status
 * strings and started. Each status string the hub raises is mapped character by character onto the
 * tiles. Executable paths picked by the user are saved through the settings service, so later
 * starts skip the picker, and every outcome is reported by replacing StatusText.
 */
using Avalonia.Controls;

using FD2GUI.Services;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FD2GUI.ViewModels
{
    public sealed class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Passed to the polling hub when it is created, so both use the same connection.
        /// </summary>
        private readonly Fd2Client client;
        /// <summary>
        /// Stays null until the first successful connect, then is reused for every later connect;
        /// Disconnect relies on this null check.
        /// </summary>
        private Fd2PollingHub? hub;
        private readonly ObservableCollection<PositionTileViewModel> tiles;
        private readonly SettingsService settings;
        /// <summary>
        /// Two separate instances: this one tracks the controller process, cfgSvc the configuration
        /// tool.
        /// </summary>
        private readonly FdsProcessService fd2Svc;
        private readonly FdsProcessService cfgSvc;

        public event PropertyChangedEventHandler? PropertyChanged;

        public MainWindowViewModel()
        {
            client = new Fd2Client();
            tiles = new ObservableCollection<PositionTileViewModel>();
            // Tiles for positions 1 to 64 are created up front and never added or removed; list
            // index i maps to character i of the status string, so index 0 is position 1.
            for (int i = 1; i <= 64; i++) tiles.Add(new PositionTileViewModel(i));

            settings = new SettingsService();
            fd2Svc = new FdsProcessService();
            cfgSvc = new FdsProcessService();

            ConnectCommand = new RelayCommand(async _ => await ConnectAsync(CancellationToken.None));
            DisconnectCommand = new RelayCommand(_ => Disconnect());

            // The start and config-tool commands expect the owning Window as command parameter,
            // because the file picker needs its StorageProvider.
            StartFd2Command = new RelayCommand(async o => await StartFd2Async(o));
            StopFd2Command = new RelayCommand(_ => StopSolrenix());

            OpenConfigToolCommand = new RelayCommand(async o => await OpenConfigToolAsync(o));
        }

        public ObservableCollection<PositionTileViewModel> Tiles => tiles;
        public Fd2PollingHub? Hub => hub;

        /// <summary>Access to the underlying Fd2Client for advanced callers.</summary>
        public Fd2Client Client => client;

        private string ip = "127.0.0.1";
        public string Ip { get => ip; set { if (ip != value) { ip = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Held as text for binding and converted to an integer only at connect time.
        /// </summary>
        private string port = "9100";
        public string Port { get => port; set { if (port != value) { port = value; OnPropertyChanged(); } } }

        private string statusText = "Disconnected";
        public string StatusText { get => statusText; private set { if (statusText != value) { statusText = value; OnPropertyChanged(); } } }

        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand StartFd2Command { get; }
        public ICommand StopFd2Command { get; }
        public ICommand OpenConfigToolCommand { get; }

        public async Task ConnectAsync(CancellationToken ct)
        {
            
            // The client connect is attempted only while the controller process is running;
            // otherwise only the status changes.
            if (!fd2Svc.IsRunning())
            { 
                StatusText = "Start SOLRENIX first.";
                return; 
            }

            // A non-numeric Port makes Convert.ToInt32 throw, and a failed connect rethrows from
            // the client; either error is shown in StatusText.
            try { await client.ConnectAsync(ip, Convert.ToInt32(port, CultureInfo.InvariantCulture), ct).ConfigureAwait(true); }
            catch (Exception ex) { StatusText = "Connect failed: " + ex.Message; return; }
            StatusText = "Connected";

            // The hub and its event subscription are made only once, so repeated connects add no
            // duplicate handlers and only restart it.
            if (hub == null)
            {
                hub = new Fd2PollingHub(client);
                hub.PositionStatusStringUpdated += ApplyStatusString;
            }

            hub!.Start();
        }

        public void Disconnect()
        {
            // The hub exists only after a successful connect; the status text is reset either way.
            if (hub != null) 
            {
                hub!.Stop();
                client.Disconnect();
            }
            StatusText = "Disconnected";
        }

        public async Task StartFd2Async(object? parameter)
        {
            if (parameter is not Window owner)
            {
                StatusText = "No window for picker";
                return;
            }

            // An empty or whitespace path opens the picker, and a chosen path is saved so the next
            // start uses it directly.
            var path = settings.Current.Fd2Path;

            // Ask once and persist
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "Select SOLRENIX path first.";
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                path = await ExecutablePicker.PickExecutableAsync(owner.StorageProvider, "Select SOLRENIX executable or .app");
                if (string.IsNullOrWhiteSpace(path))
                { 
                    StatusText = "SOLRENIX path not set"; 
                    return; 
                }
                settings.Current.Fd2Path = path;
                settings.Save();
            }

            // StartIfNeededAsync reports success as a bool; on failure its LastError text is
            // appended to the status.
            var ok = await fd2Svc.StartIfNeededAsync(path, requireAdminWindows: false, ct: CancellationToken.None);
            StatusText = ok ? "SOLRENIX running" : "SOLRENIX failed: " + fd2Svc.LastError;
        }

        public void StopSolrenix()
        {
            fd2Svc.StopAll();
            StatusText = "SOLRENIX stopped";
        }

        public async Task OpenConfigToolAsync(object? parameter)
        {
            if (parameter is not Window owner)
            {
                StatusText = "No window for picker";
                return;
            }

            // Same pick-and-save flow as the controller start, but stored under ConfigToolPath and
            // run by the separate cfgSvc.
            var path = settings.Current.ConfigToolPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                path = await ExecutablePicker.PickExecutableAsync(owner.StorageProvider, "Select Config Tool executable or .app");
                if (string.IsNullOrWhiteSpace(path)) 
                { 
                    StatusText = "Config Tool path not set"; 
                    return; 
                }
                settings.Current.ConfigToolPath = path;
                settings.Save();
            }

            var ok = await cfgSvc.StartIfNeededAsync(path, requireAdminWindows: false, ct: CancellationToken.None);
            StatusText = ok ? "Config Tool running" : "Config Tool failed to start";
        }

        // ---- UI updates driven by server status string ----
        private void ApplyStatusString(string s)
        {
            // Map each status char into a known tile state for visual purposes:
            for (int i = 0; i < tiles.Count; i++)
            {
                var t = tiles[i];

                // A null or short string hides the remaining tiles: with s = "12", tile 1 becomes
                // Idle, tile 2 Dispensing and tiles 3 to 64 are hidden.
                char c = (s != null && s.Length > i) ? s[i] : '6';

                if (c == '6') { t.Visible = false; t.State = Models.PositionState.Hidden; continue; }
               
                t.Visible = true;

                switch (c)
                {
                    case '0': t.State = Models.PositionState.LoggedOff; break;
                    case '1': t.State = Models.PositionState.Idle; break;
                    case '2': t.State = Models.PositionState.Dispensing; break;
                    case '3': t.State = Models.PositionState.EndOfTxn; break;
                    case '5': t.State = Models.PositionState.Calling; break;
                    case '8': t.State = Models.PositionState.Stopped; break;
                    case '9': t.State = Models.PositionState.Authorized; break;
                    // Characters not listed, such as '4' or '7', leave the tile visible but with
                    // the Hidden state.
                    default: t.State = Models.PositionState.Hidden; break;
                }
            }
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

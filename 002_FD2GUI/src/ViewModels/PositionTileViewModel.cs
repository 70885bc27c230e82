/*
 * Represents one pump position tile: its number, visibility and state, plus the brushes and icon
 * derived from that state. Setting State recomputes the icon and raises notifications for the
 * state and for every derived property, so the colour and icon bindings refresh together. The
 * three pump bitmaps are loaded once from embedded assets and shared by all tiles.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using FD2GUI.Models;

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace FD2GUI.ViewModels
{
    public sealed class PositionTileViewModel : INotifyPropertyChanged
    {
        private readonly int positionNumber;
        private PositionState state;
        private bool visible;
        /// <summary>
        /// Cached result of SelectIcon, kept in step with state by the State setter.
        /// </summary>
        private Avalonia.Media.IImage icon;

        private const string AssemblyName = "FD2GUI";

        /// <summary>
        /// Static, so all 64 tiles share the same three bitmaps, which load when the type is first
        /// used.
        /// </summary>
        private static readonly Avalonia.Media.IImage IconOnHook =
             LoadAsset("Assets/pump.png");

        private static readonly Avalonia.Media.IImage IconOffHook =
            LoadAsset("Assets/pump_offhook.png");

        private static readonly Avalonia.Media.IImage IconFueling =
            LoadAsset("Assets/pump_fueling.png");

        public event PropertyChangedEventHandler? PropertyChanged;

        public PositionTileViewModel(int position)
        {
            positionNumber = position;
            // A new tile starts hidden with the on-hook icon until the first status string
            // arrives.
            state = PositionState.Hidden;
            visible = false;
            icon = IconOnHook;
        }

        public int PositionNumber => positionNumber;

        /// <summary>
        /// Set separately from State; a change raises only its own notification.
        /// </summary>
        public bool Visible
        {
            get => visible;
            set
            {
                if (visible != value)
                {
                    visible = value;
                    OnPropertyChanged(nameof(Visible));
                }
            }
        }

        public PositionState State
        {
            get => state;
            set
            {
                if (state != value)
                {
                    state = value;
                    icon = SelectIcon(state);
                    OnPropertyChanged(nameof(State));
                    // Background and Foreground are computed from state on each read, so they must
                    // be announced here or bindings would keep the old colours.
                    OnPropertyChanged(nameof(Background));
                    OnPropertyChanged(nameof(Foreground));
                    OnPropertyChanged(nameof(Icon));
                }
            }
        }

        public IBrush Background => PositionStateBrushes.For(state);
        public IBrush Foreground => PositionStateForegrounds.For(state);
        public IImage Icon => icon;

        private static IImage SelectIcon(PositionState s)
        {
            // Dispensing shows the fuelling icon; Authorized, EndOfTxn and Calling show off-hook;
            // every other state, including Hidden, shows the on-hook pump.
            switch (s)
            {
                case PositionState.Dispensing:
                    return IconFueling;
                case PositionState.Authorized:
                case PositionState.EndOfTxn:
                case PositionState.Calling:
                    return IconOffHook;
                default:
                    return IconOnHook;
            }
        }

        private static IImage LoadAsset(string relativePath)
        {
            var uri = new Uri($"avares://{AssemblyName}/{relativePath}");
            using var s = AssetLoader.Open(uri);
            return new Bitmap(s);
        }
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

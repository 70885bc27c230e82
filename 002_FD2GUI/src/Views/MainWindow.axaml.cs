/*
 * Code-behind for the main window: click handlers hand the action to the window's view model,
 * passing this window where a dialog is opened, and a tile click opens a modal details window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FD2GUI.ViewModels;
using System;
using System.Threading;

namespace FD2GUI.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Casts without checking, so it throws if DataContext is null or another type.
        /// </summary>
        private MainWindowViewModel VM => (MainWindowViewModel)DataContext!;

        private async void OnConnectClicked(object? sender, RoutedEventArgs e)
        {
            // Each handler returns silently when DataContext is not the view model.
            if (DataContext is not MainWindowViewModel vm) return;
            // With CancellationToken.None, a connect started here cannot be cancelled.
            await vm.ConnectAsync(CancellationToken.None);
        }

        private void OnDisconnectClicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel vm) return;
            vm.Disconnect();
        }

        private async void OnStartFd2Clicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel vm) return;
            await vm.StartFd2Async(this);
        }

        private void OnStopFd2Clicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel vm) return;
            vm.StopSolrenix();
        }

        private async void OnOpenConfigToolClicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel vm) return;
            await vm.OpenConfigToolAsync(this);
        }

        private async void OnTileClicked(object? sender, RoutedEventArgs e)
        {
            var b = (Button)sender!;
            // Takes the number from the tile's displayed Content, not its Tag.
            int pos = Convert.ToInt32(b.Content);

            // Awaits until the details window closes.
            await new PositionInfoWindow(pos, VM).ShowDialog(this);
        }

    }
}

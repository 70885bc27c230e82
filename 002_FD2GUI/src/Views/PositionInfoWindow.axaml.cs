/*
 * Builds a PositionInfoViewModel for one position, attaches it to the parent view model's Hub at
 * construction and detaches it when the Closed event fires.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FD2GUI.ViewModels;

namespace FD2GUI.Views;

/// <summary>
/// Modeless child window for pump position info.
/// Multiple instances can be opened concurrently.
/// </summary>
public partial class PositionInfoWindow : Window
{
    private readonly PositionInfoViewModel vm;

    public PositionInfoWindow()
    {
        InitializeComponent();
    }

    public PositionInfoWindow(int position, MainWindowViewModel parentVm)
        : this()
    {
        if (parentVm == null) throw new ArgumentNullException(nameof(parentVm));
        // Checked before the view model is created, so a missing Hub fails construction instead of
        // leaving an unattached view model bound.
        if (parentVm.Hub == null) throw new InvalidOperationException("Polling hub not initialized.");

        vm = new PositionInfoViewModel(position);
        DataContext = vm;

        // Attach to the same hub (no extra polling per window).
        vm.Attach(parentVm.Hub);

        Closed += OnWindowClosed;
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // vm stays null when the parameterless constructor was used, hence the null-conditional
        // call.
        vm?.Detach();
        Closed -= OnWindowClosed;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

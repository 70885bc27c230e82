/*
 * Runs the FuelDirect2 setup window. On load it unpacks the bundled package, then shows whether
 * the desktop runtimes and an existing install are present. The primary button either
 * installs/updates or removes through InstallEngine. The primary button stays disabled until
 * PrepareBundledPackageAsync sets packageReady. Primary_Click first makes sure the process is
 * elevated, then builds the component list from the check boxes and awaits the engine. The
 * operation flags, closeRequested and cancellationTokenSource are shared state: closing during
 * work cancels the token and defers the close until the operation's finally block calls
 * CloseAfterOperationIfRequested. Progress from unpacking and from the engine goes through
 * OnInstallProgress, which animates both bars and turns message prefixes into popup text.
 */
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using WinDrawing = System.Drawing;

namespace FuelDirect2Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Receives AppendLog, which marshals to the UI thread itself, so the engine can log from any
    /// thread.
    /// </summary>
    private readonly InstallEngine engine;
    /// <summary>
    /// Non-null only while an unpack or install/remove runs; Cancel_Click treats null as "idle" and
    /// closes the window instead of canceling.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;
    /// <summary>
    /// Set only after a successful unpack; SetSetupControlsEnabled gates the primary button on it,
    /// so a failed or canceled unpack leaves the button disabled for good.
    /// </summary>
    private bool packageReady;
    /// <summary>
    /// True during either the startup unpack or a primary operation; MainWindow_Closing vetoes the
    /// close while it is set.
    /// </summary>
    private bool operationInProgress;
    /// <summary>
    /// True only during Primary_Click's operation, and used to choose the "rolling back" wording
    /// over "canceling startup".
    /// </summary>
    private bool installInProgress;
    /// <summary>
    /// Set when the user closes mid-operation, so the window can close itself once the operation's
    /// finally block has run.
    /// </summary>
    private bool closeRequested;
    /// <summary>
    /// Written only by the mode combo handler; Primary_Click checks it only for Remove, so every
    /// other mode goes to InstallOrUpdateAsync.
    /// </summary>
    private InstallMode selectedMode;

    public MainWindow()
    {
        engine = new InstallEngine(AppendLog, new Progress<InstallProgress>(OnInstallProgress));
        InitializeComponent();
        // Appends the version to whatever title the XAML set.
        Title = $"{Title} Version: {General.version}";
        InstallDirectoryTextBox.Text = InstallPaths.ResolveInitialInstallDirectory();
        // Disables the primary and folder buttons and shows the popup until unpacking finishes.
        ShowPackageStartupState();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // async void event handler; PrepareBundledPackageAsync catches cancellation and other
        // exceptions itself, so they are not rethrown here.
        await PrepareBundledPackageAsync();
    }

    private async Task PrepareBundledPackageAsync()
    {
        // Only operationInProgress is set, so closing the window during startup cancels the
        // unpacking rather than a rollback.
        operationInProgress = true;
        // Gives MainWindow_Closing a token to cancel while the package is unpacking.
        cancellationTokenSource = new CancellationTokenSource();

        try
        {
            var packageDirectory = await InstallPaths.PreparePackageAsync(new Progress<InstallProgress>(OnPackageProgress), cancellationTokenSource.Token);
            // Only this path marks the package usable; the popup is hidden only on success.
            packageReady = true;
            AppendLog($"Installer package ready in {packageDirectory}");
            HideActivityPopup();
            RefreshStatus();
        }
        catch (OperationCanceledException)
        {
            AppendLog("Opening the installer package was canceled");
        }
        catch (Exception ex)
        {
            // On failure the popup stays up with the exception text, and packageReady stays false,
            // so install cannot start.
            SetupDiagnostics.WriteException(ex, "prepare-package");
            ProgressText.Text = "Setup package could not be opened";
            ShowActivityPopup("Setup package failed", ex.Message, 0);
            AppendLog(ex.Message);
        }
        finally
        {
            // The flag is cleared before CloseAfterOperationIfRequested runs, because that method
            // returns early while operationInProgress is still true.
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
            operationInProgress = false;
            SetBusy(false);
            CloseAfterOperationIfRequested();
        }
    }

    private void ShowPackageStartupState()
    {
        HeaderStatusText.Text = "Preparing bundled installer package.";
        DesktopRuntimeStatusText.Text = "Checking";
        DesktopRuntimeStatusText.Foreground = Brushes.DarkOrange;
        DesktopRuntimeX86StatusText.Text = "Checking";
        DesktopRuntimeX86StatusText.Foreground = Brushes.DarkOrange;
        PrerequisiteHintText.Text = "Unpacking bundled prerequisites.";
        ExistingInstallText.Text = "Checking after package preparation.";
        FooterText.Text = "Package: bundled in FuelDirect2Setup.exe";
        ProgressText.Text = "Opening installer package";
        ProgressPercentText.Text = "0%";
        SetProgressValue(0, false);
        ShowActivityPopup("Opening setup package", "Preparing the bundled files before install.", 0);
        PrimaryButton.IsEnabled = false;
        ChangeInstallDirectoryButton.IsEnabled = false;
        AppendLog("Opening bundled installer package");
    }

    /// <summary>
    /// Reads runtime presence and install state for the path currently in the text box. It is
    /// called after unpacking, after a folder change and after each operation, so the texts follow
    /// the latest disk state.
    /// </summary>
    private void RefreshStatus()
    {
        var desktopRuntimeX64Installed = RuntimeDetector.IsWindowsDesktopRuntimeInstalled(InstallPaths.RequiredRuntimeMajor, "x64");
        var desktopRuntimeX86Installed = RuntimeDetector.IsWindowsDesktopRuntimeInstalled(InstallPaths.RequiredRuntimeMajor, "x86");
        var existingInstall = engine.ExistingInstallFound(InstallDirectoryTextBox.Text);
        var legacyInstall = engine.IsLegacyInstallDirectory(InstallDirectoryTextBox.Text);

        // Three outcomes: legacy install at the path, a normal install at the path, or no install
        // there.
        HeaderStatusText.Text = existingInstall
            ? legacyInstall
                ? "Legacy installation detected. The app folder will be migrated to Program Files."
                : "Existing installation detected. Upgrade, repair, or remove FuelDirect2."
            : "Install FuelDirect2 and selected technician tools.";

        DesktopRuntimeStatusText.Text = desktopRuntimeX64Installed ? "Installed" : "Missing";
        DesktopRuntimeStatusText.Foreground = desktopRuntimeX64Installed ? Brushes.DarkGreen : Brushes.DarkOrange;
        DesktopRuntimeX86StatusText.Text = desktopRuntimeX86Installed ? "Installed" : "Missing";
        DesktopRuntimeX86StatusText.Foreground = desktopRuntimeX86Installed ? Brushes.DarkGreen : Brushes.DarkOrange;
        PrerequisiteHintText.Text = GetPrerequisiteHint(desktopRuntimeX64Installed, desktopRuntimeX86Installed);
        // Four outcomes. When nothing is found at the selected path but the engine reports a
        // legacy install, that legacy location is still named.
        ExistingInstallText.Text = existingInstall
            ? legacyInstall
                ? $"Found legacy SOLRENIX.exe in {InstallDirectoryTextBox.Text}. Setup will rename the legacy folder and install to {InstallPaths.DefaultInstallDirectory}."
                : $"Found SOLRENIX.exe in {InstallDirectoryTextBox.Text}"
            : engine.LegacyInstallFound
                ? $"Legacy install found at {InstallPaths.LegacyInstallDirectory}."
                : "No existing SOLRENIX.exe was found at the selected location.";
        FooterText.Text = "Package: bundled in FuelDirect2Setup.exe";
    }

    private static string GetPrerequisiteHint(bool desktopRuntimeX64Installed, bool desktopRuntimeX86Installed)
    {
        var x64Status = desktopRuntimeX64Installed ? "x64 installed" : $"x64 bundled: {GetBundledRuntimeName("x64")}";
        var x86Status = desktopRuntimeX86Installed ? "x86 installed" : $"x86 bundled: {GetBundledRuntimeName("x86")}";

        return $"{x64Status}. {x86Status}.";
    }

    private static string GetBundledRuntimeName(string architecture)
    {
        if (!Directory.Exists(InstallPaths.PrerequisitesDirectory))
        {
            return "missing";
        }

        // Matches major-version-10 desktop runtime installers for the given architecture and takes
        // the first file in enumeration order. An absent folder or no match gives "missing".
        return Directory.EnumerateFiles(InstallPaths.PrerequisitesDirectory, $"windowsdesktop-runtime-10.*-win-{architecture}.exe")
            .Select(Path.GetFileName)
            .FirstOrDefault() ?? "missing";
    }

    private void ChangeInstallDirectory_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the current text; canceling leaves the path and status untouched.
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Choose the FuelDirect2 install folder",
            UseDescriptionForTitle = true,
            SelectedPath = InstallDirectoryTextBox.Text
        };

        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            InstallDirectoryTextBox.Text = dialog.SelectedPath;
            // Existing-install detection depends on the folder, so the status texts are
            // recomputed.
            RefreshStatus();
        }
    }

    private void InstallModeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The handler can fire while InitializeComponent is still building elements, before the
        // text box field is assigned; it returns then.
        if (InstallDirectoryTextBox is null)
        {
            return;
        }

        if (InstallModeComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string tag &&
            Enum.TryParse(tag, out InstallMode mode))
        {
            // Choosing Install over a folder that already holds SOLRENIX.exe is stored as Upgrade. The
            // engine then never gets a plain install on top of an existing one, and the button
            // label follows the stored mode.
            selectedMode = mode == InstallMode.Install && engine.ExistingInstallFound(InstallDirectoryTextBox.Text)
                ? InstallMode.Upgrade
                : mode;
        }

        // The label is updated even when the tag did not parse, in which case it reflects the
        // previous selectedMode.
        if (PrimaryButton is not null)
        {
            PrimaryButton.Content = selectedMode switch
            {
                InstallMode.Remove => "Remove",
                InstallMode.Repair => "Repair",
                InstallMode.Upgrade => "Upgrade",
                _ => "Install"
            };
        }
    }

    /// <summary>
    /// Relaunches elevated if needed, otherwise runs the chosen operation with cancellation,
    /// reporting success, cancel or failure in the popup and log.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        SetupDiagnostics.WriteEnvironment("primary-click", InstallDirectoryTextBox.Text);

        // Without elevation, the process restarts itself with the same arguments, minus element 0,
        // which is the program path. On success this instance closes; on failure the user is told
        // to run as administrator and nothing else happens.
        if (!App.IsAdministrator())
        {
            SetupDiagnostics.Write("primary-click: process is not elevated; attempting UAC relaunch");
            var relaunchArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (App.TryRestartElevated(relaunchArgs))
            {
                SetupDiagnostics.Write("primary-click: elevated relaunch requested successfully");
                Close();
                return;
            }

            SetupDiagnostics.Write("primary-click: elevated relaunch failed or was canceled");
            MessageBox.Show(
                this,
                "FuelDirect2 Setup needs administrator permission before it can install to Program Files. Right-click FuelDirect2Setup.exe and choose Run as administrator.",
                "FuelDirect2 Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Both flags are set before the token exists. From here on, closing the window is deferred
        // rather than allowed.
        operationInProgress = true;
        installInProgress = true;
        SetBusy(true);
        cancellationTokenSource = new CancellationTokenSource();

        try
        {
            SetProgressValue(5);
            ProgressText.Text = "Starting";
            ProgressPercentText.Text = "5%";
            ShowActivityPopup("Starting setup", "Preparing the selected install action.", 5);

            // Built for every mode, though only the install path passes it on.
            var components = BuildComponentList();
            if (selectedMode == InstallMode.Remove)
            {
                // The "== true" turns the nullable IsChecked into false for unchecked or
                // indeterminate.
                await engine.RemoveAsync(
                    InstallDirectoryTextBox.Text,
                    PreserveDataCheckBox.IsChecked == true,
                    cancellationTokenSource.Token);
            }
            else
            {
                await engine.InstallOrUpdateAsync(
                    InstallDirectoryTextBox.Text,
                    components,
                    PreserveDataCheckBox.IsChecked == true,
                    StartMenuShortcutsCheckBox.IsChecked == true,
                    DesktopShortcutsCheckBox.IsChecked == true,
                    BackupExistingCheckBox.IsChecked == true,
                    GetSelectedOleBridgeArchitecture(),
                    cancellationTokenSource.Token);
            }

            // Reaching 100 uses the longer 900 ms animation in SetProgressValue.
            SetProgressValue(100);
            ProgressText.Text = selectedMode == InstallMode.Remove ? "Removed successfully" : "Installed successfully";
            ShowActivityPopup("Finished", ProgressText.Text, 100);
            AppendLog(ProgressText.Text);
        }
        catch (OperationCanceledException)
        {
            ProgressText.Text = "Canceled";
            // Value returns the animated current value, so the popup freezes where the bar visibly
            // stopped.
            ShowActivityPopup("Canceled", "Setup stopped cleanly.", InstallProgressBar.Value);
            AppendLog("Canceled cleanly");
        }
        catch (Exception ex)
        {
            SetupDiagnostics.WriteException(ex, "primary-click failure", InstallDirectoryTextBox.Text);
            ProgressText.Text = "Failed";
            ShowActivityPopup("Setup failed", "Changes were rolled back when possible.", InstallProgressBar.Value);
            AppendLog(ex.Message);
            // A modal error box follows the popup so the failure cannot be missed.
            MessageBox.Show(this, ex.Message, "FuelDirect2 Setup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Same teardown as startup, plus RefreshStatus so the status texts reflect what the
            // operation left on disk.
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
            installInProgress = false;
            operationInProgress = false;
            SetBusy(false);
            RefreshStatus();
            CloseAfterOperationIfRequested();
        }
    }

    private IReadOnlyCollection<InstallerComponent> BuildComponentList()
    {
        // The first component, SOLRENIX, is always included and installs to the root folder. Tool
        // components go under Tools\<name> and follow their check boxes. Only FD2GUI names an
        // executable, presumably for shortcuts.
        return new[]
        {
            new InstallerComponent("SOLRENIX", "FuelDirect2", "SOLRENIX", string.Empty, true, true, null),
            new InstallerComponent("FD2GUI", "FuelDirect2 GUI", "FD2GUI", Path.Combine("Tools", "FD2GUI"), GuiCheckBox.IsChecked == true, false, "FD2GUI.exe"),
            new InstallerComponent("FD2Configuration", "SOLRENIX Configuration Utility", "FD2Configuration", Path.Combine("Tools", "FD2Configuration"), ConfigUtilityCheckBox.IsChecked == true, false, null),
            new InstallerComponent("FD2TestUtility", "SOLRENIX Test Utility", "FD2TestUtility", Path.Combine("Tools", "FD2TestUtility"), TestUtilityCheckBox.IsChecked == true, false, null),
            new InstallerComponent("PumpSimulator", "Pump Simulator", "PumpSimulator", Path.Combine("Tools", "PumpSimulator"), PumpSimulatorCheckBox.IsChecked == true, false, null),
            new InstallerComponent("PriceSignSimulator", "Price Sign Simulator", "PriceSignSimulator", Path.Combine("Tools", "PriceSignSimulator"), PriceSignSimulatorCheckBox.IsChecked == true, false, null),
            new InstallerComponent("FuelDirectOleBridge", "FuelDirect OLE Bridge", "FuelDirectOleBridge", Path.Combine("Tools", "FuelDirectOleBridge"), OneClickBridgeCheckBox.IsChecked == true, false, null)
        };
    }

    /// <summary>
    /// Falls back to X86 when nothing is selected or the item's tag is not a valid enum name.
    /// </summary>
    private OleBridgeArchitecture GetSelectedOleBridgeArchitecture()
    {
        if (OleBridgeArchitectureComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            item.Tag is string tag &&
            Enum.TryParse(tag, out OleBridgeArchitecture selected))
        {
            return selected;
        }

        return OleBridgeArchitecture.X86;
    }

    /// <summary>
    /// When idle the button reads "Close" (see SetBusy) and closes. During work it only cancels,
    /// and the operation's finally block restores the UI.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (cancellationTokenSource is null)
        {
            Close();
            return;
        }

        cancellationTokenSource.Cancel();
    }

    /// <summary>
    /// While work runs, the close is vetoed and remembered, the token is canceled and the buttons
    /// are locked. When idle, temporary packages are cleaned up and the window closes.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (operationInProgress)
        {
            closeRequested = true;
            cancellationTokenSource?.Cancel();
            ProgressText.Text = installInProgress ? "Canceling and rolling back" : "Canceling startup";
            CancelButton.Content = "Stopping";
            CancelButton.IsEnabled = false;
            PrimaryButton.IsEnabled = false;
            AppendLog("Close requested; stopping work before shutdown");
            e.Cancel = true;
            return;
        }

        // Normally null at this point, since the token is cleared in each operation's finally
        // block.
        cancellationTokenSource?.Cancel();
        InstallPaths.CleanupTemporaryPackages();
    }

    /// <summary>
    /// Closes only if a close was requested and no work remains. BeginInvoke defers Close until the
    /// current handler returns. Close then re-enters MainWindow_Closing, which now passes and
    /// cleans up again.
    /// </summary>
    private void CloseAfterOperationIfRequested()
    {
        if (!closeRequested || operationInProgress)
        {
            return;
        }

        InstallPaths.CleanupTemporaryPackages();
        Dispatcher.BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// PrimaryButton is set here and then overridden by SetSetupControlsEnabled with the
    /// packageReady gate, so the net state is "not busy and package ready".
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        PrimaryButton.IsEnabled = !isBusy;
        CancelButton.Content = isBusy ? "Cancel" : "Close";
        SetSetupControlsEnabled(!isBusy);
        DetailsPanel.Visibility = ShowDetailsCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetSetupControlsEnabled(bool isEnabled)
    {
        PrimaryButton.IsEnabled = isEnabled && packageReady;
        InstallDirectoryTextBox.IsEnabled = isEnabled;
        ChangeInstallDirectoryButton.IsEnabled = isEnabled;
        GuiCheckBox.IsEnabled = isEnabled;
        ConfigUtilityCheckBox.IsEnabled = isEnabled;
        TestUtilityCheckBox.IsEnabled = isEnabled;
        PumpSimulatorCheckBox.IsEnabled = isEnabled;
        PriceSignSimulatorCheckBox.IsEnabled = isEnabled;
        OneClickBridgeCheckBox.IsEnabled = isEnabled;
        // The bridge architecture choice is only editable when the bridge component is selected.
        OleBridgeArchitectureComboBox.IsEnabled = isEnabled && OneClickBridgeCheckBox.IsChecked == true;
        PreserveDataCheckBox.IsEnabled = isEnabled;
        StartMenuShortcutsCheckBox.IsEnabled = isEnabled;
        DesktopShortcutsCheckBox.IsEnabled = isEnabled;
        InstallModeComboBox.IsEnabled = isEnabled;
        BackupExistingCheckBox.IsEnabled = isEnabled;
    }

    private void OneClickBridgeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Guards against the Checked event firing during InitializeComponent before these elements
        // exist.
        if (OleBridgeArchitecturePanel is null || OleBridgeArchitectureComboBox is null)
        {
            return;
        }

        var includeBridge = OneClickBridgeCheckBox.IsChecked == true;
        OleBridgeArchitecturePanel.Visibility = includeBridge ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the combo locked if the box is toggled while an operation runs.
        OleBridgeArchitectureComboBox.IsEnabled = includeBridge && !operationInProgress;
    }

    private void ShowDetailsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (DetailsPanel is not null)
        {
            DetailsPanel.Visibility = ShowDetailsCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnInstallProgress(InstallProgress progress)
    {
        SetProgressValue(progress.Percent);
        ProgressText.Text = progress.Message;
        // The "0" format rounds to a whole number, e.g. 42.6 shows "43%".
        ProgressPercentText.Text = $"{progress.Percent:0}%";
        UpdateActivityFromProgress(progress);
    }

    private void OnPackageProgress(InstallProgress progress)
    {
        // Unpacking progress is also written to the log; engine progress goes only to the bar and
        // popup here.
        OnInstallProgress(progress);
        AppendLog(progress.Message);
    }

    private void SetProgressValue(double percent, bool animate = true)
    {
        // Out-of-range input is pinned, e.g. 120 becomes 100 and -5 becomes 0.
        var value = Math.Clamp(percent, 0, 100);
        if (!animate)
        {
            // Removing any running animation first is required, because an active animation
            // overrides a locally set Value.
            InstallProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            ActivityProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            InstallProgressBar.Value = value;
            ActivityProgressBar.Value = value;
            return;
        }

        // Each bar needs its own animation object. SnapshotAndReplace starts from the currently
        // animated value, so rapid updates glide rather than jump.
        var animation = new DoubleAnimation(
            value,
            TimeSpan.FromMilliseconds(value >= 100 ? 900 : 650))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var activityAnimation = new DoubleAnimation(
            value,
            TimeSpan.FromMilliseconds(value >= 100 ? 900 : 650))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        InstallProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, animation, HandoffBehavior.SnapshotAndReplace);
        ActivityProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, activityAnimation, HandoffBehavior.SnapshotAndReplace);
    }

    private void UpdateActivityFromProgress(InstallProgress progress)
    {
        var (title, detail) = DescribeProgress(progress.Message);
        ShowActivityPopup(title, detail, progress.Percent);
    }

    private void ShowActivityPopup(string title, string detail, double percent)
    {
        ActivityPopup.Visibility = Visibility.Visible;
        ActivityTitleText.Text = title;
        ActivityDetailText.Text = detail;
    }

    private void HideActivityPopup()
    {
        ActivityPopup.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Maps a progress message to a popup title and detail by its first matching prefix, compared
    /// case-insensitively. Unknown messages become ("Working", message).
    /// </summary>
    private static (string Title, string Detail) DescribeProgress(string message)
    {
        if (message.StartsWith("Copying ", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = message["Copying ".Length..];
            // LastIndexOf keeps an earlier " (" inside the name. Example: "Copying FD2GUI (3/10)"
            // gives name "FD2GUI" and counter "3/10", so the result is ("Installing FD2GUI",
            // "Copying files 3/10.").
            var counterStart = suffix.LastIndexOf(" (", StringComparison.Ordinal);
            // A counterStart of 0 means the suffix starts with " (" and has no name before it. That
            // case falls through to the plain form below, like a message with no counter at all.
            if (counterStart > 0)
            {
                var name = suffix[..counterStart];
                var counter = suffix[(counterStart + 2)..].TrimEnd(')');
                return ($"Installing {name}", $"Copying files {counter}.");
            }

            return ($"Installing {suffix}", "Preparing files.");
        }

        if (message.StartsWith("Installing ", StringComparison.OrdinalIgnoreCase))
        {
            return (message, "This may take a moment.");
        }

        if (message.StartsWith("Unpacking ", StringComparison.OrdinalIgnoreCase))
        {
            return ("Unpacking setup package", message);
        }

        // Backup and rollback preparation share one title.
        if (message.StartsWith("Backing up ", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("Preparing rollback ", StringComparison.OrdinalIgnoreCase))
        {
            return ("Protecting existing install", message);
        }

        if (message.StartsWith("Rolling back", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("Rollback", StringComparison.OrdinalIgnoreCase))
        {
            return ("Rolling back changes", message);
        }

        if (message.StartsWith("Creating ", StringComparison.OrdinalIgnoreCase))
        {
            return ("Configuring install", message);
        }

        if (message.StartsWith("Writing ", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("Caching ", StringComparison.OrdinalIgnoreCase))
        {
            return ("Finalizing setup", message);
        }

        return ("Working", message);
    }

    private void AppendLog(string message)
    {
        // Invoke runs synchronously on the UI thread, so a worker-thread caller waits until the
        // line is shown and written.
        Dispatcher.Invoke(() =>
        {
            // Local time, hours to seconds, no date.
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            DetailsTextBox.AppendText(line + Environment.NewLine);
            DetailsTextBox.ScrollToEnd();
            try
            {
                // The log folder is recreated on each call in case it does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(InstallPaths.InstallLogPath)!);
                File.AppendAllText(InstallPaths.InstallLogPath, line + Environment.NewLine);
            }
            catch
            {
                // Keep the installer usable even if disk logging is temporarily locked or unavailable.
            }
        });
    }
}

/*
 * Starts the test tool: builds the Avalonia application and runs it with a classic desktop
 * lifetime, whose main window is MainWindow (see App).
 */
using Avalonia;

namespace FD2TestUtility;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

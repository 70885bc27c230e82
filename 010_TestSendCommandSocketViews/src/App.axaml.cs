/*
 * The application: loads the Fluent theme and opens the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TestSendCommandSocket.Views;

namespace TestSendCommandSocket
{
    public partial class App : Application
    {
        /// <summary>
        /// Populates this App from its paired XAML, where the application's styles are declared.
        /// </summary>
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Only the classic desktop lifetime gets a window; under any other lifetime MainWindow
            // is never created and nothing is shown.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = new MainWindow();
            base.OnFrameworkInitializationCompleted();
        }
    }
}

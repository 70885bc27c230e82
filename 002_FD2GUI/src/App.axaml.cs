/*
 * The application: loads the theme, brushes and styles the views use, and opens the main window
 * with its view model as data context.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FD2GUI.ViewModels;
using FD2GUI.Views;

namespace FD2GUI
{
    public partial class App : Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
            base.OnFrameworkInitializationCompleted();
        }
    }
}

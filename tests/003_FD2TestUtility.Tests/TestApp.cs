// Runs the tests on Avalonia's headless platform with the tool's own App (its theme and styles).
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(FD2TestUtility.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FD2TestUtility.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

using Avalonia;
using Avalonia.Headless;
using DalteNor.Launcher;

[assembly: AvaloniaTestApplication(typeof(ElvoBex.Tests.TestApp))]

namespace ElvoBex.Tests;

/// <summary>The launcher's own App (its themes and brushes) on the headless platform, for window tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

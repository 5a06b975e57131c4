using Avalonia;
using Avalonia.Headless;
using DalteNor.Launcher;

[assembly: AvaloniaTestApplication(typeof(ElvoBex.Tests.TestApp))]

namespace ElvoBex.Tests;

/// <summary>The launcher's own App (its themes and brushes) on the headless platform, for window tests; Skia
/// reads real font files, as the client's fonts need.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

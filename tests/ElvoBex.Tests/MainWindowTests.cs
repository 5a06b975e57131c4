using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void SaysItCantFindTheGameWithoutWowExe()
    {
        // The window takes the folder the program runs from; the tests' bin folder has no WoW.exe
        // at or above it.
        Assert.False(GameFolder.Find().HasClient);

        var window = new MainWindow();
        window.Show();

        Assert.Equal("Can't find World of Warcraft", window.FindControl<TextBlock>("StatusTitle")!.Text);
        Assert.False(window.FindControl<Button>("PlayButton")!.IsEnabled);
        window.Close();
    }
}

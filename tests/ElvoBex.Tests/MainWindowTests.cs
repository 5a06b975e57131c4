/*
 * Tests the launcher window and the rule that picks its state. One test shows a real window under
 * headless Avalonia, where no WoW.exe is found, and checks the title and the disabled Play button.
 * The other test calls StateOf directly with chosen flags and versions. It shows that the first
 * matching case decides the title, the action and the detail.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalteNor.Launcher;
using Xunit;
using static DalteNor.Launcher.MainWindow;

namespace ElvoBex.Tests;

public class MainWindowTests
{
    /// <summary>
    /// AvaloniaFact runs the test on the headless Avalonia dispatcher so the window can be shown.
    /// </summary>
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

    /// <summary>
    /// A plain Fact: StateOf is static and needs no window.
    /// </summary>
    [Fact]
    public void TheFirstStateThatMatchesWins()
    {
        var installed = GameVersion.Parse("1.2.0");
        var newer = GameVersion.Parse("1.3.0");
        // Fixes the installed version and the status text, so each case varies only the flags and
        // the latest version.
        StateLine State(bool hasClient, bool stock, int steps, bool complete, bool missing, GameVersion? latest) =>
            StateOf(hasClient, stock, steps, complete, missing, installed, latest, "up to date");

        // With no client, that title wins even though every other flag would lead elsewhere.
        Assert.Equal("Can't find World of Warcraft", State(false, false, 5, true, true, newer).Title);
        Assert.Equal("This client can't be used", State(true, false, 5, true, true, newer).Title);
        Assert.Equal(Next.None, State(true, false, 5, true, true, newer).Action);
        // No steps done yet leads to Install; some steps done but not complete leads to Continue.
        Assert.Equal(Next.Install, State(true, true, 0, false, true, newer).Action);
        Assert.Equal(Next.Continue, State(true, true, 2, false, true, newer).Action);
        // Missing files lead to Repair even though a newer version is waiting.
        Assert.Equal(Next.Repair, State(true, true, 5, true, true, newer).Action);
        var update = State(true, true, 5, true, false, newer);
        // The title names the patch by its major and minor parts, so 1.3.0 shows as 1.3.
        Assert.Equal((Next.Update, "Patch 1.3 is ready"), (update.Action, update.Title));
        var ready = State(true, true, 5, true, false, installed);
        // With latest equal to installed, the detail joins the installed patch and the status text
        // with a middle dot.
        Assert.Equal((Next.Play, "Ready to play", "Patch 1.2 installed · up to date"), (ready.Action, ready.Title, ready.Detail));
        // A null installed version gives a detail that begins Not installed.
        Assert.Equal("Not installed · checking…",
            StateOf(true, true, 5, true, false, null, null, "checking…").Detail);
    }
}

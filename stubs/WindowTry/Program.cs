// Stands in for a player at the stock client (WoW.exe build 5875), which the stand-in game folder
// can't have: published into a game folder, it opens the launcher's own window there and presses
// its buttons for the player, starting behind Installer.IsStockClient (the window's state line
// stays at "This client can't be used"). Questions are answered yes. It prints the state line as
// the work goes and saves a picture of the window after each step in ./window-try/.
// Usage: WindowTry RELEASE_DIR STEP... with the steps
//   install, check, update, repair (thorough, from the menu), quickrepair (the Repair button),
//   play (the game is closed after a few seconds), backup, restore (the oldest backup),
//   breakworld (drops the world's migrations row), chars (prints characters and accounts),
//   addchar (adds a character).
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DalteNor.Launcher;

internal static class WindowTry
{
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    private static MainWindow s_window = null!;
    private static int s_failures;

    private static int Main(string[] args)
    {
        typeof(App).Assembly.GetType("DalteNor.Launcher.UpdateCheck")!.GetField("LocalSource")!.SetValue(null, Path.GetFullPath(args[0]));
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont()
            .AfterSetup(_ => Dispatcher.UIThread.Post(async () => await RunAsync(args[1..]), DispatcherPriority.Background))
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        return s_failures;
    }

    private static IClassicDesktopStyleApplicationLifetime Desktop =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    private static object? Field(string name) => typeof(MainWindow).GetField(name, Any)!.GetValue(s_window);

    private static object? Call(string name, params object?[] arguments) =>
        typeof(MainWindow).GetMethod(name, Any)!.Invoke(s_window, arguments);

    private static string Text(string name) => s_window.FindControl<TextBlock>(name)!.Text ?? "";

    private static void Say(string step) => Console.WriteLine(
        $"[{DateTime.Now:HH:mm:ss}] {step}: {Text("StatusTitle")} | {Text("StatusDetail")} | " +
        $"button {s_window.FindControl<Button>("PlayButton")!.Content} | {Text("ProgressStep")} {Text("ProgressDetail")} {Text("BackgroundText")}");

    private static void Picture(string name)
    {
        Directory.CreateDirectory("window-try");
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)s_window.Bounds.Width, (int)s_window.Bounds.Height));
        bitmap.Render(s_window);
        bitmap.Save(Path.Combine("window-try", name + ".png"));
    }

    /// <summary>Waits for the work, saying how it goes.</summary>
    private static async Task WatchAsync(string step, Task work)
    {
        while (!work.IsCompleted)
        {
            await Task.Delay(1000);
            Say(step);
        }
        await work;
    }

    /// <summary>Waits while the button is busy with work a click started.</summary>
    private static async Task WhileBusyAsync(string step)
    {
        await Task.Delay(500);
        while (Field("m_busy") != null)
        {
            await Task.Delay(1000);
            Say(step);
        }
    }

    private static async Task RunAsync(string[] steps)
    {
        await Task.Delay(2000);
        s_window = (MainWindow)Desktop.MainWindow!;
        _ = AnswerYesAsync();
        Say("start");
        foreach (var step in steps)
        {
            try
            {
                await StepAsync(step);
            }
            catch (Exception ex)
            {
                s_failures++;
                Console.WriteLine($"{step} failed: {ex}");
            }
            Say(step + " done");
            Picture(step);
        }
        Desktop.Shutdown(s_failures);
    }

    private static async Task StepAsync(string step)
    {
        var server = Field("m_server")!;
        switch (step)
        {
            case "install": await WatchAsync(step, (Task)Call("InstallAsync")!); break;
            case "check": await WatchAsync(step, (Task)Call("CheckForUpdatesAsync")!); break;
            case "update": await WatchAsync(step, (Task)Call("UpdateAsync")!); break;
            case "restore":
                var zip = Directory.GetFiles(Path.Combine("DalteNor", "save backups"), "*.zip").Order().First();
                await WatchAsync(step, (Task)Call("RestoreAsync", Path.GetFullPath(zip))!);
                break;
            case "repair":
                Call("Repair_Click", null, null);
                await WhileBusyAsync(step);
                break;
            case "backup":
                Call("BackUp_Click", null, null);
                await WhileBusyAsync(step);
                break;
            case "quickrepair":
                typeof(MainWindow).GetField("m_next", Any)!.SetValue(s_window, Enum.Parse(typeof(MainWindow).GetNestedType("Next", Any)!, "Repair"));
                Call("Play_Click", null, null);
                await WhileBusyAsync(step);
                break;
            case "play":
                var play = (Task)Call("PlayAsync")!;
                while (Field("m_game") == null && !play.IsCompleted)
                    await Task.Delay(500);
                Say(step);
                Picture("playing");
                await Task.Delay(3000);
                // The player closes the game.
                if (Field("m_game") is Process game)
                    Process.Start("kill", ["-TERM", game.Id.ToString()])!.WaitForExit();
                await WatchAsync(step, play);
                break;
            case "breakworld":
            case "chars":
            case "addchar":
                await Server("StartDatabaseOnlyAsync", CancellationToken.None);
                if (step == "breakworld")
                    await Query("mangos", "DELETE FROM migrations");
                if (step == "addchar")
                    await Query("characters", "INSERT INTO characters (guid, account, name) VALUES (FLOOR(1000 + RAND() * 100000), 1, 'Added')");
                Console.WriteLine($"characters: {(await Query("characters", "SELECT name FROM characters")).Trim().Replace('\n', ',')}; " +
                                  $"accounts: {(await Query("realmd", "SELECT username FROM account")).Trim().Replace('\n', ',')}");
                await Server("StopAsync");
                break;
            default:
                throw new ArgumentException("unknown step " + step);
        }

        Task Server(string name, params object[] arguments) => (Task)server.GetType().GetMethod(name)!.Invoke(server, arguments)!;
        Task<string> Query(string database, string sql) => (Task<string>)server.GetType().GetMethod("QueryAsync")!.Invoke(server, [database, sql])!;
    }

    /// <summary>Says yes to every question the window asks, and keeps the build speed offered.</summary>
    private static async Task AnswerYesAsync()
    {
        var ask = typeof(App).Assembly.GetType("DalteNor.Launcher.AskWindow")!;
        while (true)
        {
            await Task.Delay(500);
            foreach (var window in Desktop.Windows.ToList())
                if (window.GetType() == ask)
                {
                    Console.WriteLine("asked: " + ((TextBlock)((StackPanel)window.Content!).Children[0]).Text);
                    ask.GetField("m_accepted", Any)!.SetValue(window, true);
                    window.Close();
                }
                else if (window is BuildSpeedWindow)
                {
                    Console.WriteLine("asked how hard the PC should work");
                    typeof(BuildSpeedWindow).GetMethod("Continue_Click", Any)!.Invoke(window, [null, null]);
                }
        }
    }
}

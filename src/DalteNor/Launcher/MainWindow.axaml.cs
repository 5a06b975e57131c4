using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace DalteNor.Launcher;

/// <summary>
/// The launcher's one window: the game's state and the Play button, the ••• menu, the patch
/// notes (or the progress of the work under way), and the links of the bottom bar. It works on
/// the game folder the launcher sits in.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>What the Play button does in the state shown.</summary>
    internal enum Next
    {
        None,
        Install,
        Continue,
        Repair,
        Update,
        Play,
    }

    /// <summary>The state line: its title and detail, the button's label and what it does.</summary>
    internal sealed record StateLine(string Title, string Detail, string Button, Next Action, bool Problem);

    // Where the Discord and coffee buttons lead; set when the launcher is built, like MirrorUrl.
    private static readonly string DiscordUrl = Metadata("DiscordUrl");
    private static readonly string CoffeeUrl = Metadata("CoffeeUrl");

    // A game that is gone again this soon after it started couldn't start.
    private static readonly TimeSpan GameStartWait = TimeSpan.FromSeconds(3);

    // A change of value in a patch note, "old → new".
    private static readonly Regex ValueChange = new(@"(\S+)\s*(?:→|->)\s*(\S+)");

    private readonly GameFolder m_folder;
    private readonly LauncherSettings m_settings;
    private readonly UpdateCheck m_check;
    private readonly LocalServer m_server;
    private readonly Installer m_installer;
    private readonly SaveBackups m_backups;
    private readonly NavBuilder m_nav;
    private readonly bool m_stockClient;
    private TrayIcon? m_tray;

    // The manifest fetched this session; null until a check succeeds.
    private Manifest? m_manifest;
    // What the update check last said, in English, and why it failed.
    private string m_checkText = "checking…";
    private string m_checkProblem = "";
    private Next m_next;
    private List<ReleaseNote> m_notes = [];
    private int m_page;

    // The label of the work under way, in English; null when the button is free.
    private string? m_busy;
    // The work that closing the window may stop, and whether the launcher quits once it has.
    private CancellationTokenSource? m_work;
    private bool m_quitAfterWork;
    // The steps on the progress screen, and the game while it runs.
    private string[] m_steps = [];
    private readonly List<TextBlock> m_stepLines = [];
    private Process? m_game;
    // Monster paths built in the background, and what ends them at quit.
    private Task m_background = Task.CompletedTask;
    private bool m_navInBackground;
    private readonly CancellationTokenSource m_quit = new();
    // Set once the player really quits, so closing the window no longer only hides it.
    private bool m_quitting;

    public MainWindow()
    {
        InitializeComponent();
        m_folder = GameFolder.Find();
        m_settings = LauncherSettings.Load(m_folder);
        m_check = new UpdateCheck(m_folder);
        m_server = new LocalServer(m_folder);
        m_installer = new Installer(m_folder, m_server);
        m_backups = new SaveBackups(m_folder, m_server, m_installer, m_settings);
        m_nav = new NavBuilder(m_folder);
        Configure(m_nav, m_settings, () => m_navInBackground, () => GameRunning);
        m_stockClient = m_folder.HasClient && Installer.IsStockClient(m_folder);
        Loc.Use(GameConfig.ReadLanguage(m_folder));

        ClientFonts.Load(m_folder);
        GameTitle.FontFamily = ClientFonts.Title;
        Tagline.FontFamily = ClientFonts.Body;

        DiscordButton.IsVisible = DiscordUrl.Length > 0;
        CoffeeButton.IsVisible = CoffeeUrl.Length > 0;
        KeepInTrayItem.IsVisible = Platform.HasTray;
        // What needs the stats service is hidden when there is none.
        SendRunDataItem.IsVisible = AskToSendCrashesItem.IsVisible = RunUpload.IsConfigured;
        BuildWhilePlayingItem.IsChecked = m_settings.BuildWhilePlaying;
        KeepInTrayItem.IsChecked = m_settings.KeepInTray;
        SendRunDataItem.IsChecked = m_settings.SendRunData;
        AskToSendCrashesItem.IsChecked = m_settings.AskToSendCrashes;
        foreach (var (code, name) in GameConfig.Languages)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => ChooseLanguage(code);
            LanguageMenu.Items.Add(item);
        }

        Program.ShowRequested += () => Dispatcher.UIThread.Post(BringForward);
        if (Platform.HasTray)
            MakeTray();

        Loc.Apply(this);
        ShowTexts();
        StartCoop();
        _ = StartAsync();
    }

    private static string Metadata(string key) =>
        typeof(MainWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? "";

    /// <summary>What the launcher does once its window is up.</summary>
    private async Task StartAsync()
    {
        Installer.RemoveOldLauncher();
        // Nothing to check or install without the game's own files.
        if (!m_stockClient)
            return;
        await CheckForUpdatesAsync();
        await ReportsAtStartAsync();
    }

    /// <summary>
    /// Sets every text made in code; called again after the language changes, since
    /// Loc.Apply only translates what the window was built with.
    /// </summary>
    private void ShowTexts()
    {
        LanguageButton.Content = GameConfig.LanguageName(GameConfig.ReadLanguage(m_folder));
        ShowState();
        ShowNotes();
        ShowLastBackup();
        ShowAccounts();
        if (m_tray?.Menu is { } trayMenu)
        {
            ((NativeMenuItem)trayMenu.Items[0]).Header = Loc.T("Open launcher");
            ((NativeMenuItem)trayMenu.Items[1]).Header = Loc.T("Quit");
        }
    }

    // ---- The state line and the Play button ----

    /// <summary>The state of the game folder; the first rule that matches wins.</summary>
    internal static StateLine StateOf(bool hasClient, bool stockClient, int stepsDone, bool complete,
        bool filesMissing, GameVersion? installed, GameVersion? latest, string checkText)
    {
        if (!hasClient)
            return new(Loc.T("Can't find World of Warcraft"),
                Loc.T("Put the launcher in your World of Warcraft 1.12.1 folder, next to WoW.exe."), Loc.T("Play"), Next.None, true);
        if (!stockClient)
            return new(Loc.T("This client can't be used"),
                Loc.T("DalteNor needs the English World of Warcraft 1.12.1 (build 5875) WoW.exe."), Loc.T("Play"), Next.None, true);
        if (stepsDone == 0)
            return new(Loc.T("Ready to install"), Loc.T("the first install takes a few minutes"), Loc.T("Install"), Next.Install, false);
        if (!complete)
            return new(Loc.T("The install isn't finished"), Loc.T("press Continue to carry on where it stopped"),
                Loc.T("Continue"), Next.Continue, false);
        if (filesMissing)
            return new(Loc.T("Some game files are missing"), Loc.T("press Repair to put them back"), Loc.T("Repair"), Next.Repair, true);
        if (latest != null && latest.IsNewerThan(installed))
            return new(Loc.T("{0} is ready", latest.PatchName), Loc.T("your characters and unlocks stay"), Loc.T("Update"), Next.Update, false);
        string version = installed != null ? Loc.T("{0} installed", installed.PatchName) : Loc.T("Not installed");
        return new(Loc.T("Ready to play"), version + " · " + Loc.T(checkText), Loc.T("Play"), Next.Play, false);
    }

    private void ShowState()
    {
        if (m_busy != null)
        {
            PlayButton.Content = Loc.T(m_busy);
            return;
        }
        var manifest = m_manifest ?? (m_stockClient ? m_check.LoadCached() : null);
        var complete = m_stockClient && m_installer.IsComplete;
        var state = StateOf(m_folder.HasClient, m_stockClient, m_stockClient ? m_installer.CompletedSteps.Count : 0, complete,
            complete && manifest != null && FilesMissing(manifest), m_folder.InstalledVersion, manifest?.Version, m_checkText);
        m_next = state.Action;
        StatusTitle.Text = state.Title;
        StatusTitle.Foreground = Brush(state.Problem ? "Problem" : state.Action == Next.Play ? "Ok" : "Text");
        StatusDetail.Text = state.Action == Next.Play && m_checkProblem.Length > 0
            ? state.Detail + "\n" + m_checkProblem
            : state.Detail;
        PlayButton.Content = state.Button;
        PlayButton.IsEnabled = state.Action != Next.None;
        AccountPill.IsEnabled = true;
        // Save data and repairs need an installed game.
        RepairItem.IsEnabled = BackUpItem.IsEnabled = RestoreItem.IsEnabled =
            state.Action is Next.Play or Next.Update or Next.Repair;
    }

    /// <summary>
    /// Whether a file the manifest lists is gone. Packages an update is about to replace are
    /// left out, since the update brings their files.
    /// </summary>
    private bool FilesMissing(Manifest manifest)
    {
        var changed = m_installer.ChangedPackages(manifest);
        return manifest.Packages.Where(p => !changed.Contains(p.Name)).SelectMany(p => p.Files)
            .Any(f => !File.Exists(Path.Combine(m_folder.Root, f.Path.Replace('/', Path.DirectorySeparatorChar))));
    }

    /// <summary>Shows what the work under way is doing on the state line.</summary>
    private void SetStatus(string title, string detail, bool problem = false)
    {
        StatusTitle.Text = title;
        StatusTitle.Foreground = Brush(problem ? "Problem" : "Text");
        StatusDetail.Text = detail;
    }

    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var brush) && brush is IBrush found ? found : Brushes.White;

    private void SetBusy(string label)
    {
        m_busy = label;
        PlayButton.Content = Loc.T(label);
        PlayButton.IsEnabled = false;
        AccountPill.IsEnabled = false;
        RepairItem.IsEnabled = RestoreItem.IsEnabled = false;
    }

    private bool GameRunning => m_game is { HasExited: false };

    /// <summary>
    /// Runs one piece of the window's work with the button busy. What it returns is shown under
    /// the state afterwards; a failure shows under <paramref name="failTitle"/>. Work that can be
    /// stopped is stopped when the player closes the window and says yes. While the game runs the
    /// button stays as it is and the state line comes back to Playing.
    /// </summary>
    private async Task RunAsync(string busy, string failTitle, bool stoppable, Func<CancellationToken, Task<string?>> work)
    {
        bool playing = GameRunning;
        if (!playing)
            SetBusy(busy);
        using var cancel = new CancellationTokenSource();
        if (stoppable)
            m_work = cancel;
        string? done = null;
        Exception? failed = null;
        try
        {
            done = await work(cancel.Token);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            LauncherLog.Write(m_folder, $"{failTitle}: {ex}");
            failed = ex;
        }
        m_work = null;
        HideProgress();
        if (m_quitAfterWork)
        {
            Quit();
            return;
        }
        if (playing)
            SetStatus(Loc.T("Playing"), Loc.T("the game's server stops when you close the game"));
        else
        {
            m_busy = null;
            ShowState();
        }
        ShowLastBackup();
        if (failed != null)
            SetStatus(Loc.T(failTitle), failed.Message, problem: true);
        else if (done != null)
            StatusDetail.Text = done;
    }

    private async void Play_Click(object? sender, RoutedEventArgs e)
    {
        switch (m_next)
        {
            case Next.Install:
            case Next.Continue:
                await InstallAsync();
                break;
            case Next.Repair:
                await RunAsync("Repairing…", "The repair stopped", true, async cancel =>
                {
                    await QuickRepairAsync(cancel);
                    return Loc.T("the game is repaired");
                });
                break;
            case Next.Update:
                await UpdateAsync();
                break;
            case Next.Play:
                await PlayAsync();
                break;
        }
    }

    // ---- Update check, install, update and repair ----

    private async void CheckForUpdates_Click(object? sender, RoutedEventArgs e)
    {
        if (m_stockClient && m_busy == null)
            await CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        m_checkText = "checking…";
        m_checkProblem = "";
        ShowState();
        try
        {
            await FetchAsync();
            m_check.PublishLatestVersion(m_manifest!);
            m_checkText = "up to date";
        }
        catch (Exception ex)
        {
            LauncherLog.Write(m_folder, $"Couldn't check for updates: {ex}");
            m_checkText = "Couldn't check for updates";
            m_checkProblem = Web.Describe(ex);
        }
        ShowState();
        // A game ready to play finishes its monster paths while the launcher is open.
        if (m_next == Next.Play && m_manifest != null && FirstZones(m_manifest).All(m_nav.IsGroupBuilt))
            StartBackgroundPaths(m_manifest);
    }

    private async Task<Manifest> FetchAsync()
    {
        m_manifest = await m_check.FetchAsync();
        ShowNotes();
        return m_manifest;
    }

    /// <summary>The manifest fetched this session, else the one cached, else a fresh one.</summary>
    private async Task<Manifest> ManifestAsync() => m_manifest ?? m_check.LoadCached() ?? await FetchAsync();

    private Task InstallAsync() => RunAsync("Installing…", "The install stopped", true, async cancel =>
    {
        SetStatus(Loc.T("Getting ready"), "");
        var manifest = await FetchAsync();
        if (await m_installer.RefreshLauncherBeforeResumingAsync(manifest, cancel))
        {
            SetStatus(Loc.T("Updating the launcher"), "");
            RestartLauncher();
            return null;
        }
        ShowProgress("FIRST INSTALL", Loc.T("Setting up DalteNor"),
            [Loc.T("The launcher builds everything from your own World of Warcraft files. You can close it and come back; it carries on where it stopped.")],
            Installer.Steps, m_installer.CompletedSteps);
        SetStatus(Loc.T("Setting up DalteNor"), "");
        await m_installer.InstallAsync(manifest, Reporter(), cancel);
        return null;
    });

    private async Task UpdateAsync()
    {
        if (GameRunning)
        {
            SetStatus(Loc.T("Close the game first"), Loc.T("the update replaces files the game has open"), problem: true);
            return;
        }
        await RunAsync("Updating…", "The update stopped", true, async cancel =>
        {
            var manifest = await ManifestAsync();
            string patch = manifest.Version.PatchName;
            ShowProgress("UPDATE", Loc.T("Updating to {0}", patch),
                [Loc.T("Your characters and unlocks are backed up first and stay as they are. You can close the launcher and come back; it carries on where it stopped.")],
                Installer.UpdateSteps, null);
            SetStatus(Loc.T("Updating to {0}", patch), "");
            if (await m_installer.UpdateAsync(manifest, Reporter(), cancel))
            {
                RestartLauncher();
                return null;
            }
            return Loc.T("updated to {0}", patch);
        });
    }

    private async void Repair_Click(object? sender, RoutedEventArgs e)
    {
        if (m_busy != null)
            return;
        if (!await AskWindow.AskAsync(this, Loc.T("Repair checks every game file, downloads the ones that are missing or damaged and reloads the world. It takes a minute or two. Your characters and unlocks are backed up first and stay as they are.\n\nRepair the game now?"), "Repair", "Cancel"))
            return;
        if (GameRunning)
        {
            SetStatus(Loc.T("Close the game first"), Loc.T("the repair replaces files the game has open"), problem: true);
            return;
        }
        await RunAsync("Repairing…", "The repair stopped", true, async cancel =>
        {
            var manifest = await ManifestAsync();
            ShowProgress("REPAIR", Loc.T("Repairing DalteNor"),
                [Loc.T("The launcher checks every game file, puts back the ones that are missing or damaged and reloads the world. Your characters and unlocks are backed up first and stay as they are.")],
                Installer.RepairSteps, null);
            SetStatus(Loc.T("Repairing DalteNor"), "");
            await m_installer.RepairAsync(manifest, thorough: true, Reporter(), cancel);
            return Loc.T("the game is repaired");
        });
    }

    /// <summary>
    /// The quick repair, as before Play: it checks that every file is there and shows its screen
    /// only once it has something to put right.
    /// </summary>
    private async Task QuickRepairAsync(CancellationToken cancel)
    {
        var manifest = await ManifestAsync();
        bool shown = false;
        var reporter = new Progress<InstallProgress>(report =>
        {
            if (report.Fixing && !shown)
            {
                shown = true;
                ShowProgress("REPAIR", Loc.T("Repairing DalteNor"),
                    [Loc.T("Some game files were missing or damaged, so the launcher puts them back. Your characters and unlocks stay as they are.")],
                    Installer.RepairSteps, null);
            }
            if (shown)
                ShowReport(report);
        });
        try
        {
            await m_installer.RepairAsync(manifest, thorough: false, reporter, cancel);
        }
        finally
        {
            HideProgress();
        }
    }

    /// <summary>
    /// Starts the launcher's new copy from the game folder and ends this one at once: the new
    /// copy waits only a few seconds for this one to let go.
    /// </summary>
    private void RestartLauncher()
    {
        var start = new ProcessStartInfo(Path.Combine(m_folder.Root, Installer.LauncherFileName))
        {
            WorkingDirectory = m_folder.Root,
            UseShellExecute = false,
        };
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
            start.ArgumentList.Add(argument);
        Process.Start(start)?.Dispose();
        Quit();
    }

    // ---- The progress screen ----

    private void ShowProgress(string kicker, string title, string[] body, string[] steps, ISet<string>? done)
    {
        ProgressKicker.Text = Loc.T(kicker);
        ProgressTitle.Text = title;
        ProgressBody.Children.Clear();
        foreach (var paragraph in body)
            ProgressBody.Children.Add(new TextBlock { Text = paragraph, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19 });
        m_steps = steps;
        m_stepLines.Clear();
        StepList.Children.Clear();
        foreach (var step in steps)
        {
            var line = new TextBlock { FontSize = 13 };
            m_stepLines.Add(line);
            StepList.Children.Add(line);
        }
        TickSteps(-1, done);
        ProgressStep.Text = "";
        ProgressDetail.Text = "";
        ProgressBar.IsIndeterminate = true;
        NotesCard.IsVisible = false;
        ProgressCard.IsVisible = true;
    }

    /// <summary>Ticks the steps before the current one and those already done.</summary>
    private void TickSteps(int current, ISet<string>? done)
    {
        for (int i = 0; i < m_steps.Length; i++)
        {
            bool ticked = i < current || (done?.Contains(m_steps[i]) ?? false);
            m_stepLines[i].Text = (ticked ? "✓  " : "•  ") + Loc.T(m_steps[i]);
            m_stepLines[i].Foreground = Brush(ticked ? "Ok" : i == current ? "Text" : "Muted");
            m_stepLines[i].FontWeight = i == current ? FontWeight.SemiBold : FontWeight.Normal;
        }
    }

    private IProgress<InstallProgress> Reporter() => new Progress<InstallProgress>(ShowReport);

    private void ShowReport(InstallProgress report)
    {
        if (report.Step != null)
        {
            int current = Array.IndexOf(m_steps, report.Step);
            if (current >= 0)
                TickSteps(current, null);
            ProgressStep.Text = Loc.T(Installer.InProgress(report.Step));
        }
        ProgressDetail.Text = report.Detail ?? "";
        ShowFraction(report.Fraction);
    }

    /// <summary>The thin bar: how much is done, or moving when that isn't known.</summary>
    private void ShowFraction(double fraction)
    {
        ProgressBar.IsIndeterminate = fraction < 0;
        if (fraction >= 0)
            ProgressBar.Value = fraction;
    }

    private void HideProgress()
    {
        ProgressCard.IsVisible = false;
        NotesCard.IsVisible = true;
    }

    // ---- Play ----

    /// <summary>
    /// Play's steps, in order: the quick repair, the first zones' monster paths, the log trim,
    /// the game's server (a world database the server refuses is reloaded and the start goes
    /// on), and the game.
    /// </summary>
    internal static async Task<T> PlayStepsAsync<T>(Func<Task> repair, Func<Task> firstZones, Action trimLogs,
        Func<Task> startServer, Func<Task> reloadWorld, Func<Task<T>> startGame)
    {
        await repair();
        await firstZones();
        trimLogs();
        try
        {
            await startServer();
        }
        catch (WorldDatabaseException)
        {
            await reloadWorld();
            await startServer();
        }
        return await startGame();
    }

    private Task PlayAsync() => RunAsync("Starting…", "The game couldn't start", false, async cancel =>
    {
        var manifest = await ManifestAsync();
        var since = DateTime.UtcNow;
        try
        {
            m_game = await PlayStepsAsync(
                () => QuickRepairAsync(cancel),
                () => BuildFirstZonesAsync(manifest, cancel),
                () =>
                {
                    m_settings.RunLogOffset = ServerLogTrim.Trim(m_folder, m_settings.RunLogOffset);
                    m_settings.Save();
                },
                () => StartServerAsync(cancel),
                () =>
                {
                    SetStatus(Loc.T("Reloading the world"), Loc.T("the world database didn't match the server (about a minute)"));
                    return m_installer.ReloadWorldAsync(new Progress<InstallProgress>(_ => { }), cancel);
                },
                StartGameAsync);
        }
        catch
        {
            await m_server.StopAsync();
            throw;
        }

        SetBusy("Playing");
        SetStatus(Loc.T("Playing"), Loc.T("the game's server stops when you close the game"));
        StartRunCollection();
        await m_game.WaitForExitAsync();
        m_game.Dispose();
        m_game = null;

        SetBusy("Closing…");
        SetStatus(Loc.T("Closing"), Loc.T("saving and stopping the game's server"));
        await EndCoopAsync();
        await CountCharactersAsync();
        await m_server.StopAsync();
        await StopRunCollectionAsync();
        if (CrashReports.GameCrashedInVulkanDriver(m_folder, since))
        {
            m_settings.UseDirectX12 = true;
            m_settings.Save();
            await AskWindow.TellAsync(this, Loc.T("The game crashed inside your graphics driver. It will use DirectX 12 from now on, so press Play to try again.\n\nUpdating your graphics driver may also fix it."));
        }
        await OfferCrashReportAsync();
        return null;
    });

    private async Task StartServerAsync(CancellationToken cancel)
    {
        SetStatus(Loc.T("Starting"), "");
        await m_server.StartAsync(new Progress<string>(text => StatusDetail.Text = text), cancel);
    }

    private async Task<Process> StartGameAsync()
    {
        await SyncAccountsAsync();
        SetStatus(Loc.T("Starting the game"), "");
        if (!File.Exists(m_folder.GameExe))
            throw new InvalidOperationException(Loc.T("{0} is missing. {1}", m_folder.GameExeName, LocalServer.RepairAdvice));
        var start = new ProcessStartInfo(m_folder.GameExe) { WorkingDirectory = m_folder.Root, UseShellExecute = false };
        // Set after the game crashed in a Vulkan driver.
        if (m_settings.UseDirectX12)
            start.ArgumentList.Add("-d3d12");
        var game = Process.Start(start)!;
        await Task.WhenAny(game.WaitForExitAsync(), Task.Delay(GameStartWait));
        if (game.HasExited)
            throw new InvalidOperationException(Loc.T("The game closed while starting. Its log is {0}.", m_folder.ClientLog));
        return game;
    }

    // ---- Monster paths ----

    /// <summary>The zones built before Play: the manifest's first group.</summary>
    internal static IEnumerable<NavGroup> FirstZones(Manifest manifest) => manifest.NavGroups.Take(1);

    /// <summary>The zones built in the background afterwards: every other group.</summary>
    internal static IEnumerable<NavGroup> LaterZones(Manifest manifest) => manifest.NavGroups.Skip(1);

    /// <summary>
    /// Sets how the builder works: the cores of the current setting, read again for each tile;
    /// waiting while the game runs unless the player builds while playing; below normal priority.
    /// </summary>
    internal static void Configure(NavBuilder nav, LauncherSettings settings, Func<bool> inBackground, Func<bool> gameRunning)
    {
        nav.Workers = () => LauncherSettings.Workers(inBackground() ? settings.BackgroundCores : settings.InstallCores);
        nav.Paused = () => gameRunning() && !settings.BuildWhilePlaying;
        nav.Priority = ProcessPriorityClass.BelowNormal;
    }

    private async Task BuildFirstZonesAsync(Manifest manifest, CancellationToken cancel)
    {
        var groups = FirstZones(manifest).Where(g => !m_nav.IsGroupBuilt(g)).ToList();
        if (groups.Count > 0)
        {
            bool ready = groups.All(g => g.Download != null);
            string[] body = [Loc.T("Every zone gets a map of where creatures can walk, climb and fit. Monsters use it to chase you around trees, up ramps and through doorways instead of running into walls, and the horde uses it to spawn only where it can reach you, never inside a rock or on a rooftop."), .. ready
                ? new[] { Loc.T("They come ready-made, a {0} MB download for every zone.", manifest.NavGroups.Sum(g => g.Download?.Size ?? 0) / 1048576) }
                : new[] { Loc.T("It's worked out from your own game files, one 533-yard square at a time. Westfall, The Barrens and Duskwood come first; the harder zones finish in the background while you play."),
                   Loc.T("This is heavy work and only happens once. Your processor can sit at 100% and your fans may spin up until it's done. To use fewer cores, open the ••• menu next to Play and choose Monster path build speed.") }];
            ShowProgress("Monster paths", Loc.T("Teaching monsters to find their way"), body, [], null);
            SetStatus(Loc.T("Teaching monsters to find their way"), "");
            try
            {
                foreach (var group in groups)
                    await GetGroupAsync(group, cancel);
            }
            finally
            {
                HideProgress();
            }
        }
        StartBackgroundPaths(manifest);
    }

    private void StartBackgroundPaths(Manifest manifest)
    {
        if (!m_background.IsCompleted)
            return;
        var groups = LaterZones(manifest).Where(g => !m_nav.IsGroupBuilt(g)).ToList();
        if (groups.Count > 0)
            m_background = BuildInBackgroundAsync(groups);
    }

    private async Task BuildInBackgroundAsync(List<NavGroup> groups)
    {
        m_navInBackground = true;
        BackgroundText.IsVisible = true;
        try
        {
            foreach (var group in groups)
                await GetGroupAsync(group, m_quit.Token);
        }
        catch (Exception ex)
        {
            LauncherLog.Write(m_folder, $"The monster paths stopped in the background: {ex}");
        }
        m_navInBackground = false;
        BackgroundText.IsVisible = false;
    }

    /// <summary>
    /// One group's monster paths: its ready-made download when it has one, else (or when the
    /// download fails) built here, after asking how hard the PC should work.
    /// </summary>
    private async Task GetGroupAsync(NavGroup group, CancellationToken cancel)
    {
        bool background = m_navInBackground;
        if (group.Download is { } download)
        {
            try
            {
                if (!background)
                    ProgressStep.Text = Loc.T("Downloading monster paths");
                string zip = await m_installer.FetchAsync(download.Url, download.Sha256, bytes =>
                    Dispatcher.UIThread.Post(() => ShowDownload(group, bytes, download.Size, background)), cancel);
                m_nav.InstallDownloaded(group, zip);
                File.Delete(zip);
                return;
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested)
            {
                LauncherLog.Write(m_folder, $"The monster paths for {group.Name} didn't download: {ex}");
                if (!background)
                    ProgressDetail.Text = Loc.T("The download didn't work, so the launcher builds the monster paths for {0}", group.Name);
            }
        }
        if (!m_settings.BuildSpeedChosen)
            await BuildSpeedWindow.AskAsync(this, m_settings);
        if (!background)
            ProgressStep.Text = Loc.T("Building monster paths: {0}", group.Name);
        await m_nav.BuildGroupAsync(group, new Progress<NavProgress>(p => ShowBuild(p, background)), cancel);
    }

    private void ShowDownload(NavGroup group, long bytes, long size, bool background)
    {
        if (background)
        {
            BackgroundText.Text = Loc.T("{0}: downloading monster paths in the background, {1} of {2} MB",
                group.Name, bytes / 1048576, size / 1048576);
            return;
        }
        ProgressDetail.Text = Loc.T("{0:0.0} of {1:0.0} MB", bytes / 1.048576e6, size / 1.048576e6);
        ShowFraction(size > 0 ? (double)bytes / size : -1);
    }

    private void ShowBuild(NavProgress progress, bool background)
    {
        int workers = m_nav.Workers();
        string cores = workers == 1 ? Loc.T("1 core") : Loc.T("{0} cores", workers);
        if (background)
        {
            BackgroundText.Text = Loc.T("{0}: building monster paths in the background, {1} of {2} areas on {3}",
                progress.Group, progress.Done, progress.Total, cores);
            return;
        }
        ProgressDetail.Text = Loc.T("{0} of {1} areas on {2}. High CPU use is expected and only happens once.",
            progress.Done, progress.Total, cores);
        ShowFraction(progress.Total > 0 ? (double)progress.Done / progress.Total : -1);
    }

    // ---- The ••• menu ----

    private void More_Click(object? sender, RoutedEventArgs e) => Menu.Open(MoreButton);

    private void BuildWhilePlaying_Click(object? sender, RoutedEventArgs e) =>
        Toggle(BuildWhilePlayingItem, ref m_settings.BuildWhilePlaying);

    private void KeepInTray_Click(object? sender, RoutedEventArgs e) => Toggle(KeepInTrayItem, ref m_settings.KeepInTray);

    private void SendRunData_Click(object? sender, RoutedEventArgs e)
    {
        Toggle(SendRunDataItem, ref m_settings.SendRunData);
        RunDataSwitched();
    }

    private void AskToSendCrashes_Click(object? sender, RoutedEventArgs e) =>
        Toggle(AskToSendCrashesItem, ref m_settings.AskToSendCrashes);

    /// <summary>Flips one of the menu's settings and saves it at once.</summary>
    private void Toggle(MenuItem item, ref bool setting)
    {
        setting = !setting;
        item.IsChecked = setting;
        m_settings.Save();
    }

    private async void BuildSpeed_Click(object? sender, RoutedEventArgs e) =>
        await BuildSpeedWindow.AskAsync(this, m_settings);

    private async void BackUp_Click(object? sender, RoutedEventArgs e)
    {
        // A backup may be made while the game runs, but not during other work.
        if (m_busy != null && !GameRunning)
            return;
        await RunAsync("Backing up…", "The backup couldn't be saved", false, async cancel =>
        {
            SetStatus(Loc.T("Backing up your save data"), "");
            string zip = await m_backups.BackUpAsync("", cancel);
            if (!GameRunning)
                await m_server.StopAsync();
            Platform.ShowFile(zip);
            return Loc.T("saved {0}", Path.GetFileName(zip));
        });
    }

    private async void Restore_Click(object? sender, RoutedEventArgs e)
    {
        if (m_busy != null)
            return;
        Directory.CreateDirectory(m_backups.Folder);
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Choose a save backup"),
            FileTypeFilter = [new FilePickerFileType(Loc.T("Save backups")) { Patterns = ["*.zip"] }],
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(m_backups.Folder),
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } zip)
            await RestoreAsync(zip);
    }

    private async Task RestoreAsync(string zip)
    {
        string name = Path.GetFileName(zip);
        if (!await AskWindow.AskAsync(this, Loc.T("Restore {0}?\n\nEvery account's characters, gold, unlocks and settings go back to how they were in that backup. The launcher backs up how things are now first.", name), "Restore", "Cancel"))
            return;
        await RunAsync("Restoring…", "The backup couldn't be restored", false, async cancel =>
        {
            SetStatus(Loc.T("Restoring your save data"), "");
            try
            {
                await m_backups.RestoreAsync(zip, cancel);
                await ReloadAccountsAsync();
            }
            finally
            {
                await m_server.StopAsync();
            }
            return Loc.T("restored {0}", name);
        });
    }

    /// <summary>The restore item's description, with the time of the newest backup.</summary>
    private void ShowLastBackup()
    {
        ToolTip.SetTip(RestoreItem, m_backups.LastBackupTime is { } time
            ? Loc.T("Puts back the save data from a backup file. Last backup: {0}.", time.ToString(Loc.T("d MMMM, HH:mm"), CultureInfo.InvariantCulture))
            : Loc.T("Puts back the save data from a backup file."));
    }

    private void OpenAddOns_Click(object? sender, RoutedEventArgs e) => OpenFolder(m_folder.AddOns);

    private void OpenLogs_Click(object? sender, RoutedEventArgs e) => OpenFolder(m_folder.ServerLogs);

    private void OpenGameFolder_Click(object? sender, RoutedEventArgs e) => OpenFolder(m_folder.Root);

    private static void OpenFolder(string path)
    {
        // A folder the game hasn't made yet is made, so the file manager has something to open.
        Directory.CreateDirectory(path);
        Platform.OpenFolder(path);
    }

    // ---- The account pill, the language chooser, the patch notes and the bottom bar ----

    private void AccountPill_Click(object? sender, RoutedEventArgs e) => AccountMenu.Open(AccountPill);

    private void Language_Click(object? sender, RoutedEventArgs e) => LanguageMenu.Open(LanguageButton);

    private void ChooseLanguage(string code)
    {
        GameConfig.WriteLanguage(m_folder, code);
        Loc.Use(code);
        Loc.Apply(this);
        ShowTexts();
    }

    private void Discord_Click(object? sender, RoutedEventArgs e) => Platform.OpenUrl(DiscordUrl);

    private void Coffee_Click(object? sender, RoutedEventArgs e) => Platform.OpenUrl(CoffeeUrl);

    /// <summary>
    /// The notes of the fetched manifest, else of the cached one, else the game folder's own
    /// changelog; newest first, one page a note.
    /// </summary>
    private void ShowNotes()
    {
        var manifest = m_manifest ?? (m_folder.HasClient ? m_check.LoadCached() : null);
        var notes = manifest?.Notes is { Count: > 0 } fetched ? fetched : m_check.LocalNotes();
        m_notes = notes.OrderByDescending(n => n.Version).ToList();
        m_page = Math.Min(m_page, Math.Max(0, m_notes.Count - 1));
        ShowPage();
    }

    private void ShowPage()
    {
        NoteBody.Children.Clear();
        OlderButton.IsEnabled = m_page < m_notes.Count - 1;
        NewerButton.IsEnabled = m_page > 0;
        if (m_notes.Count == 0)
        {
            NoteTitle.Text = "";
            PageText.Text = "";
            NoteBody.Children.Add(new TextBlock
            {
                Text = Loc.T("Patch notes appear here once the launcher can reach GitHub."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("Muted"),
                FontSize = 13,
            });
            return;
        }
        var note = m_notes[m_page];
        NoteTitle.Text = note.Version?.PatchName ?? "";
        foreach (var line in (note.Text ?? "").Split('\n'))
            NoteBody.Children.Add(NoteLine(line.TrimEnd()));
        PageText.Text = Loc.T("{0} of {1}", m_page + 1, m_notes.Count);
        NoteScroll.Offset = default;
    }

    /// <summary>One line of a note; a changed value shows its old and new values in their colours.</summary>
    private TextBlock NoteLine(string line)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19 };
        if (line.StartsWith('#'))
        {
            text.FontWeight = FontWeight.SemiBold;
            line = line.TrimStart('#', ' ');
        }
        else if (line.StartsWith("- ") || line.StartsWith("* "))
            line = "•  " + line[2..];

        var changes = ValueChange.Matches(line);
        if (changes.Count == 0)
        {
            text.Text = line;
            return text;
        }
        var inlines = new InlineCollection();
        int at = 0;
        foreach (Match change in changes)
        {
            inlines.Add(new Run(line[at..change.Index]));
            inlines.Add(new Run(change.Groups[1].Value) { Foreground = Brush("NoteOldValue") });
            inlines.Add(new Run(" → "));
            inlines.Add(new Run(change.Groups[2].Value) { Foreground = Brush("NoteNewValue") });
            at = change.Index + change.Length;
        }
        inlines.Add(new Run(line[at..]));
        text.Inlines = inlines;
        return text;
    }

    private void Older_Click(object? sender, RoutedEventArgs e)
    {
        m_page++;
        ShowPage();
    }

    private void Newer_Click(object? sender, RoutedEventArgs e)
    {
        m_page--;
        ShowPage();
    }

    // ---- Showing, hiding and quitting ----

    private void BringForward()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void MakeTray()
    {
        var open = new NativeMenuItem(Loc.T("Open launcher"));
        open.Click += (_, _) => BringForward();
        var quit = new NativeMenuItem(Loc.T("Quit"));
        quit.Click += async (_, _) => await QuitAsked();
        m_tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ElvoBex/art/icon.ico"))),
            ToolTipText = "DalteNor",
            Menu = new NativeMenu { open, quit },
        };
        m_tray.Clicked += (_, _) => BringForward();
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { m_tray });
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (m_quitting)
            return;
        // The app runs until it is shut down explicitly: closing the window leaves the launcher
        // in the tray, or quits.
        e.Cancel = true;
        if (m_work != null)
        {
            if (await AskWindow.AskAsync(this, Loc.T("Stop installing? The launcher carries on where it stopped next time.")))
            {
                m_quitAfterWork = true;
                m_work?.Cancel();
            }
            return;
        }
        if (Platform.HasTray && m_settings.KeepInTray)
            Hide();
        else
            await QuitAsked();
    }

    /// <summary>The player asked to quit: not while the game runs on the launcher's server.</summary>
    private async Task QuitAsked()
    {
        if (GameRunning)
        {
            BringForward();
            await AskWindow.TellAsync(this, Loc.T("Close the game first. The launcher keeps the game's server running until then."));
            return;
        }
        Quit();
    }

    /// <summary>Ends the launcher.</summary>
    private void Quit()
    {
        m_quitting = true;
        m_quit.Cancel();
        m_tray?.Dispose();
        StopCoop();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
        else
            Close();
    }
}

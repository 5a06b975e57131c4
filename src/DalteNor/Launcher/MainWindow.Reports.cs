using System.IO;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace DalteNor.Launcher;

// Run data, the leaderboard file the game reads, crash reports and bug reports.
public partial class MainWindow
{
    private static readonly TimeSpan RunCollectEvery = TimeSpan.FromMinutes(1);

    private DispatcherTimer? m_runTimer;
    // The collection under way, so a slow upload and the next tick never overlap.
    private Task m_collection = Task.CompletedTask;

    /// <summary>At start, with the stock client there: the run-data question once, then the crash check.</summary>
    private async Task ReportsAtStartAsync()
    {
        await AskRunDataOnceAsync();
        await OfferCrashReportAsync();
    }

    private async Task AskRunDataOnceAsync()
    {
        if (m_settings.RunDataAsked || !RunUpload.IsConfigured)
            return;
        bool yes = await AskWindow.AskAsync(this, Loc.T("DalteNor is in early access. Can the launcher send data about your runs to help balance the game?\n\nAfter each run it sends your build, picks, boss times and how the run ended, with a random id for this install. No names, chat or files. You can turn it off any time in the … menu."));
        m_settings.SendRunData = yes;
        SendRunDataItem.IsChecked = yes;
        RunDataSwitched();
    }

    /// <summary>The question answered, or the ••• toggle switched: runs from before switching on are never sent.</summary>
    private void RunDataSwitched()
    {
        m_settings.RunDataAsked = true;
        if (m_settings.SendRunData)
            m_settings.RunLogOffset = RunRecords.SkipTo(m_folder);
        m_settings.Save();
    }

    /// <summary>While the server runs, runs are collected every minute or so.</summary>
    private void StartRunCollection()
    {
        m_runTimer = new DispatcherTimer { Interval = RunCollectEvery };
        m_runTimer.Tick += (_, _) =>
        {
            if (m_collection.IsCompleted)
                m_collection = CollectRunsAsync();
        };
        m_runTimer.Start();
    }

    /// <summary>After the server stops: the last of the runs, and the board file for the next game.</summary>
    private async Task StopRunCollectionAsync()
    {
        m_runTimer?.Stop();
        m_runTimer = null;
        await m_collection;
        await (m_collection = CollectRunsAsync());
    }

    /// <summary>
    /// New runs from the server's log go to the outbox and up to the stats service with the board
    /// fetched back; then the board file the game reads is written.
    /// </summary>
    private async Task CollectRunsAsync()
    {
        bool reached = false;
        try
        {
            m_settings.RunLogOffset = await Task.Run(() => RunRecords.Collect(m_folder, m_settings, m_settings.RunLogOffset));
            m_settings.Save();
            if (RunUpload.IsConfigured)
            {
                await RunUpload.SendRunsAsync(m_folder);
                Leaderboard.SaveServerBoard(m_folder, await RunUpload.GetBoardAsync(m_settings.InstallId));
                m_settings.BoardSyncedAt = Leaderboard.SyncStamp();
                m_settings.Save();
                reached = true;
            }
        }
        catch (Exception e) when (Web.IsProblem(e) || e is IOException)
        {
            LauncherLog.Write(m_folder, "Run data: " + e.Message);
        }
        Leaderboard.Write(m_folder, m_settings, reached, RunRecords.Pending(RunRecords.Outbox(m_folder)).Count());
    }

    /// <summary>At start and after each game: offers to send a report of what crashed since the last look.</summary>
    private async Task OfferCrashReportAsync()
    {
        List<string> crashed = CrashReports.CrashedSince(m_folder, DateTimeOffset.FromUnixTimeSeconds(m_settings.CrashCheckedAt).UtcDateTime);
        m_settings.CrashCheckedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        m_settings.Save();
        if (crashed.Count == 0 || !m_settings.AskToSendCrashes || !RunUpload.IsConfigured)
            return;
        string names = string.Join(Loc.T(" and "), crashed.Select(name => Loc.T(name)));
        // The names open the sentence: "The game and the launcher crashed last time."
        names = char.ToUpperInvariant(names[0]) + names[1..];
        if (!await AskWindow.AskAsync(this, Loc.T("{0} crashed last time. Send a crash report to the developer?\n\nIt holds the game's server and client logs, your character names and your game settings. You'll get a reference to put in your bug report.", names)))
            return;
        try
        {
            string reference = await CrashReports.SendAsync(m_folder, crashed);
            await AskWindow.TellAsync(this, Loc.T("Your crash report was sent. Reference: {0}\n\nPut this reference in your bug report on GitHub or Discord.", reference));
        }
        catch (Exception e) when (Web.IsProblem(e) || e is IOException)
        {
            LauncherLog.Write(m_folder, "Crash report: " + e.Message);
            await AskWindow.TellAsync(this, Loc.T("The crash report couldn't be sent") + "\n\n" + Loc.T("Use Report a bug to save your logs and attach them to your bug report."));
        }
    }

    /// <summary>Saves the logs, sends them when the player agrees, shows the zip and opens the bug form.</summary>
    private async void ReportBug_Click(object? sender, RoutedEventArgs e)
    {
        string? zip = await SaveLogsAsync();
        if (zip == null)
            return;
        if (RunUpload.IsConfigured && await AskWindow.AskAsync(this, Loc.T("Send your logs to the developer with this bug report?\n\nThey hold the game's server and client logs, your character names and your game settings. You'll get a reference to put in your report.")))
        {
            try
            {
                string reference = await RunUpload.SendReportAsync(zip);
                await AskWindow.TellAsync(this, Loc.T("Your logs were sent. Reference: {0}\n\nPut this reference in your bug report on GitHub or Discord.", reference));
            }
            catch (Exception ex) when (Web.IsProblem(ex))
            {
                LauncherLog.Write(m_folder, "Bug report: " + ex.Message);
                await AskWindow.TellAsync(this, Loc.T("The logs couldn't be sent") + "\n\n" + Loc.T("They were saved on your desktop instead. Attach that file to your bug report."));
            }
        }
        Platform.ShowFile(zip);
        Platform.OpenUrl($"https://github.com/{UpdateCheck.Repository}/issues/new");
    }

    private async void SaveLogs_Click(object? sender, RoutedEventArgs e)
    {
        if (await SaveLogsAsync() is { } zip)
            Platform.ShowFile(zip);
    }

    /// <summary>The zip of the logs on the desktop, or null when it couldn't be saved (the player is told).</summary>
    private async Task<string?> SaveLogsAsync()
    {
        try
        {
            NoteCoop();
            return await Task.Run(() => LogBundle.Save(m_folder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await AskWindow.TellAsync(this, Loc.T("The logs couldn't be saved") + "\n\n" + ex.Message);
            return null;
        }
    }
}

/*
 * Each test uses a GameFolder rooted in a fresh temporary folder. A level-up log is collected into
 * a gzipped outbox record, and the best clear is written to the board file. Crash files are
 * counted by write time, and a log bundle zip is checked for what it holds and leaves out.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>Run data, the board file, crash checks and log bundles.</summary>
public class ReportsTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own root.
    /// </summary>
    private readonly string m_root = Path.Combine(Path.GetTempPath(), "elvobex-reports-" + Guid.NewGuid().ToString("N"));
    private readonly GameFolder m_folder;

    public ReportsTests()
    {
        Directory.CreateDirectory(m_root);
        m_folder = NewFolder(m_root);
    }

    public void Dispose() => Directory.Delete(m_root, true);

    /// <summary>
    /// GameFolder's constructor that takes the root is not public, so it is called through
    /// reflection.
    /// </summary>
    internal static GameFolder NewFolder(string root) => (GameFolder)Activator.CreateInstance(typeof(GameFolder),
        BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { root }, null)!;

    /// <summary>
    /// Three log lines from one run of Aria, class 4: the loadout, a boss clear at level 12 in
    /// 300000 ms, and the fall that ends the run.
    /// </summary>
    private const string Run =
        "2026-01-02 10:00:00 [LevelUp] (acc 1, guid 7, name Aria, lvl 1) Bonk loadout: Aria takes the blade\n" +
        "2026-01-02 10:05:00 [LevelUp] (acc 1, guid 7, name Aria, lvl 12) Bonk clear: Aria clears level 12 at run minute 5.0 in 300000 ms (boss, class 4): coop 0, gm 0, board -1, gear 1\n" +
        "2026-01-02 10:06:00 [LevelUp] (acc 1, guid 7, name Aria, lvl 12) Bonk end: Aria falls at run minute 6.0 (level 12, class 4)\n";

    [Fact]
    public void FinishedRunGoesToTheOutboxAndItsBestToTheBoardFile()
    {
        Directory.CreateDirectory(m_folder.ServerLogs);
        Directory.CreateDirectory(m_folder.ServerRun);
        File.WriteAllText(RunRecords.LevelUpLog(m_folder), Run);
        var settings = LauncherSettings.Load(m_folder);

        // Collecting from position 0 reads the whole log and returns the same position SkipTo
        // reports, which the second Collect below starts from.
        Assert.Equal(RunRecords.SkipTo(m_folder), RunRecords.Collect(m_folder, settings, 0));

        string record = Assert.Single(RunRecords.Pending(RunRecords.Outbox(m_folder)));
        // Each outbox record is gzip-compressed JSON.
        using (var json = JsonDocument.Parse(new GZipStream(File.OpenRead(record), CompressionMode.Decompress)))
        {
            Assert.Equal(settings.InstallId, json.RootElement.GetProperty("install").GetString());
            Assert.True(json.RootElement.GetProperty("finished").GetBoolean());
            Assert.Equal(4, json.RootElement.GetProperty("class").GetInt32());
            // Not shared on the board, so the character's name stays home.
            Assert.DoesNotContain("Aria", json.RootElement.GetRawText());
        }

        // Collecting again from where it stopped finds nothing new.
        Assert.Equal(RunRecords.SkipTo(m_folder), RunRecords.Collect(m_folder, settings, RunRecords.SkipTo(m_folder)));

        Leaderboard.SaveServerBoard(m_folder, "season~1\ncutoff~solo~4~15~100000");
        Leaderboard.Write(m_folder, settings, true, 1);
        string[] board = File.ReadAllLines(Leaderboard.File(m_folder));
        Assert.Equal("cutoff~solo~4~15~100000", board[1]);
        // The local line holds the name, level 12, the clear time in ms and the date of the clear,
        // all taken from the log.
        Assert.Equal("local~solo~4~Aria~12~300000~2026-01-02", board[2]);
        Assert.StartsWith("sync~ok~", board[3]);
        Assert.EndsWith("~1", board[3]);
    }

    [Fact]
    public void CrashesCountOnlySinceTheLastCheck()
    {
        var since = DateTime.UtcNow.AddMinutes(-1);
        Directory.CreateDirectory(Path.Combine(m_root, "Errors"));
        Directory.CreateDirectory(m_folder.ServerLogs);
        File.WriteAllText(Path.Combine(m_root, "Errors", "crash-1.txt"), "boom");
        File.WriteAllText(Path.Combine(m_folder.ServerLogs, "Crash.log"), "old");
        File.SetLastWriteTimeUtc(Path.Combine(m_folder.ServerLogs, "Crash.log"), since.AddHours(-1));

        // crash-1.txt was written just now, after since, while Crash.log is dated an hour before
        // since, so only the game counts. With since a minute ahead, neither file counts.
        Assert.Equal(new[] { "the game" }, CrashReports.CrashedSince(m_folder, since));
        Assert.Empty(CrashReports.CrashedSince(m_folder, DateTime.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public void LogBundleHoldsTheLogsButNotTheAccountList()
    {
        Directory.CreateDirectory(m_folder.ServerLogs);
        Directory.CreateDirectory(m_folder.LauncherData);
        File.WriteAllText(Path.Combine(m_folder.ServerLogs, "Server.log"), "world up");
        File.WriteAllText(Path.Combine(m_folder.ServerLogs, "Chat.log"), "private");
        File.WriteAllText(Path.Combine(m_folder.LauncherData, "launcher.txt"), "started");
        File.WriteAllText(Path.Combine(m_folder.LauncherData, Accounts.FileName), "chosen=player");

        // Chat.log and the accounts file are left out. about.txt is added, and the logs go under
        // launcher/ and server/.
        string zip = LogBundle.SaveTo(m_folder, Path.Combine(m_root, "logs.zip"), "bug report");

        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(new[] { "about.txt", "launcher/launcher.txt", "server/Server.log" },
            archive.Entries.Select(e => e.FullName).Order());
        using var about = new StreamReader(archive.GetEntry("about.txt")!.Open());
        Assert.StartsWith("Sent for: bug report", about.ReadToEnd());
    }
}

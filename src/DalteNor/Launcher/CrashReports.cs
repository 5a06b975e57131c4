using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace DalteNor.Launcher;

/// Records the launcher's own crashes, finds out which parts of the game crashed since a given
/// time, and sends crash reports off.
static class CrashReports
{
    const string LauncherCrashFile = "Launcher crash.txt";
    const string ServerCrashFile = "Crash.log";
    /// <summary>
    /// Once past 256 KiB the file is started afresh on the next crash instead of growing without
    /// end.
    /// </summary>
    const long MaxLauncherCrashBytes = 256 * 1024;

    public static void RecordLauncherCrash(Exception error)
    {
        try
        {
            var folder = GameFolder.Find();
            var path = Path.Combine(folder.LauncherData, LauncherCrashFile);

            // Recording runs inside a crash, where the launcher data folder may not exist yet.
            Directory.CreateDirectory(folder.LauncherData);

            if (File.Exists(path) && new FileInfo(path).Length > MaxLauncherCrashBytes)
                File.Delete(path);

            // UTF-8 without a byte order mark keeps appended sections free of a BOM in the middle.
            File.AppendAllText(path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {error}{Environment.NewLine}{Environment.NewLine}",
                new UTF8Encoding(false));
        }
        catch (Exception)
        {
            // Recording a crash must never crash in turn.
        }
    }

    public static List<string> CrashedSince(GameFolder folder, DateTime sinceUtc)
    {
        var crashed = new List<string>();

        // Any .txt in the game's Errors folder written after the time counts as a game crash.
        if (NewerFiles(Path.Combine(folder.Root, "Errors"), "*.txt", sinceUtc))
            crashed.Add(Loc.Key("the game"));

        if (NewerFiles(folder.ServerLogs, ServerCrashFile, sinceUtc) ||
            NewerFiles(folder.ServerLogs, "*.dmp", sinceUtc))
            crashed.Add(Loc.Key("the game's server"));

        if (NewerFiles(folder.LauncherData, LauncherCrashFile, sinceUtc))
            crashed.Add(Loc.Key("the launcher"));

        return crashed;
    }

    /// Bundles the logs into a zip, sends it off and returns what the upload answered; the zip
    /// is removed afterwards.
    public static async Task<string> SendAsync(GameFolder folder, IEnumerable<string> crashed)
    {
        Directory.CreateDirectory(folder.LauncherData);

        var zip = Path.Combine(folder.LauncherData, "crash-report.zip");

        try
        {
            await Task.Run(() => LogBundle.SaveTo(folder, zip, "crash: " + string.Join(", ", crashed)));

            return await RunUpload.SendReportAsync(zip);
        }
        finally
        {
            // The zip is removed whether the bundling or the upload failed or succeeded.
            if (File.Exists(zip))
                File.Delete(zip);
        }
    }

    /// Whether the Windows event log holds a crash of the game inside one of the Vulkan drivers
    /// since `sinceUtc`. Always false off Windows, and where the log can't be read.
    public static bool GameCrashedInVulkanDriver(GameFolder folder, DateTime sinceUtc)
    {
        if (!Platform.IsWindows)
            return false;

        // wevtutil takes the time in UTC.
        var since = sinceUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'");
        string events;

        try
        {
            // Only the 20 newest Application Error events with ID 1000 since that time are read,
            // newest first.
            using var process = Process.Start(new ProcessStartInfo("wevtutil",
                "qe Application \"/q:*[System[Provider[@Name='Application Error'] and (EventID=1000) and " +
                "TimeCreated[@SystemTime>='" + since + "']]]\" /c:20 /rd:true /f:text")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            });

            events = process.StandardOutput.ReadToEnd();
            // Output is read to its end before waiting, so a full pipe can't stall the process;
            // the 10-second wait's result is not checked.
            process.WaitForExit(10000);
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }

        // Each chunk between "Event[n]" headers is one event; the application and the faulting
        // module must match within the same event.
        return Regex.Split(events, @"(?m)^Event\[\d+\]").Any(crashEvent =>
            crashEvent.IndexOf("Faulting application name: " + folder.GameExeName,
                               StringComparison.OrdinalIgnoreCase) >= 0 &&
            VulkanDriverModules.Any(module =>
                crashEvent.IndexOf("Faulting module name: " + module, StringComparison.OrdinalIgnoreCase) >= 0));
    }

    static readonly string[] VulkanDriverModules =
    {
        "amdvlk64.dll", "amdvlk32.dll", "nvoglv64.dll", "nvoglv32.dll",
        "igvk64.dll", "igvk32.dll", "vulkan-1.dll",
    };

    static bool NewerFiles(string directory, string pattern, DateTime sinceUtc) =>
        Directory.Exists(directory) &&
        Directory.GetFiles(directory, pattern).Any(file => File.GetLastWriteTimeUtc(file) > sinceUtc);
}

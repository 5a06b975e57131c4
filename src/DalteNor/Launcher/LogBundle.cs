/*
 * Builds a zip archive of diagnostic material for a bug report: server, database, client and
 * launcher logs, the newest client crash reports, Windows Application Error events for the game's
 * programs, and a short summary text. Save picks the desktop, or else the user profile, and a
 * timestamped name, then hands off to SaveTo, which writes the entries in a fixed order. Every
 * file goes through AddTail, which keeps at most its last 2 MiB and skips files that are missing
 * or cannot be read. The user profile path is masked only in the summary and the event text;
 * copied files are written as they are.
 */
namespace DalteNor.Launcher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class LogBundle
{
    /// <summary>
    /// 2 MiB (2,097,152 bytes) is both the tail kept from each copied file and the size above which
    /// server dumps are left out entirely.
    /// </summary>
    private const long MaxBytesPerFile = 2 * 1024 * 1024;
    private const int NewestCrashes = 3;
    private const int NewestCrashEvents = 10;
    /// <summary>
    /// Matched by file name, ignoring case, in every folder scanned by Logs.
    /// </summary>
    private static readonly string[] SkippedLogs = new[] { "Chat.log", "WoWChatLog.txt" };
    private static readonly string[] GamePrograms =
        new[] { "mangosd.exe", "realmd.exe", "mariadbd.exe", "DalteNor.exe", "ElvoBex.exe", "DalteNorLauncher.exe", "WoW.exe" };
    /// <summary>
    /// Event lines that begin with one of these, after leading spaces, are removed by
    /// PublicEventText.
    /// </summary>
    private static readonly string[] PrivateEventLines = new[] { "User:", "User Name:", "Computer:" };

    public static string Save(GameFolder folder)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // An empty or missing desktop path falls back to the profile folder.
        if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
        {
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        // The time uses a dot instead of a colon because colons are not allowed in Windows file
        // names.
        return SaveTo(folder, Path.Combine(desktop, "DalteNor logs " + DateTime.Now.ToString("yyyy-MM-dd HH.mm") + ".zip"), "bug report");
    }

    public static string SaveTo(GameFolder folder, string zip, string reason)
    {
        // ZipFile.Open in Create mode throws if the file already exists, so any earlier bundle
        // with the same name is replaced.
        if (File.Exists(zip))
        {
            File.Delete(zip);
        }
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            AddText(archive, "about.txt", About(folder, reason));
            foreach (var file in Logs(folder.ServerLogs, "*.log"))
            {
                AddTail(archive, "server/" + Path.GetFileName(file), file);
            }
            // Oversized dumps are dropped rather than cut to their tail.
            foreach (var dump in Logs(folder.ServerLogs, "*.dmp").Where(dump => new FileInfo(dump).Length <= MaxBytesPerFile))
            {
                AddTail(archive, "server/" + Path.GetFileName(dump), dump);
            }
            foreach (var file in Logs(folder.MariaDbData, "*.err"))
            {
                AddTail(archive, "server/mariadb/" + Path.GetFileName(file), file);
            }
            foreach (var file in Logs(Path.Combine(folder.Root, "Logs"), "*.*"))
            {
                AddTail(archive, "client/" + Path.GetFileName(file), file);
            }
            foreach (var file in NewestCrashFiles(folder))
            {
                AddTail(archive, "crashes/" + Path.GetFileName(file), file);
            }
            var events = WindowsCrashEvents();
            if (!string.IsNullOrEmpty(events))
            {
                AddText(archive, "crashes/windows-events.txt", events);
            }
            foreach (var file in Logs(folder.LauncherData, "*.txt"))
            {
                AddTail(archive, "launcher/" + Path.GetFileName(file), file);
            }
            AddTail(archive, "client/config.toml", folder.ClientConfig);
            // Returning inside the using still disposes the archive first, which completes the zip
            // file before the caller sees the path.
            return zip;
        }
    }

    private static IEnumerable<string> Logs(string directory, string pattern)
    {
        // A missing folder gives no files, and zero-length files are left out.
        if (!Directory.Exists(directory)) return Enumerable.Empty<string>();
        return Directory.GetFiles(directory, pattern)
            .Where(file => !SkippedLogs.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
            .Where(file => new FileInfo(file).Length > 0);
    }

    private static IEnumerable<string> NewestCrashFiles(GameFolder folder)
    {
        var errors = Path.Combine(folder.Root, "Errors");
        if (!Directory.Exists(errors))
        {
            return Enumerable.Empty<string>();
        }
        var newest = Directory.GetFiles(errors, "*.txt")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(NewestCrashes)
            .ToList();
        // Only the newest report's matching dump is added, for example "Errors/a.txt" gives
        // "Errors/a.dmp". With no reports the path is empty and fails the existence check.
        var dump = Path.ChangeExtension(newest.FirstOrDefault() ?? "", ".dmp");
        if (File.Exists(dump))
        {
            newest.Add(dump);
        }
        return newest;
    }

    private static string WindowsCrashEvents()
    {
        if (!Platform.IsWindows)
        {
            return null;
        }
        string text;
        try
        {
            // Asks wevtutil for up to 200 Application Error events with ID 1000 from the
            // Application log, newest first, as plain text.
            using var process = Process.Start(new ProcessStartInfo("wevtutil", "qe Application \"/q:*[System[Provider[@Name='Application Error'] and (EventID=1000)]]\" /c:200 /rd:true /f:text")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            // Output is read to the end before waiting, so the child cannot stall on a full output
            // pipe. The 10-second wait's result is not checked.
            text = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10000);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // A missing tool or a failed read leaves the bundle without an event file.
            return null;
        }
        // Splitting at each line that starts with "Event[n]" gives one piece per event. The text
        // before the first header fails the filter, and the ten newest matches are kept.
        var matched = Regex.Split(text, "(?m)^Event\\[\\d+\\]").Where(IsGameCrashEvent).Take(NewestCrashEvents);
        return HideUserNameInText(string.Join(Environment.NewLine, matched.Select(PublicEventText)));
    }

    private static bool IsGameCrashEvent(string crashEvent)
    {
        // A case-insensitive substring search anywhere in the event text.
        return GamePrograms.Any(program => crashEvent.IndexOf("Faulting application name: " + program, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static string PublicEventText(string crashEvent)
    {
        // Lines are split on LF with trailing CR removed, then compared ordinally, so prefix case
        // must match exactly.
        return string.Join(Environment.NewLine, crashEvent.Split('\n').Select(line => line.TrimEnd('\r')).Where(line =>
            !PrivateEventLines.Any(hidden => line.TrimStart().StartsWith(hidden, StringComparison.Ordinal))));
    }

    private static string About(GameFolder folder, string reason)
    {
        var text = new StringBuilder();
        text.AppendLine("Sent for: " + reason);
        text.AppendLine("Launcher: " + typeof(LogBundle).Assembly.GetName().Version);
        text.AppendLine("Installed: " + (folder.InstalledVersion?.ToString() ?? "unknown"));
        text.AppendLine(Platform.SystemName + ": " + Environment.OSVersion.VersionString + ", " + (Environment.Is64BitOperatingSystem ? "64" : "32") + "-bit");
        text.AppendLine("Processors: " + Environment.ProcessorCount);
        text.AppendLine("Game folder: " + HideUserName(folder.Root));
        text.AppendLine("Saved: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        return text.ToString();
    }

    private static string HideUserName(string path)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length == 0 || !path.StartsWith(profile, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }
        var placeholder = Platform.IsWindows ? "%USERPROFILE%" : "~";
        // For example, a profile of C:\Users\name and a root of C:\Users\name\Games\DalteNor give
        // %USERPROFILE%\Games\DalteNor.
        return placeholder + path.Substring(profile.Length);
    }

    private static string HideUserNameInText(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length == 0)
        {
            return text;
        }
        // The profile is escaped because its backslashes would otherwise be read as regex syntax.
        // The match ignores case.
        return Regex.Replace(text, Regex.Escape(profile), "%USERPROFILE%", RegexOptions.IgnoreCase);
    }

    private static void AddText(ZipArchive archive, string name, string text)
    {
        // UTF-8 without a byte order mark. Disposing the writer closes the entry stream.
        using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
        {
            writer.Write(text);
        }
    }

    private static void AddTail(ZipArchive archive, string name, string file)
    {
        if (!File.Exists(file))
        {
            return;
        }
        try
        {
            // Sharing read, write and delete lets logs still held open by a running server or
            // client be copied.
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var destination = archive.CreateEntry(name).Open();
            if (source.Length > MaxBytesPerFile)
            {
                // For example, a 5 MiB log is read from its 3 MiB offset, so only its newest 2 MiB
                // are kept.
                source.Seek(-MaxBytesPerFile, SeekOrigin.End);
            }
            source.CopyTo(destination);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

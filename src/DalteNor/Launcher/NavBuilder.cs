using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNor.Launcher;

/// <summary>What MoveMapGenerator is working on, for the progress bar.</summary>
internal sealed class NavProgress
{
    /// <summary>Name of the group being built, shown so people can see what's happening.</summary>
    public string? Group;
    /// <summary>
    /// Tiles and whole maps finished so far, including those that were already present when the
    /// group began.
    /// </summary>
    public int Done;
    /// <summary>Tiles and whole maps this group needs in all.</summary>
    public int Total;
    /// <summary>True while reused tiles are downloaded, false while new ones are built.</summary>
    public bool Downloading;
}

/// <summary>
/// Builds the monster paths for one group of areas on this computer, using the same
/// MoveMapGenerator the project gives out. Every tile takes a few seconds, so the work is spread
/// across all of this player's processors.
///
/// A record file keeps the tiles already made, so pauses, a closed launcher and a group
/// bought while others are built all pick up where they left off.
/// </summary>
internal sealed class NavBuilder
{
    private readonly GameFolder m_folder;
    private HashSet<string>? m_built;

    /// <summary>Checked between tiles; when true the build waits instead of starting another.</summary>
    public Func<bool> Paused = static () => false;
    /// <summary>
    /// Priority of the MoveMapGenerator processes. Normal by default, which suits a dedicated build machine;
    /// a player's launcher can set it lower so the computer stays usable while building.
    /// </summary>
    public ProcessPriorityClass Priority = ProcessPriorityClass.Normal;
    /// <summary>How many tiles to build at once, taken on each pass so it can change while building.</summary>
    public Func<int> Workers = () => Environment.ProcessorCount;

    public NavBuilder(GameFolder folder) => m_folder = folder;

    private string RecordFile => Path.Combine(m_folder.LauncherData, "navtiles-built.txt");
    private string DataDir => Path.Combine(m_folder.Server, "data");
    private string MmapsDir => Path.Combine(DataDir, "mmaps");
    private string Extractors => Path.Combine(m_folder.ServerRun, "Extractors");

    /// <summary>
    /// A tile file already present in mmaps counts as built even if it is not recorded, but a whole
    /// map counts only once it is in the record.
    /// </summary>
    public bool IsGroupBuilt(NavGroup group) => Missing(group).Count == 0 && MissingWholeMaps(group).Count == 0;

    // Builds the group's missing whole maps one after another, then its missing tiles several at once.
    public async Task BuildGroupAsync(NavGroup group, IProgress<NavProgress> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(MmapsDir);
        // MoveMapGenerator can do a whole map in one run, and these use the CPU in the same way;
        // so they're run one after another using all the processors, rather than two or more at once.
        var wholeMaps = MissingWholeMaps(group);
        // Tiles not recorded as built and not already in the mmaps folder.
        var tiles = Missing(group);
        // Example: 100 tiles and 2 whole maps give a total of 102. If 30 tiles are already
        // present, done starts at 30.
        int total = group.Tiles.Count + group.WholeMaps.Count;
        // Everything this group doesn't come to build (reused tiles, whole maps already here) already
        // counts: if every file is here, the bar is already full without MoveMapGenerator running at all.
        int done = total - tiles.Count - wholeMaps.Count;
        progress.Report(new NavProgress { Group = group.Name, Done = done, Total = total });

        foreach (var map in wholeMaps)
        {
            await WaitWhilePausedAsync(cancel);
            // One run per whole map, using the current worker count as its thread count.
            await RunAsync([map, "--threads", Workers().ToString()], cancel);
            // Recorded only after a zero exit, because RunAsync throws on failure or cancellation.
            Record($"{map}:all");
            progress.Report(new NavProgress { Group = group.Name, Done = ++done, Total = total });
        }

        var running = new List<Task>();
        foreach (var tile in tiles)
        {
            await WaitWhilePausedAsync(cancel);
            // How many to build at once is measured on every pass, not taken once when a group begins,
            // so a change made while building applies to the tiles still to start.
            while (running.Count >= Workers())
            {
                // Awaiting the finished task brings out its failure here, which stops any more
                // tiles from starting.
                var finished = await Task.WhenAny(running);
                running.Remove(finished);
                await finished;
            }
            // Each tile runs with a single thread because several tiles run side by side. The tile
            // is recorded and counted only if its run succeeded, since GetResult rethrows.
            running.Add(RunAsync([tile.Key, "--tile", tile.Value, "--threads", "1"], cancel)
                .ContinueWith(t => { t.GetAwaiter().GetResult(); Record($"{tile.Key}:{tile.Value}"); progress.Report(new NavProgress { Group = group.Name, Done = Interlocked.Increment(ref done), Total = total }); },
                              cancel, TaskContinuationOptions.None, TaskScheduler.Default));
        }
        // Any failure among the tiles still running comes out here, after the others have
        // finished.
        await Task.WhenAll(running);
    }

    /// <summary>Puts monster path files obtained from the project servers where the game can read them.</summary>
    public void InstallDownloaded(NavGroup group, string zip)
    {
        Directory.CreateDirectory(MmapsDir);
        using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries)
            {
                // Entries with any folder part are rejected. This keeps every file directly in
                // mmaps and rules out "../" paths.
                if (entry.FullName != Path.GetFileName(entry.FullName))   // nothing outside the mmaps folder
                    throw new InvalidDataException(Loc.T("{0} contains a file outside the monster path folder.", Path.GetFileName(zip)));
                entry.ExtractToFile(Path.Combine(MmapsDir, entry.FullName), true);
            }
        // Every map and tile of the group is recorded as built, so the group counts as done.
        foreach (var map in group.WholeMaps)
            Record($"{map}:all");
        // Every tile is recorded, including tiles the zip did not contain, so a partial zip still
        // marks the group as done.
        foreach (var tile in group.Tiles)
            Record($"{tile.Key}:{tile.Value}");
    }

    // Tiles finish on several threads while the launcher checks what's built, so the record is guarded.
    private readonly object m_recordLock = new();

    private async Task WaitWhilePausedAsync(CancellationToken cancel)
    {
        while (Paused())
            await Task.Delay(2000, cancel);
    }

    private List<KeyValuePair<string, string>> Missing(NavGroup group) =>
        group.Tiles.Where(t => !IsBuilt($"{t.Key}:{t.Value}") && !File.Exists(Path.Combine(MmapsDir, TileFile(t.Key, t.Value)))).ToList();
    private List<string> MissingWholeMaps(NavGroup group) => group.WholeMaps.Where(m => !IsBuilt($"{m}:all")).ToList();

    private bool IsBuilt(string key)
    {
        lock (m_recordLock)
        {
            // Loaded from disk once, on first use. Later changes to the file by anything else are
            // not seen.
            m_built ??= new HashSet<string>(File.Exists(RecordFile) ? File.ReadAllLines(RecordFile) : []);
            return m_built.Contains(key);
        }
    }

    /// <summary>Notes a finished tile or map, in memory and in the record file, so it isn't built again.</summary>
    private void Record(string key)
    {
        lock (m_recordLock)
        {
            // This call makes sure m_built is loaded. Reentering the lock on the same thread is
            // allowed.
            IsBuilt(key);
            if (m_built!.Add(key))
            {
                Directory.CreateDirectory(m_folder.LauncherData);
                // One key per line, appended, so a crash loses at most the keys not yet written.
                File.AppendAllLines(RecordFile, [key]);
            }
        }
    }

    private static string TileFile(string map, string tile)
    {
        var t = tile.Split(',');
        // The file name is the map in three digits, then the second tile number, then the first,
        // each in two digits. For example, map 1 with tile "30,31" gives "0013130.mmtile".
        // Non-numeric input throws.
        return $"{int.Parse(map):D3}{int.Parse(t[1]):D2}{int.Parse(t[0]):D2}.mmtile";
    }

    private async Task RunAsync(string[] arguments, CancellationToken cancel)
    {
        var start = new ProcessStartInfo(
            Path.Combine(Extractors, Platform.Exe("MoveMapGenerator")),
            string.Join(" ", arguments.Concat(["--silent", "--offMeshInput", Quote(Path.Combine(Extractors, "offmesh.txt")), "--configInputPath", Quote(Path.Combine(Extractors, "config.json"))])))
        {
            WorkingDirectory = DataDir,
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // The output isn't used, but it's drained from the start so the program can't block on a full buffer.
        using var process = Process.Start(start)!;
        process.OutputDataReceived += (_, output) => { };
        process.ErrorDataReceived += (_, output) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Closed so the program never waits for input.
        process.StandardInput.Close();
        // Set once the program is running.
        try { process.PriorityClass = Priority; }
        catch (InvalidOperationException) { }  // already exited

        // Cancelling kills the process. Polling HasExited every 200 ms, rather than waiting with
        // the token, lets the loop end once the kill takes effect.
        using (cancel.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
            while (!process.HasExited)
                await Task.Delay(200);
        // Checked before the exit code, so a killed process is reported as a cancellation and not
        // as a failure.
        cancel.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(Loc.T("Building monster paths failed (MoveMapGenerator {0}, code {1}).", string.Join(" ", arguments), process.ExitCode));
    }

    private static string Quote(string text) => "\"" + text + "\"";
}

namespace GalveLor;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// File-system helpers for the game's files, whose names may differ in case.
/// </summary>
internal static class GameFiles
{
    /// <summary>The casing of <paramref name="name"/> in <paramref name="directory"/>, when one exists.</summary>
    public static string Child(string directory, string name)
    {
        string exact = Path.Combine(directory, name);
        // Exact casing wins. If the directory is missing there is nothing to scan.
        if (File.Exists(exact) || Directory.Exists(exact) || !Directory.Exists(directory))
            return exact;
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            // When several entries differ only by case, the first one enumerated wins.
            if (string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
                return entry;
        }
        // With no match the non-existent exact path comes back, so callers see a missing file
        // rather than an error.
        return exact;
    }
}

/// <summary>The client's archives, patches winning over their base.</summary>
internal sealed class ClientData : IDisposable
{
    /// <summary>
    /// List order is priority: Read returns the first archive that has the file.
    /// </summary>
    private readonly List<MpqReader> m_archives = [];

    /// <param name="skip">Archive names left out.</param>
    public ClientData(string dataDir, IEnumerable<string> skip)
    {
        var excluded = new HashSet<string>(skip, StringComparer.OrdinalIgnoreCase);
        // The numbered patches highest-priority first, then the client's
        // fixed archives in their order.
        string[] fixedNames = ["patch.MPQ", "dbc.MPQ", "model.MPQ", "texture.MPQ", "misc.MPQ", "interface.MPQ", "sound.MPQ", "base.MPQ"];
        // Archives are matched to files on disk case-insensitively. Listed names that are not
        // present are skipped without error.
        var present = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.GetFiles(dataDir))
            present[Path.GetFileName(path)] = path;
        List<string> names = NumberedPatches(dataDir);
        names.AddRange(fixedNames);
        foreach (string name in names)
        {
            if (present.TryGetValue(name, out string? path) && !excluded.Contains(name))
                m_archives.Add(new MpqReader(path));
        }
    }

    /// <summary>The client's numbered patches under <paramref name="dataDir"/>, highest priority first.</summary>
    public static List<string> NumberedPatches(string dataDir)
    {
        var patches = new List<string>();
        foreach (string path in Directory.GetFiles(dataDir))
        {
            if (IsNumberedPatch(Path.GetFileName(path)))
                patches.Add(Path.GetFileName(path));
        }
        // Sorted descending on lower-cased names, so "patch-9" comes before "patch-2" and letters
        // come before digits ("patch-a" before "patch-9").
        patches.Sort(static (a, b) => string.CompareOrdinal(b.ToLowerInvariant(), a.ToLowerInvariant()));
        return patches;
    }

    /// <summary>
    /// Exactly one character between "patch-" and ".MPQ", as in "patch-3.MPQ". "patch-10.MPQ" is
    /// not counted.
    /// </summary>
    private static bool IsNumberedPatch(string name)
        => name.Length == "patch-?.MPQ".Length
           && name.StartsWith("patch-", StringComparison.OrdinalIgnoreCase)
           && name.EndsWith(".MPQ", StringComparison.OrdinalIgnoreCase);

    /// <summary>The highest-priority copy of the named file, or null.</summary>
    public byte[]? Read(string name)
    {
        foreach (MpqReader archive in m_archives)
        {
            byte[]? data = archive.Read(name);
            if (data != null)
                return data;
        }
        return null;
    }

    public void Dispose()
    {
        foreach (MpqReader archive in m_archives)
            archive.Dispose();
    }
}

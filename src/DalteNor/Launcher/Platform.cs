using System;
using System.IO;

namespace DalteNor.Launcher;

/// <summary>
/// The places where Windows and Linux don't behave the same, gathered so the rest
/// of the code speaks neither one.
/// </summary>
internal static class Platform
{
    // The mode a program gets (rwxr-xr-x), and the first bytes of every ELF file.
    private const UnixFileMode Executable = UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;
    /// <summary>
    /// Compared against the first four bytes of a file to decide whether it is a Linux program.
    /// </summary>
    private static readonly byte[] ElfMagic = [0x7F, (byte)'E', (byte)'L', (byte)'F'];

    public static bool IsWindows => OperatingSystem.IsWindows();

    /// <summary>
    /// Whether the launcher has a tray icon: only on Windows.
    /// </summary>
    public static bool HasTray => IsWindows;

    /// <summary>
    /// The name of this platform's release manifest.
    /// </summary>
    public static string ManifestName
    {
        get
        {
            return IsWindows ? "manifest.json" : "manifest-linux.json";
        }
    }

    /// <summary>The platform's name, "Windows" or "Linux".</summary>
    public static string SystemName
    {
        get
        {
            return IsWindows ? "Windows" : "Linux";
        }
    }

    /// <summary>The name of an executable as Windows and Linux expects to find it.</summary>
    public static string Exe(string name)
    {
        return IsWindows ? name + ".exe" : name;
    }

    /// <summary>Opens a folder in the file manager.</summary>
    public static void OpenFolder(string path)
    {
        Open(path);
    }

    public static void OpenUrl(string url) => Open(url);

    public static void ShowFile(string file)
    {
        if (IsWindows)
        {
            // Explorer selects the file in its folder. If it can't start, the folder is
            // opened instead.
            if (!TryStart(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{file}\""){UseShellExecute = true}))
            {
                Open(System.IO.Path.GetDirectoryName(file)!);
            }
        }
        else
        {
            Open(System.IO.Path.GetDirectoryName(file)!);
        }
    }

    private static void Open(string target)
    {
        if (IsWindows)
        {
            // The shell opens folders, files and addresses with their default program; explorer.exe is the fallback.
            if (!TryStart(new System.Diagnostics.ProcessStartInfo(target){UseShellExecute = true}))
            {
                TryStart(new System.Diagnostics.ProcessStartInfo("explorer.exe"){ArgumentList = { target }, UseShellExecute = false});
            }
        }
        else
        {
            // On Linux, everything is handed to xdg-open. A missing xdg-open is logged and
            // not thrown.
            TryStart(new System.Diagnostics.ProcessStartInfo("xdg-open"){ArgumentList = { target }, UseShellExecute = false});
        }
    }

    /// <summary>
    /// Starts a program, logging instead of throwing when it can't be started: failing to open something
    /// is never worth stopping the launcher for.
    /// </summary>
    private static bool TryStart(System.Diagnostics.ProcessStartInfo info)
    {
        try
        {
            // Only the start is checked. The started process is not waited for, and its handle is
            // released straight away.
            System.Diagnostics.Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or System.InvalidOperationException
                                  or PlatformNotSupportedException or System.IO.IOException)
        {
            System.Console.Error.WriteLine($"Couldn't open {info.FileName} {info.Arguments}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Marks an ELF program as executable outside Windows, where an unpacked zip leaves it without the
    /// executable bit. Anything that isn't a program is left as it is.
    /// </summary>
    public static void MarkExecutableIfProgram(string file)
    {
        if (IsWindows || !IsElf(file)) return;
        File.SetUnixFileMode(file, Executable);
    }

    /// <summary>
    /// Whether <paramref name="file"/> starts with the ELF magic bytes.
    /// </summary>
    private static bool IsElf(string file)
    {
        var magic = new byte[ElfMagic.Length];
        using (var stream = File.OpenRead(file))
            if (stream.Read(magic, 0, magic.Length) < magic.Length) return false;
        for (int i = 0; i < magic.Length; i++)
            if (magic[i] != ElfMagic[i]) return false;
        return true;
    }

    public static bool IsTarball(string file) =>
        file.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ||
        file.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unpacks a .tar.gz into <paramref name="targetDir"/>.
    ///
    /// Not ZipArchive on purpose: ZipArchive.ExtractToDirectory drops a file's unix permissions, and
    /// a Linux server is unusable without its executable bits.
    /// </summary>
    public static void ExtractTarball(string tarball, string targetDir, bool stripTopFolder)
    {
        // The trailing separator stops a sibling such as "game2" from passing a prefix check
        // against "game".
        string target = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Where the folder really is once links are followed, so links in or above it are judged by where they lead.
        string realTarget = RealPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        using var file = File.OpenRead(tarball);
        using var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
        using var tar = new System.Formats.Tar.TarReader(gzip, leaveOpen: false);

        System.Formats.Tar.TarEntry? entry;
        while ((entry = tar.GetNextEntry()) != null)
        {
            // Leading dots and slashes are removed, so "./a" and "/a" both land under the target
            // folder.
            string name = entry.Name.TrimStart('.', '/');
            if (stripTopFolder)
            {
                int slash = name.IndexOf('/');
                if (slash < 0) continue;                            // the top folder itself
                name = name.Substring(slash + 1);
            }
            if (name.Length == 0) continue;

            string path = Path.GetFullPath(Path.Combine(target, name));
            // Two checks: the lexical path must stay inside the target, and so must the place it
            // really leads to once links already unpacked are followed.
            if (!path.StartsWith(target, StringComparison.Ordinal)
                || !(RealPath(path) + Path.DirectorySeparatorChar).StartsWith(realTarget, StringComparison.Ordinal))
                throw new InvalidDataException(Loc.T("{0} contains a path outside the game folder.", Path.GetFileName(tarball)));

            switch (entry.EntryType)
            {
                case System.Formats.Tar.TarEntryType.Directory:
                    Directory.CreateDirectory(path);
                    break;
                case System.Formats.Tar.TarEntryType.SymbolicLink:
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // The link's destination is judged relative to the folder holding the link,
                    // the same way the system will resolve it later.
                    string linked = RealPath(Path.Combine(Path.GetDirectoryName(path)!, entry.LinkName));
                    if (!(linked + Path.DirectorySeparatorChar).StartsWith(realTarget, StringComparison.Ordinal))
                        throw new InvalidDataException(Loc.T("{0} contains a path outside the game folder.", Path.GetFileName(tarball)));
                    // File.Delete also removes an existing link that points at a directory. A real
                    // directory in that place makes it throw.
                    if (File.Exists(path) || Directory.Exists(path)) File.Delete(path);
                    File.CreateSymbolicLink(path, entry.LinkName);
                    break;
                case System.Formats.Tar.TarEntryType.V7RegularFile:
                case System.Formats.Tar.TarEntryType.RegularFile:
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    entry.ExtractToFile(path, overwrite: true);     // keeps the file's mode
                    break;
                default:
                    break;                                          // devices, fifos - never in one of these
            }
        }
    }

    /// <summary>
    /// The place a rooted path leads to, following every symbolic link along the way and applying ".." after it.
    /// </summary>
    private static string RealPath(string path, int hops = 0)
    {
        // A limit of 40 hops ends link cycles instead of recursing forever.
        if (hops > 40) throw new IOException("Too many levels of symbolic links: " + path);
        string root = Path.GetPathRoot(path)!;
        string result = root;
        foreach (string part in path.Substring(root.Length).Split(['/', Path.DirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            // ".." is applied to the path resolved so far, so it steps up from where a link led
            // and not from the link's own name.
            result = part == ".." ? Path.GetDirectoryName(result) ?? root : Path.Combine(result, part);
            string? link = new FileInfo(result).LinkTarget;
            // Link targets are combined with the link's parent folder, so an absolute link target
            // replaces the whole path.
            if (link != null) result = RealPath(Path.Combine(Path.GetDirectoryName(result) ?? root, link), hops + 1);
        }
        return result;
    }
}

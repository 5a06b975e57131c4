/*
 * Resolves every path the launcher uses from one root folder, and reads the installed game
 * version. Find walks upward from the program's base directory to the first folder holding
 * WoW.exe, and falls back to the base directory itself. Each path property is recomputed on every
 * read from Root or from another property, so nothing is cached. InstalledVersion reads the
 * VERSION file through GameVersion, which parses two- or three-part numeric versions and orders
 * them part by part.
 */
using System.IO;

namespace DalteNor.Launcher;

// Where the game, its data and its saved configuration live.
internal sealed class GameFolder
{
    public string Root { get; }
    public string Data => GalveLor.GameFiles.Child(Root, "Data");
    public string WowExe => GalveLor.GameFiles.Child(Root, "WoW.exe");
    public string Config => Path.Combine(Root, "config");
    public string Server => Path.Combine(Root, "server");
    public string ServerRun => Path.Combine(Server, "run");
    public string ServerLogs => Path.Combine(Server, "logs");
    public string MariaDb => Path.Combine(Server, "mariadb");
    public string MariaDbData => Path.Combine(Server, "mariadb-data");
    public string LauncherData => Path.Combine(Root, "DalteNor");
    public string VersionFile => Path.Combine(Root, "VERSION");
    public string LatestVersionFile => Path.Combine(ServerRun, "latest-version.txt");

    // The old client's settings file in its WTF folder.
    public string ConfigWtf => Path.Combine(Root, "WTF", "Config.wtf");
    // A legacy account's saved state.
    public string OldAccount => Path.Combine(Root, "WTF", "Account", "PLAYER");
    public string OldSavedVariables => Path.Combine(OldAccount, "SavedVariables");

    public string GlueXml => Path.Combine(Root, "Interface", "GlueXML");
    public string AddOns => Path.Combine(Root, "Interface", "AddOns");
    public string ClientState => Path.Combine(Root, "benilla-config");
    public string ClientConfig => Path.Combine(ClientState, "config.toml");
    public string ClientAddOns => Path.Combine(ClientState, "AddOns");
    public string ClientSaved => Path.Combine(ClientState, "saved");
    public string ClientBindings => Path.Combine(ClientState, "bindings");
    public string ClientCache => Path.Combine(ClientState, "cache");
    public string ClientLog => Path.Combine(Root, "Logs", "client.log");

    private GameFolder(string root) => Root = root;

    /// <summary>
    /// Finds the game on this machine: the nearest folder at or above this program that holds
    /// WoW.exe, or else the program's own folder.
    /// </summary>
    public static GameFolder Find()
    {
        var here = AppDomain.CurrentDomain.BaseDirectory;
        DirectoryInfo? up = new(here);
        while (up is not null)
        {
            if (File.Exists(GalveLor.GameFiles.Child(up.FullName, "WoW.exe")))
                return new GameFolder(up.FullName.TrimEnd(Path.DirectorySeparatorChar));
            up = up.Parent;
        }
        // A trailing separator is trimmed on both paths, so Root has the same form whether or not
        // WoW.exe was found.
        return new GameFolder(here.TrimEnd(Path.DirectorySeparatorChar));
    }

    // A source checkout, recognized by its .git folder.
    public bool IsDevelopmentTree => Directory.Exists(Path.Combine(Root, ".git"));

    // Without the game's own files there is nothing to launch.
    public bool HasClient => File.Exists(WowExe) && Directory.Exists(Data);

    public string GameExeName => Platform.IsWindows ? "DalteNor.exe" : "DalteNor.x86_64";
    public string GameExe => Path.Combine(Root, GameExeName);

    public GameVersion? InstalledVersion => GameVersion.ReadFile(VersionFile);
}

internal sealed class GameVersion : IComparable<GameVersion>
{
    private readonly int[] m_parts;
    private GameVersion(int[] parts) => m_parts = parts;

    public static GameVersion? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // All leading v or V characters are stripped, so "v1.2.2" parses as 1.2.2.
        var pieces = text.Trim().TrimStart('v', 'V').Split('.');
        if (pieces.Length is < 2 or > 3)
            return null;
        // There are always three slots, and a two-part version leaves the third at zero. For
        // example, "1.2" compares equal to "1.2.0" and Full prints "1.2.0".
        var parts = new int[3];
        for (int i = 0; i < pieces.Length; i++)
            if (!int.TryParse(pieces[i], out parts[i]) || parts[i] < 0)
                return null;
        return new GameVersion(parts);
    }

    public static GameVersion? ReadFile(string path)
    {
        // A missing file, unparsable text and an IOException all give null.
        try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
    }

    public int CompareTo(GameVersion? other)
    {
        // Any version ranks above null, so IsNewerThan(null) is true.
        if (other is null)
            return 1;
        // Parts are compared from the first down. For example, 1.10.0 against 1.9.5 stops at the
        // second part, where 10 is greater than 9, so it is newer.
        for (int i = 0; i < 3; i++)
            if (m_parts[i] != other.m_parts[i])
                return m_parts[i].CompareTo(other.m_parts[i]);
        return 0;
    }

    public bool IsNewerThan(GameVersion? other) => CompareTo(other) > 0;
    public string Full => string.Join('.', m_parts);
    public string Display => m_parts[2] == 0 ? $"{m_parts[0]}.{m_parts[1]}" : Full;

    /// <summary>"Patch 1.2.2", or "Patch 1.2" when the last part is zero.</summary>
    public string PatchName => Loc.T("Patch {0}", Display);

    public override string ToString() => Full;
}

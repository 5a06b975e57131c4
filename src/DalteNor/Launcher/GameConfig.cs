using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DalteNor.Launcher;

// The game reads its settings from config.toml in the client-state folder.
internal static class GameConfig
{
    /// <summary>
    /// Matches old-style SET name "value" lines; the value is taken as written, with no escape
    /// handling.
    /// </summary>
    private static readonly Regex OldSetting = new("^\\s*SET\\s+(\\w+)\\s+\"([^\"]*)\"",
        RegexOptions.IgnoreCase);

    // Only simple name = "value" lines are matched.
    private static readonly Regex Setting = new("^\\s*(\\w+)\\s*=\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

    /// <summary>
    /// Any line starting with "[" begins a new section and ends the [cvars] section.
    /// </summary>
    private static readonly Regex Section = new("^\\s*\\[");

    public static readonly (string Code, string Name)[] Languages =
    {
        ("enUS", "English"),
        ("zhCN", "简体中文"),
    };

    /// <summary>
    /// Stored inside [cvars], next to the game's own settings.
    /// </summary>
    private const string LanguageSetting = "hoaLanguage";

    private const string DefaultLanguage = "enUS";

    // Preferences copied from the old WTF config once, when the client-state config is first created.
    private static readonly string[] CarriedOver =
    [
        "MasterVolume", "SoundVolume", "MusicVolume", "AmbienceVolume",
        "EnableSound", "EnableMusic", "EnableAmbience",
        "gamma", "cameraDistanceMaxFactor", "cameraSmoothStyle", "UnitNameNPC",
    ];

    // Window rows an older launcher wrote. They are removed once; a marker file records that it happened.
    private static readonly string[] LauncherWindowRows = ["gxWindow", "gxMaximize", "gxResolution"];
    private const string WindowRowsRetiredFile = "window-settings-reset.txt";

    /// <summary>
    /// Order matters: old preferences are carried over before anything else, so the defaults below
    /// see them as already set and leave them in place.
    /// </summary>
    public static void EnsureDefaults(GameFolder folder, string realmName)
    {
        // Checked before any write, because every write below creates the file.
        var firstRun = !File.Exists(folder.ClientConfig);
        if (firstRun)
            CarryOverOldSettings(folder);

        RetireLauncherWindowRows(folder);
        var current = Read(folder);

        // Anything the game or player already set is left alone. A player's own choices must
        // survive a reinstall or an update.
        var writes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var essential = new Dictionary<string, string>
        {
            // The EULA and Terms are marked as read.
            ["readEULA"] = "1",
            ["readTOS"] = "1",
            ["realmName"] = realmName,
            ["accountName"] = "player",
            // The intro movie is skipped.
            ["movie"] = "0",
            // Tutorials are off.
            ["showTutorials"] = "0",
        };
        // Defaults applied only when the config is created for the first time.
        var defaults = new Dictionary<string, string>
        {
            ["MasterVolume"] = "0.2",
            ["cameraDistanceMaxFactor"] = "2",
            ["UnitNameNPC"] = "1",
            ["cameraSmoothStyle"] = "0",
        };
        // On later runs only the essential settings are filled back in; defaults the player
        // removed stay removed.
        foreach (var setting in firstRun ? essential.Concat(defaults) : essential)
            if (!current.ContainsKey(setting.Key))
                writes[setting.Key] = setting.Value;

        // The realm list always points at the local server.
        if (!current.TryGetValue("realmList", out var realmList) || realmList != "127.0.0.1")
            writes["realmList"] = "127.0.0.1";

        // The file is left untouched when nothing needs changing.
        if (writes.Count > 0)
            Write(folder, writes);
    }

    // The chosen language; English until the player chooses.
    public static string ReadLanguage(GameFolder folder)
    {
        // A stored code that is not in Languages falls back to English, so a hand-edited value
        // never reaches the language list.
        var code = Read(folder).TryGetValue(LanguageSetting, out var value) ? value : DefaultLanguage;
        return Languages.Any(language => language.Code == code) ? code : DefaultLanguage;
    }

    public static void WriteLanguage(GameFolder folder, string code)
        => Write(folder, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [LanguageSetting] = code,
        });

    // The login the game signs in with: the account chosen in the launcher.
    public static void WriteAccount(GameFolder folder, string login)
        => Write(folder, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["accountName"] = login,
        });

    /// <summary>
    /// An unknown code gives a default tuple with a null Name, which falls back to the first
    /// entry's name.
    /// </summary>
    public static string LanguageName(string code)
        => Languages.FirstOrDefault(language => language.Code == code).Name ?? Languages[0].Name;

    // Copies the player's earlier preferences from the old WTF config.
    private static void CarryOverOldSettings(GameFolder folder)
    {
        if (!File.Exists(folder.ConfigWtf))
            return;

        // When a name appears twice the later line wins.
        var old = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(folder.ConfigWtf))
        {
            var match = OldSetting.Match(line);
            if (match.Success)
                old[match.Groups[1].Value] = match.Groups[2].Value;
        }

        var carried = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in CarriedOver)
            if (old.TryGetValue(name, out var value))
                carried[name] = value;

        if (carried.Count > 0)
            Write(folder, carried);
    }

    private static void RetireLauncherWindowRows(GameFolder folder)
    {
        var marker = Path.Combine(folder.LauncherData, WindowRowsRetiredFile);
        if (File.Exists(marker))
            return;

        // Only the windowed, non-maximized state is removed; anything else the player saved stays.
        var current = Read(folder);
        // Both conditions must hold; a maximized or fullscreen window keeps all three rows.
        var windowedNotMaximized = current.TryGetValue("gxWindow", out var window) && window == "1"
            && current.TryGetValue("gxMaximize", out var maximize) && maximize == "0";
        if (windowedNotMaximized)
            Remove(folder, LauncherWindowRows);

        // The marker is written even when nothing was removed, so the check runs only once per
        // install.
        Directory.CreateDirectory(folder.LauncherData);
        File.WriteAllText(marker, "1");
    }

    /// <summary>
    /// The caller must make sure the config exists; ReadAllLines throws when it does not.
    /// </summary>
    private static void Remove(GameFolder folder, IEnumerable<string> names)
    {
        var unwanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var written = new List<string>();
        bool inCvars = false;

        foreach (var line in File.ReadAllLines(folder.ClientConfig))
        {
            // The section header line itself is always kept, since it never matches Setting.
            if (Section.IsMatch(line))
                inCvars = line.Trim() == "[cvars]";

            var match = Setting.Match(line);
            // Matching rows outside [cvars] are kept.
            if (inCvars && match.Success && unwanted.Contains(match.Groups[1].Value))
                continue;
            written.Add(line);
        }

        File.WriteAllLines(folder.ClientConfig, written, new UTF8Encoding(false));
    }

    // The name/value settings in the [cvars] section.
    private static Dictionary<string, string> Read(GameFolder folder)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(folder.ClientConfig))
            return values;

        bool inCvars = false;
        foreach (var line in File.ReadAllLines(folder.ClientConfig))
        {
            if (Section.IsMatch(line))
            {
                inCvars = line.Trim() == "[cvars]";
                continue;
            }
            var match = Setting.Match(line);
            if (inCvars && match.Success)
                values[match.Groups[1].Value] = Unescape(match.Groups[2].Value);
        }
        return values;
    }

    private static void Write(GameFolder folder, Dictionary<string, string> changes)
    {
        Directory.CreateDirectory(folder.ClientState);

        // A missing config starts as an empty list, and the [cvars] header is added below.
        var lines = File.Exists(folder.ClientConfig) ? [.. File.ReadAllLines(folder.ClientConfig)] : (List<string>)[];
        int cvars = lines.FindIndex(line => line.Trim() == "[cvars]");
        if (cvars < 0)
        {
            lines.Add("[cvars]");
            cvars = lines.Count - 1;
        }

        // end is the first section header after [cvars], or the end of the file; new rows go just
        // before it.
        int end = lines.FindIndex(cvars + 1, line => Section.IsMatch(line));
        if (end < 0)
            end = lines.Count;

        // Replace only the changed settings inside [cvars]; the rest are appended at its end.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every matching row inside [cvars] is rewritten, duplicates included, and none is
        // appended twice.
        for (int i = cvars + 1; i < end; i++)
        {
            var match = Setting.Match(lines[i]);
            if (match.Success && changes.TryGetValue(match.Groups[1].Value, out var value))
            {
                lines[i] = Line(match.Groups[1].Value, value);
                done.Add(match.Groups[1].Value);
            }
        }

        var missing = changes.Where(change => !done.Contains(change.Key)).Select(change => Line(change.Key, change.Value)).ToList();
        lines.InsertRange(end, missing);

        // UTF8Encoding(false) writes no byte-order mark at the start of the file.
        File.WriteAllLines(folder.ClientConfig, lines, new UTF8Encoding(false));
    }

    /// <summary>
    /// Backslashes are escaped before quotes; the other order would double the backslashes just
    /// added for quotes. For example, a\"b becomes a\\\"b.
    /// </summary>
    private static string Line(string name, string value)
        => $"{name} = \"{value.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";

    /// <summary>
    /// Reverses Line: each backslash pair keeps only the character after it, so a\\\"b reads back
    /// as a\"b.
    /// </summary>
    private static string Unescape(string value) => Regex.Replace(value, "\\\\(.)", "$1");
}

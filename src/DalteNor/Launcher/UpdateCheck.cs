/*
 * Loads the release manifest, either from a folder named by LocalSource or by downloading it
 * through Mirror.TryEachAsync, parses it into a Manifest and keeps the raw JSON in the launcher
 * data folder so that LoadCached can read it back later. PublishLatestVersion compares a
 * manifest's version with the installed one and keeps or removes the latest-version file to match.
 * Parse turns the generic dictionary-and-array tree from Json.Parse into typed entries, and
 * LocalNotes reads the installation's own changelog.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace DalteNor.Launcher;

// The launcher learns about updates through the manifest attached to the newest GitHub release,
// keeping the last one it read as manifest.json.
internal sealed class UpdateCheck
{
    /// <summary>
    /// Taken from an AssemblyMetadata attribute keyed "Repository" when the assembly carries one,
    /// otherwise the built-in default.
    /// </summary>
    public static readonly string Repository =
        typeof(UpdateCheck).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "Repository")?.Value ?? "zenveria/daltenor";

    // When set, the manifest is read from this folder instead of downloaded.
    public static string? LocalSource;

    /// <summary>
    /// The releases/latest/download path makes GitHub serve the named asset of whichever release is
    /// newest, so the URL never needs a version in it.
    /// </summary>
    private static string ManifestUrl =>
        $"https://github.com/{Repository}/releases/latest/download/{Platform.ManifestName}";

    private readonly GameFolder m_folder;
    public UpdateCheck(GameFolder folder)
    {
        m_folder = folder;
    }

    private string CachedManifest => Path.Combine(m_folder.LauncherData, "manifest.json");

    public async Task<Manifest> FetchAsync()
    {
        if (LocalSource is not null)
        {
            var local = File.ReadAllText(Path.Combine(LocalSource, Platform.ManifestName));
            Directory.CreateDirectory(m_folder.LauncherData);
            // UTF8Encoding(false) writes the cache without a byte-order mark.
            File.WriteAllText(CachedManifest, local, new UTF8Encoding(false));
            return Parse(local);
        }

        var json = await Mirror.TryEachAsync(ManifestUrl, CancellationToken.None, Web.Client.GetStringAsync);
        // Parsing happens before the write, so a download that isn't a valid manifest throws here
        // and the earlier cache stays as it was.
        var manifest = Parse(json);
        Directory.CreateDirectory(m_folder.LauncherData);
        File.WriteAllText(CachedManifest, json, new UTF8Encoding(false));
        return manifest;
    }

    /// The manifest from the last successful check, if any, for knowing what is installed.
    /// Returns null on a missing or unreadable file rather than propagating.
    public Manifest? LoadCached()
    {
        try
        {
            // A malformed cache fails inside Parse with a cast, missing-key or format exception.
            // Those, and read errors, are caught by the filter below, and any other exception
            // still propagates.
            return File.Exists(CachedManifest) ? Parse(File.ReadAllText(CachedManifest)) : null;
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException or JsonException
                                  or KeyNotFoundException or InvalidCastException or FormatException)
        {
            return null;
        }
    }

    // Only a strictly newer release is advertised: an older one would be announced as "latest"
    // and installing it would downgrade the installation.
    public void PublishLatestVersion(Manifest manifest)
    {
        GameVersion installed = m_folder.InstalledVersion;
        // An equal or older version, a null manifest or a missing version all take the else
        // branch, so a file left over from an earlier check is deleted.
        if (manifest?.Version is not null && manifest.Version.IsNewerThan(installed))
        {
            Directory.CreateDirectory(m_folder.ServerRun);
            // The file holds the full version string followed by one newline.
            File.WriteAllText(m_folder.LatestVersionFile, manifest.Version.Full + "\n");
        }
        else if (File.Exists(m_folder.LatestVersionFile))
        {
            File.Delete(m_folder.LatestVersionFile);
        }
    }

    /// Notes from the installation's own CHANGELOG.md, if it has one.
    public List<ReleaseNote> LocalNotes()
    {
        var changelog = Path.Combine(m_folder.Root, "CHANGELOG.md");
        if (!File.Exists(changelog)) return [];
        return ParseChangelog(File.ReadAllLines(changelog));
    }

    public static Manifest Parse(string json)
    {
        // The root must be a JSON object and must carry a string "version", otherwise the cast or
        // the key lookup throws. Every other section is optional.
        var root = (Dictionary<string, object?>)Json.Parse(json);
        var manifest = new Manifest { Version = GameVersion.Parse((string)root["version"]!) };

        // Elements of the array that aren't objects are skipped by OfType. A note must have a
        // "notes" key, but a null value there becomes an empty text.
        if (root.TryGetValue("releaseNotes", out object? notes) && notes is object[] noteArray)
            foreach (var note in noteArray.OfType<Dictionary<string, object?>>())
                manifest.Notes.Add(new ReleaseNote
                {
                    Version = GameVersion.Parse((string)note["version"]!),
                    Text = (string?)note["notes"] ?? "",
                });

        if (root.TryGetValue("packages", out object? packages) && packages is object[] packageArray)
        {
            foreach (var package in packageArray.OfType<Dictionary<string, object?>>())
                manifest.Packages.Add(new PackageEntry
                {
                    Name = (string)package["name"]!,
                    Url = (string)package["url"]!,
                    Sha256 = (string)package["sha256"]!,
                    Size = Convert.ToInt64(package["size"]),
                    ContentHash = (string?)package["contentHash"]!,
                    Files = ParseFiles(package),
                });
            // Only packages whose "release" equals "v" plus the manifest version are counted. For
            // version 1.4.0 that is "v1.4.0", so packages tagged for other releases, or with no
            // tag, add nothing to DownloadSize.
            manifest.DownloadSize = packageArray.OfType<Dictionary<string, object?>>()
                .Where(p => p.TryGetValue("release", out object? release) && (string?)release == $"v{manifest.Version?.Full}")
                .Sum(p => Convert.ToInt64(p["size"]));
        }

        if (root.TryGetValue("thirdParty", out object? thirdParty) && thirdParty is object[] thirdPartyArray)
            foreach (var entry in thirdPartyArray.OfType<Dictionary<string, object?>>())
            {
                // When "install" is missing or isn't an object, UnzipTo and CopyTo stay null and
                // StripTopFolder stays false. StripTopFolder is set only by a literal JSON true.
                var install = entry.TryGetValue("install", out object? value) ? value as Dictionary<string, object?> : null;
                manifest.ThirdParty.Add(new ThirdPartyEntry
                {
                    Name = (string)entry["name"]!,
                    Url = (string)entry["url"]!,
                    Sha256 = (string)entry["sha256"]!,
                    Size = Convert.ToInt64(entry["size"]),
                    UnzipTo = install != null && install.TryGetValue("unzipTo", out object? unzip) ? (string?)unzip : null,
                    StripTopFolder = install != null && install.TryGetValue("stripTopFolder", out object? strip) && strip is true,
                    CopyTo = install != null && install.TryGetValue("copyTo", out object? copy) ? (string?)copy : null,
                });
            }

        if (root.TryGetValue("navTiles", out object? tiles) && tiles is object[] tileArray)
            foreach (var group in tileArray.OfType<Dictionary<string, object?>>())
            {
                var navGroup = new NavGroup { Name = (string)group["name"]! };
                // The optional download reuses the group's name. Its Files list is not filled from
                // the manifest.
                if (group.TryGetValue("download", out object? download) && download is Dictionary<string, object?> pack)
                    navGroup.Download = new PackageEntry
                    {
                        Name = navGroup.Name, Url = (string)pack["url"]!,
                        Sha256 = (string)pack["sha256"]!, Size = Convert.ToInt64(pack["size"]),
                        ContentHash = (string?)pack["contentHash"]!,
                    };
                // "maps" is required. A string value marks the whole map, and an array adds one
                // tile per string. For example {"a":"all","b":["1","2"]} gives WholeMaps [a] and
                // Tiles (b,1),(b,2). Values of any other type are ignored.
                var maps = (Dictionary<string, object?>)group["maps"]!;
                foreach (var map in maps)
                    if (map.Value is string)
                        navGroup.WholeMaps.Add(map.Key);
                    else if (map.Value is object[] array)
                        navGroup.Tiles.AddRange(array.OfType<string>().Select(t => new KeyValuePair<string, string>(map.Key, t)));
                manifest.NavGroups.Add(navGroup);
            }

        if (root.TryGetValue("clientDlls", out object? dlls) && dlls is object[] dllArray)
            manifest.ClientDlls.AddRange(dllArray.OfType<string>());

        if (root.TryGetValue("realmName", out object? realm) && realm is string realmName)
            manifest.RealmName = realmName;

        return manifest;
    }

    /// The per-file list of a package, empty when the manifest has none.
    private static List<PackageFile> ParseFiles(Dictionary<string, object?> package)
    {
        // A "files" key holding something other than an array also yields an empty list.
        return package.TryGetValue("files", out object? files) && files is object[] array
            ? array.OfType<Dictionary<string, object?>>()
                .Select(f => new PackageFile
                {
                    Path = (string)f["path"]!,
                    Size = Convert.ToInt64(f["size"]),
                    Sha256 = (string)f["sha256"]!,
                }).ToList()
            : [];
    }

    /// CHANGELOG.md's "## <version>" sections into versioned notes.
    private static List<ReleaseNote> ParseChangelog(string[] lines)
    {
        var notes = new List<ReleaseNote>();
        ReleaseNote? current = null;
        var text = new StringBuilder();
        foreach (var line in lines)
        {
            // Lines before the first "## " heading belong to no note and are discarded.
            if (line.StartsWith("## "))
            {
                if (current != null) current.Text = text.ToString().Trim();
                // The version is everything after "## ". The previous note's text was closed off
                // just above, before the buffer is reused.
                current = new ReleaseNote { Version = GameVersion.Parse(line[3..]) };
                notes.Add(current);
                text.Clear();
            }
            else if (current != null)
                text.AppendLine(line);
        }
        // The last section has no following heading, so its text is assigned here.
        if (current != null) current.Text = text.ToString().Trim();
        // Headings whose version came back null are dropped only at this point, so their text was
        // still gathered and is then discarded.
        return notes.Where(n => n.Version != null).ToList();
    }

}

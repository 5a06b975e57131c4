namespace DalteNor.Launcher;

internal sealed class ReleaseNote
{
    public GameVersion Version;
    public string Text;
}

/// <summary>
/// One file of a package: its path, size and hash.
/// </summary>
internal sealed class PackageFile
{
    public string Path;
    public long Size;
    public string Sha256;
}

internal sealed class PackageEntry
{
    public string Name;
    public string Url;
    public string Sha256;
    public long Size;
    /// <summary>
    /// Separate from Sha256: one hashes the downloaded archive, this one names its contents.
    /// </summary>
    public string ContentHash;
    public List<PackageFile> Files = new();
}

internal sealed class ThirdPartyEntry
{
    public string Name;
    public string Url;
    public string Sha256;
    public long Size;
    public string UnzipTo;
    public bool StripTopFolder;
    public string CopyTo;
}

/// <summary>
/// One group of navigation data: its download, the maps it holds whole, and its tiles.
/// </summary>
internal sealed class NavGroup
{
    public string Name;
    public PackageEntry? Download;
    public List<string> WholeMaps = new();
    /// <summary>
    /// Pairs are used rather than a dictionary, so order is kept and duplicate names are not
    /// rejected here.
    /// </summary>
    public List<KeyValuePair<string, string>> Tiles = new(); // map, tile
}

internal sealed class Manifest
{
    public GameVersion Version;
    public string RealmName = "DalteNor";
    public List<ReleaseNote> Notes = new();
    public List<PackageEntry> Packages = new();
    public List<string> ClientDlls = new();
    public List<ThirdPartyEntry> ThirdParty = new();
    public List<NavGroup> NavGroups = new();
    /// <summary>
    /// A single size is stored for the whole manifest, apart from the per-entry sizes.
    /// </summary>
    public long DownloadSize;
}

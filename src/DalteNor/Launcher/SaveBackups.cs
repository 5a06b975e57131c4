using System.IO.Compression;

namespace DalteNor.Launcher;

/// <summary>
/// Zips of what makes a save a save: the character and account databases, the accounts file,
/// the client's saved state and bindings, and the install id.
/// </summary>
internal sealed class SaveBackups
{
    private const string DatabaseFile = "characters and accounts.sql";
    private const string SavedFolder = "saved";
    private const string BindingsFolder = "bindings";
    private const string InstallIdFile = "install id.txt";

    private readonly GameFolder m_folder;
    private readonly LocalServer m_server;
    private readonly Installer m_installer;
    private readonly LauncherSettings m_settings;

    public SaveBackups(GameFolder folder, LocalServer server, Installer installer, LauncherSettings settings)
    {
        m_folder = folder;
        m_server = server;
        m_installer = installer;
        m_settings = settings;
    }

    public string Folder => Path.Combine(m_folder.LauncherData, "save backups");

    /// <summary>The newest backup's file time, or null when there is none.</summary>
    public DateTime? LastBackupTime => !Directory.Exists(Folder)
        ? null
        : new DirectoryInfo(Folder).GetFiles("*.zip").Select(f => (DateTime?)f.LastWriteTime).OrderByDescending(t => t).FirstOrDefault();

    /// <summary>Returns the zip written.</summary>
    public async Task<string> BackUpAsync(string label, CancellationToken cancel)
    {
        // The backup needs the database server running but not the game world.
        await m_server.StartDatabaseOnlyAsync(cancel);
        string work = NewWorkFolder();
        try
        {
            await m_server.BackUpAsync(Path.Combine(work, DatabaseFile), "characters", "realmd");
            CopyIfPresent(Path.Combine(m_folder.LauncherData, Accounts.FileName), Path.Combine(work, Accounts.FileName));
            CopyFolderIfPresent(m_folder.ClientSaved, Path.Combine(work, SavedFolder));
            CopyFolderIfPresent(m_folder.ClientBindings, Path.Combine(work, BindingsFolder));
            // The install id travels with the characters that earn the runs, so a restore keeps
            // counting toward the same board.
            File.WriteAllText(Path.Combine(work, InstallIdFile), m_settings.InstallId);

            Directory.CreateDirectory(Folder);
            // The timestamp keeps backups taken a second apart distinct; label is appended after
            // it, e.g. " before restore".
            string zip = Path.Combine(Folder, $"DalteNor save {DateTime.Now:yyyy-MM-dd HHmmss}{label}.zip");
            ZipFile.CreateFromDirectory(work, zip);
            return zip;
        }
        finally { Folders.TryDelete(work); }
    }

    public async Task RestoreAsync(string zip, CancellationToken cancel)
    {
        string work = NewWorkFolder();
        try
        {
            ZipFile.ExtractToDirectory(zip, work);
            string database = Path.Combine(work, DatabaseFile);
            // A zip without the database dump is rejected before anything current is touched.
            if (!File.Exists(database))
                throw new InvalidDataException(Loc.T("This file isn't a DalteNor save backup."));

            // The current state is saved before any destructive step, so a bad restore can be
            // undone from that zip.
            await BackUpAsync(" before restore", cancel);

            // Both databases are dropped so the dump recreates them rather than merging into old
            // rows.
            await m_server.QueryAsync("mysql", "DROP DATABASE IF EXISTS characters; DROP DATABASE IF EXISTS realmd");
            await m_server.RunSqlFileAsync(null, database);
            // Migrations bring a dump from an older version up to the current schema before the
            // game uses it.
            await m_installer.ApplyMigrationsAsync(new Progress<InstallProgress>(_ => { }), null);

            CopyIfPresent(Path.Combine(work, Accounts.FileName), Path.Combine(m_folder.LauncherData, Accounts.FileName));
            ReplaceFolderIfPresent(Path.Combine(work, SavedFolder), m_folder.ClientSaved);
            ReplaceFolderIfPresent(Path.Combine(work, BindingsFolder), m_folder.ClientBindings);
            AdoptInstallId(Path.Combine(work, InstallIdFile));
        }
        finally { Folders.TryDelete(work); }
    }

    /// <summary>
    /// Takes over the install id saved with a restored backup, so its runs keep counting toward the
    /// same board. The backup taken before restoring has already saved the current install's id.
    /// </summary>
    private void AdoptInstallId(string file)
    {
        if (!File.Exists(file))
            return;

        string restored = File.ReadAllText(file).Trim();
        // Only a 32-character hex id is adopted; a blank, malformed or unchanged id leaves the
        // settings untouched.
        if (restored.Length != 32 || !restored.All(Uri.IsHexDigit) || restored == m_settings.InstallId)
            return;

        m_settings.InstallId = restored;
        m_settings.Save();
        LauncherLog.Write(m_folder, "Restored a save from another install; runs now count toward its leaderboard climb.");
    }

    private string NewWorkFolder()
    {
        // A fresh GUID per call keeps a backup taken during a restore from sharing the restore's
        // work folder.
        string work = Path.Combine(Path.GetTempPath(), "DalteNor-save-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        return work;
    }

    private static void CopyIfPresent(string from, string to)
    {
        if (!File.Exists(from))
            return;
        // Copying over an existing file is allowed, so a restore overwrites the current accounts
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        File.Copy(from, to, true);
    }

    private static void CopyFolderIfPresent(string from, string to)
    {
        if (!Directory.Exists(from))
            return;

        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        // Recursion copies the whole tree; files already at the destination are overwritten,
        // others are left in place.
        foreach (string folder in Directory.GetDirectories(from))
            CopyFolderIfPresent(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    private static void ReplaceFolderIfPresent(string from, string to)
    {
        if (!Directory.Exists(from))
            return;

        // The existing copy's files are often read-only; when the delete fails, clearing that
        // lets the copy below overwrite them.
        if (Directory.Exists(to) && !Folders.TryDelete(to))
            Folders.ClearReadOnly(to);

        CopyFolderIfPresent(from, to);
    }
}

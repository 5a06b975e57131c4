using System.IO.Compression;
using System.Security.Cryptography;
using GalveLor;

namespace DalteNor.Launcher;

/// <summary>
/// Gets the game ready to play. Run <see cref="InstallAsync"/> for a first install, <see cref="UpdateAsync"/> for an
/// update, and <see cref="RepairAsync"/> when a file is missing or wrong.
///
/// Every download is checked against the launcher's manifest.
/// </summary>
sealed class Installer(GameFolder folder, LocalServer server)
{
	/// <summary>The game's own executable, as it came off the disc.</summary>
	public const string StockClientMd5 = "CCF83146DBB3D10EF826AA4DE178A5BE";

	const string LauncherPackage = "launcher";
	const string WorldPackage = "world-db";
	const string SpellEffectsPackage = "telegraphkit";
	const string SpellEffectsApplied = "spell-effects";
	const string RetiredPatchApplied = "retired-patch";
	const string VersionEntry = "VERSION";

	/// <summary>What the gameplay patch puts in the game's folder.</summary>
	static readonly string[] SpellEffectFiles =
	[
		Path.Combine("Interface", "AddOns", "DalteNor", "Textures", "ClassCrests.tga"),
		Path.Combine("Interface", "AddOns", "DalteNor", "Textures", "PlayerFrameNoPower.tga"),
	];

	/// <summary>Each set of character tables, and the database it lives in.</summary>
	static readonly Dictionary<string, string> MigrationDatabases = new()
	{
		["characters"] = "characters",
		["logon"] = "realmd",
		["logs"] = "logs",
	};

	/// <summary>
	/// The order things are done in. This is also the order shown on the progress screen, and the order the
	/// player sees while the game is still being set up.
	/// </summary>
	public static readonly string[] Steps =
	[
		Loc.Key("Download the game files"),
		Loc.Key("Set up the game"),
		Loc.Key("Read the maps"),
		Loc.Key("Build the spell effects"),
		Loc.Key("Set up the database"),
	];

	/// <summary>
	/// What a step is called now, for a player who started one the update before this renamed it. A finished step is
	/// recorded by its name, so renaming one would start setup over.
	/// </summary>
	static readonly Dictionary<string, string> RenamedSteps = new()
	{
		[Loc.Key("Patch the game")] = Loc.Key("Set up the game"),
	};

	/// <summary>What an update does, in the order it does them.</summary>
	public static readonly string[] UpdateSteps =
	[
		Loc.Key("Back up your characters"),
		Loc.Key("Download the update"),
		Loc.Key("Set up the game"),
		Loc.Key("Rebuild the spell effects"),
		Loc.Key("Update the database"),
	];

	/// <summary>What a repair does, in the order it does them.</summary>
	public static readonly string[] RepairSteps =
	[
		Loc.Key("Check the game files"),
		Loc.Key("Download the missing files"),
		Loc.Key("Set up the game"),
		Loc.Key("Read the maps"),
		Loc.Key("Rebuild the spell effects"),
		Loc.Key("Check the database"),
	];

	/// <summary>What a step is called at the moment it is being done.</summary>
	static readonly Dictionary<string, string> StepsInProgress = new()
	{
		[Loc.Key("Check the game files")] = Loc.Key("Checking the game files"),
		[Loc.Key("Download the missing files")] = Loc.Key("Downloading the missing files"),
		[Loc.Key("Check the database")] = Loc.Key("Checking the database"),
		[Loc.Key("Download the game files")] = Loc.Key("Downloading the game files"),
		[Loc.Key("Set up the game")] = Loc.Key("Setting up the game"),
		[Loc.Key("Read the maps")] = Loc.Key("Reading the maps"),
		[Loc.Key("Build the spell effects")] = Loc.Key("Building the spell effects"),
		[Loc.Key("Set up the database")] = Loc.Key("Setting up the database"),
		[Loc.Key("Back up your characters")] = Loc.Key("Backing up your characters"),
		[Loc.Key("Download the update")] = Loc.Key("Downloading the update"),
		[Loc.Key("Rebuild the spell effects")] = Loc.Key("Rebuilding the spell effects"),
		[Loc.Key("Update the database")] = Loc.Key("Updating the database"),
	};

	/// <summary>How many backups are kept, counting the one made this time.</summary>
	const int BackupsKept = 3;

	/// <summary>How long a download that hasn't finished is kept for.</summary>
	static readonly TimeSpan PartialKeepTime = TimeSpan.FromDays(14);

	/// <summary>The launcher that is open now.</summary>
	static readonly string RunningExe = Path.GetFullPath(Environment.ProcessPath!);

	/// <summary>What the file is called when installed.</summary>
	public static readonly string LauncherFileName = Platform.Exe("ElvoBex");

	/// <summary>
	/// What the launcher was called before it was ElvoBex. The player can still open the file under the old
	/// name, and the updater has to notice that.
	/// </summary>
	static readonly string[] RetiredLauncherNames = Platform.IsWindows
		? ["DalteNorLauncher.exe"] : [];

	/// <summary>
	/// Files an older release of the launcher put in the game's folder for client fixes. The game no longer
	/// needs them, so the updater removes them.
	/// </summary>
	static readonly string[] RetiredClientFiles =
	[
		"VanillaFixes.exe",
		"VfPatcher.dll",
		"dlls.txt",
		"dlls.txt.cache",
		"d3d9.dll",
		"dxvk.conf",
		"DalteNor.dxvk-cache",
		"DalteNor_d3d9.log",
		"VanillaFixes_d3d9.log",
		"ClassicAPI.dll",
		"DalteNorClientFix.dll",
		"DalteNorClientFix.dll.old",
		"vcruntime140.dll",
		"config/client-patches.json",
		"Logs/DalteNorClientFix.log",
	];

	static readonly string[] RetiredClientFolders = ["mods/wow_turbo"];

	static readonly string[] RetiredPackages = ["client-fix", "client-runtime", "wow-turbo"];

	string StateFile => Path.Combine(folder.LauncherData, "install-steps.txt");
	string PackagesFile => Path.Combine(folder.LauncherData, "packages.txt");
	string AppliedFile => Path.Combine(folder.LauncherData, "packages-applied.txt");

	string Downloads => Path.Combine(folder.LauncherData, "downloads");
	string DataDir => Path.Combine(folder.Server, "data");
	string SqlDir => Path.Combine(folder.Server, "sql");
	string WorldSql => Path.Combine(SqlDir, "world.sql");

	/// <summary>
	/// Where a new VERSION file is unpacked. Moved in last, so a folder whose update stops part way through
	/// doesn't claim to be the new patch.
	/// </summary>
	string PendingVersion => Path.Combine(folder.LauncherData, "VERSION.pending");

	void FinishVersion()
	{
		if (!File.Exists(PendingVersion))
			return;
		File.Copy(PendingVersion, folder.VersionFile, true);
		File.Delete(PendingVersion);
	}

	/// <summary>The steps already done, as the step each now has.</summary>
	public HashSet<string> CompletedSteps =>
		[.. (File.Exists(StateFile) ? File.ReadAllLines(StateFile) : []).Select(CurrentStepName)];

	/// <summary>The name a completed step goes by now.</summary>
	static string CurrentStepName(string step) =>
		RenamedSteps.TryGetValue(step, out string renamed) ? renamed : step;

	/// <summary>True once nothing is left to do.</summary>
	public bool IsComplete => Steps.All(CompletedSteps.Contains);

	/// <summary>Whether the game's executable is the unmodified one.</summary>
	public static bool IsStockClient(GameFolder folder)
	{
		string exe = folder.WowExe;
		if (!File.Exists(exe))
			return false;
		using MD5 md5 = MD5.Create();
		using FileStream stream = File.OpenRead(exe);
		return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "") == StockClientMd5;
	}

	/// <summary>The name a step has while it is being done. The same for any other step.</summary>
	public static string InProgress(string step) =>
		step != null && StepsInProgress.TryGetValue(step, out string text) ? text : step;

	string Backups => Path.Combine(folder.LauncherData, "backups");

	/// <summary>
	/// The packages whose installed copy doesn't match the manifest, so that the launcher can say which parts an
	/// update is about to change.
	/// </summary>
	public HashSet<string> ChangedPackages(Manifest manifest)
	{
		Dictionary<string, string> installed = InstalledPackages();
		return [.. from p in manifest.Packages
				   where !installed.TryGetValue(p.Name, out string hash) || hash != p.ContentHash
				   select p.Name];
	}

	/// <summary>
	/// Applies an update to a folder that is already set up.
	///
	/// The character database is copied before anything is changed, because a change to it can't be undone.
	/// </summary>
	/// <param name="manifest">The update to apply.</param>
	/// <returns>True if the launcher itself was replaced, so that it has to be re-opened.</returns>
	public async Task<bool> UpdateAsync(Manifest manifest, IProgress<InstallProgress> progress, CancellationToken cancel)
	{
		RefuseDevelopmentTree();
		bool launcherChanged = LauncherOutdated(manifest);
		string label = $"Patch {folder.InstalledVersion?.Display ?? "unknown"}";
		try
		{
			progress.Report(new InstallProgress { Step = UpdateSteps[0] });
			// Done before any download, so the characters are copied while they are still as the
			// old patch left them.
			await BackUpAsync(label, cancel);

			progress.Report(new InstallProgress { Step = UpdateSteps[1] });
			// Only hashes are compared here, so an update doesn't read every installed file.
			var packages = await PackagesToFetchAsync(manifest, includeLauncher: true, compareContents: false, _ => { });
			await DownloadAsync(packages, MissingThirdParty(manifest), progress, UpdateSteps[1], cancel);

			progress.Report(new InstallProgress { Step = UpdateSteps[2] });
			SetUpGame(manifest);

			progress.Report(new InstallProgress { Step = UpdateSteps[3] });
			if (!SpellEffectsBuilt())
				await BuildSpellEffectsAsync(cancel);

			progress.Report(new InstallProgress { Step = UpdateSteps[4] });
			await EnsureDatabaseAsync(manifest, reloadWorld: false, progress, UpdateSteps[4], cancel);
			// Done last, after the database, so an update that fails keeps the old VERSION and is
			// offered again.
			FinishVersion();
		}
		finally
		{
			// The database is started by the backup and by the database step; it is stopped even
			// when a step throws, so no server is left running.
			await server.StopAsync();
		}
		return launcherChanged;
	}

	/// <summary>
	/// Puts the game back the way it was meant to be, after a file has been deleted or changed.
	/// </summary>
	/// <param name="thorough">
	/// Checks every file, not only whether one is missing, and reloads the world. This is slower and can take
	/// minutes, so the player is the one to ask for it.
	/// </param>
	/// <returns>True if something had to be put right.</returns>
	public async Task<bool> RepairAsync(Manifest manifest, bool thorough, IProgress<InstallProgress> reporter, CancellationToken cancel)
	{
		if (folder.IsDevelopmentTree)
			return false;
		Directory.CreateDirectory(folder.LauncherData);
		FixTracker progress = new(reporter);

		progress.Report(new InstallProgress { Step = RepairSteps[0] });
		Action<double> onChecking = thorough
			? fraction => progress.Report(new InstallProgress { Step = RepairSteps[0], Fraction = fraction })
			: _ => { };
		var packages = await PackagesToFetchAsync(manifest, includeLauncher: false, compareContents: thorough, onChecking);
		var thirdParty = MissingThirdParty(manifest);
		if (packages.Count > 0 || thirdParty.Count > 0)
		{
			progress.Report(new InstallProgress { Step = RepairSteps[1], Fixing = true });
			await DownloadAsync(packages, thirdParty, progress, RepairSteps[1], cancel);
		}

		progress.Report(new InstallProgress { Step = RepairSteps[2] });
		SetUpGame(manifest);
		// Read after SetUpGame, so the check sees the folder as it now is.
		bool mapsMissing = !MapsRead;
		if (mapsMissing)
		{
			progress.Report(new InstallProgress { Step = RepairSteps[3], Fixing = true });
			await ReadMapsAsync(progress, RepairSteps[3], cancel);
		}
		// A map read or a full repair rebuilds the patch even when the recorded key matches.
		if (thorough || mapsMissing || !SpellEffectsBuilt())
		{
			progress.Report(new InstallProgress { Step = RepairSteps[4], Fixing = true });
			await BuildSpellEffectsAsync(cancel);
		}

		progress.Report(new InstallProgress { Step = RepairSteps[5] });
		try
		{
			// A full repair reloads the world, so the characters are copied first; a folder without a
			// database has nothing to copy.
			if (thorough && server.DatabaseExists)
			{
				progress.Report(new InstallProgress { Step = RepairSteps[5], Detail = Loc.T("backing up your characters") });
				await BackUpAsync("Repair", cancel);
			}
			await EnsureDatabaseAsync(manifest, reloadWorld: thorough, progress, RepairSteps[5], cancel);
		}
		finally
		{
			// The database is started by the backup and by the database step; it is stopped even
			// when a step throws, so no server is left running.
			await server.StopAsync();
		}
		FinishVersion();
		return progress.FixedSomething;
	}

	/// <summary>
	/// Puts the world back the way it came with the launcher, for a player who has changed it themselves and now
	/// wants the game to play the way they're expecting it to. Their characters are kept.
	/// </summary>
	public async Task ReloadWorldAsync(IProgress<InstallProgress> progress, CancellationToken cancel)
	{
		progress.Report(new InstallProgress { Step = RepairSteps[5], Fixing = true });
		// Only the database is started; the game server isn't needed to load the world.
		await server.StartDatabaseOnlyAsync(cancel);
		await LoadWorldAsync(progress, RepairSteps[5]);
	}

	async Task BackUpAsync(string label, CancellationToken cancel)
	{
		await server.StartDatabaseOnlyAsync(cancel);
		// Compared without case, since database names can come back in either case depending on
		// the server.
		HashSet<string> databases = new(Lines(await server.QueryAsync("mysql", "SHOW DATABASES")), StringComparer.OrdinalIgnoreCase);
		// Only these two are copied; logs and the world are left out.
		string[] toBackUp = [.. new[] { "characters", "realmd" }.Where(databases.Contains)];
		if (toBackUp.Length == 0)
			return;   // a first install has nothing to back up

		// The name starts with a sortable date and time, so ordering by name descending puts the
		// newest first.
		string folderName = $"{DateTime.Now:yyyy-MM-dd HHmmss} {label}";
		string destination = Path.Combine(Backups, folderName);
		Directory.CreateDirectory(destination);
		await server.BackUpAsync(Path.Combine(destination, "characters and accounts.sql"), toBackUp);

		// Keeps BackupsKept (3) folders, the one just made among them; a folder that can't be
		// deleted now is only logged and is tried again after the next backup.
		foreach (var old in new DirectoryInfo(Backups).GetDirectories()
				.OrderByDescending(d => d.Name).Skip(BackupsKept))
			if (!await Folders.DeleteAsync(old.FullName, cancel))
				LauncherLog.Write(folder, $"An old backup couldn't be removed yet: {old.FullName}");
	}

	/// <summary>Empties everything in the world database, including what was added after it was last loaded.</summary>
	async Task ClearWorldDatabaseAsync()
	{
		var views = Lines(await server.QueryAsync("mysql", """
			SELECT CONCAT('`', table_name, '`')
				FROM information_schema.tables
				WHERE table_schema = 'mangos' AND table_type = 'VIEW'
			""")).ToList();
		if (views.Count > 0)
			await server.QueryAsync("mangos", "DROP VIEW IF EXISTS " + string.Join(", ", views));

		var tables = Lines(await server.QueryAsync("mysql", """
			SELECT CONCAT('`', table_name, '`')
				FROM information_schema.tables
				WHERE table_schema = 'mangos' AND table_type = 'BASE TABLE'
			""")).ToList();
		if (tables.Count > 0)
			await server.QueryAsync("mangos",
				"SET FOREIGN_KEY_CHECKS = 0; " +
				"DROP TABLE IF EXISTS " + string.Join(", ", tables));
	}

	/// <summary>Refuses a folder that is somebody's checkout rather than an installation of the game.</summary>
	void RefuseDevelopmentTree()
	{
		if (folder.IsDevelopmentTree)
			throw new InvalidOperationException(Loc.T(
				"This folder is a DalteNor source checkout. Install the game into a separate copy of World of Warcraft 1.12.1 instead."));
	}

	/// <summary>Downloads the game if needed and gets it ready to play. Safe to run more than once.</summary>
	public async Task InstallAsync(Manifest manifest, IProgress<InstallProgress> progress, CancellationToken cancel)
	{
		RefuseDevelopmentTree();
		Directory.CreateDirectory(folder.LauncherData);
		var done = CompletedSteps;
		try
		{
			foreach (string step in Steps)
			{
				if (done.Contains(step))
					continue;
				progress.Report(new InstallProgress { Step = step });

				// The case numbers follow the position in Steps, so reordering Steps without
				// reordering these cases runs the wrong work under each name.
				switch (Array.IndexOf(Steps, step))
				{
					case 0:
						var packages = await PackagesToFetchAsync(manifest, includeLauncher: true, compareContents: false, _ => { });
						await DownloadAsync(packages, MissingThirdParty(manifest), progress, step, cancel);
						break;
					case 1: SetUpGame(manifest); break;
					case 2: await ReadMapsAsync(progress, step, cancel); break;
					case 3: await BuildSpellEffectsAsync(cancel); break;
					case 4: await EnsureDatabaseAsync(manifest, false, progress, step, cancel); break;
				}
				// A step is recorded only after it finishes, so an install that stops part way
				// repeats that step on the next run and skips the ones before it.
				File.AppendAllLines(StateFile, [step]);
			}
		}
		finally
		{
			await server.StopAsync();
		}
		// VERSION is moved in only after every step has finished, so a folder whose install stops
		// part way never claims the new version.
		FinishVersion();
	}

	/// <summary>
	/// Before continuing an interrupted first install, notices if the manifest now uses a newer
	/// launcher than the one already running (the player updated ElvoBex.exe but kept this
	/// folder). Replaces the launcher and reports true, so the caller hands off to it.
	/// </summary>
	public async Task<bool> RefreshLauncherBeforeResumingAsync(Manifest manifest, CancellationToken cancel)
	{
		// Only an install whose download step has finished is checked; before that, the download
		// step fetches the launcher along with everything else.
		if (!CompletedSteps.Contains(Steps[0]) || !LauncherOutdated(manifest))
			return false;
		await RefreshLauncherAsync(manifest, cancel);
		return true;
	}

	/// <summary>
	/// True when this manifest packages a different launcher than the one already running here.
	/// </summary>
	public bool LauncherOutdated(Manifest manifest)
	{
		var pkg = manifest.Packages.FirstOrDefault(p => p.Name == LauncherPackage);
		return pkg != null &&
			(!InstalledPackages().TryGetValue(pkg.Name, out string? current) || current != pkg.ContentHash);
	}

	/// <summary>
	/// Replaces the one file this process is running as. Windows won't delete a running executable,
	/// but it will rename one, which frees up the name for the new copy.
	/// </summary>
	public async Task RefreshLauncherAsync(Manifest manifest, CancellationToken cancel)
	{
		var launcher = manifest.Packages.First(p => p.Name == LauncherPackage);
		var installed = InstalledPackages();
		string file = await FetchAsync(launcher.Url, launcher.Sha256, _ => { }, cancel);
		// A new VERSION in the launcher package waits at the pending path like any other.
		Unzip(file, folder.Root, stripTopFolder: false, versionTarget: PendingVersion);
		installed[launcher.Name] = launcher.ContentHash;
		WritePairs(PackagesFile, installed);
		File.Delete(file);
	}

	/// <summary>
	/// The game files that aren't already installed the way the manifest has them. The hashes make this quick,
	/// because an installed game doesn't need two gigabytes of game files checked again.
	/// </summary>
	/// <param name="compareContents">
	/// Checks every file when it is there, not only that it is there. Used when the player asks for a full repair,
	/// because that is what finds a file that has been changed in place.
	/// </param>
	Task<List<PackageEntry>> PackagesToFetchAsync(Manifest manifest, bool includeLauncher,
		bool compareContents, Action<double> reportChecked)
	{
		var installed = InstalledPackages();
		var packages = manifest.Packages.Where(p => includeLauncher || p.Name != LauncherPackage).ToList();

		// Checking the files can mean reading every one of them, so it is done off the calling thread.
		return Task.Run(() =>
		{
			// At least 1, so a manifest with no file sizes doesn't divide by zero.
			long totalBytes = Math.Max(1, packages.Sum(p => p.Files.Sum(f => f.Size)));
			long checkedBytes = 0;
			var toFetch = new List<PackageEntry>();
			foreach (var package in packages)
			{
				// a package is fetched when its hash has changed, or when one of its files isn't intact. The
				// launcher is only judged by its hash.
				bool done = installed.TryGetValue(package.Name, out string hash) && hash == package.ContentHash;
				// The launcher is left out of the per-file check: its executable is renamed while
				// running and may not match on disk.
				if (!done || (package.Name != LauncherPackage && package.Files.Any(f => !IsIntact(f, compareContents))))
					toFetch.Add(package);
				checkedBytes += package.Files.Sum(f => f.Size);
				reportChecked((double)checkedBytes / totalBytes);
			}
			return toFetch;
		});
	}

	/// <summary>True if the file is on disk in the right shape, and is the right file when it has to be checked.</summary>
	bool IsIntact(PackageFile file, bool compareContents)
	{
		// a VERSION file from an update that hasn't finished is waiting at PendingVersion
		bool checkPending = file.Path == VersionEntry && File.Exists(PendingVersion);
		// When a pending VERSION exists it is checked instead of the one in the game folder, which
		// still holds the older version.
		string target = checkPending
			? PendingVersion
			: Path.Combine(folder.Root, file.Path.Replace('/', Path.DirectorySeparatorChar));
		FileInfo info = new(target);
		// The size is checked first; a file's hash is read only for a full repair.
		return info.Exists && info.Length == file.Size &&
			(!compareContents || Sha256(target) == file.Sha256);
	}

	List<ThirdPartyEntry> MissingThirdParty(Manifest manifest) =>
		[.. manifest.ThirdParty.Where(t => !ThirdPartyInstalled(t))];

	/// <summary>The game files, plus anything the game needs from elsewhere.</summary>
	async Task DownloadAsync(List<PackageEntry> packages,
		List<ThirdPartyEntry> thirdParty, IProgress<InstallProgress> progress, string step, CancellationToken cancel)
	{
		var installed = InstalledPackages();
		// total can be 0 when nothing is fetched; report then gives a fraction of 0 instead of
		// dividing by zero.
		long total = packages.Sum(p => p.Size) + thirdParty.Sum(t => t.Size);
		long finished = 0;

		void report(long bytes) => progress.Report(new InstallProgress
		{
			Step = step,
			Detail = Loc.T("{0:0.0} of {1:0.0} MB", (finished + bytes) / 1.048576e6, total / 1.048576e6),
			Fraction = total > 0 ? (double)(finished + bytes) / total : 0
		});

		foreach (var item in thirdParty)
		{
			// Third-party items are fetched first; their size counts toward the same total as the
			// packages.
			string file = await FetchAsync(item.Url, item.Sha256, report, cancel);
			if (item.CopyTo != null)
				File.Copy(file, Path.Combine(folder.Root, item.CopyTo), overwrite: true);
			else if (Platform.IsTarball(file))
				await Task.Run(() => Platform.ExtractTarball(file,
					Path.Combine(folder.Root, item.UnzipTo ?? "."), item.StripTopFolder),
					cancel);
			else
				Unzip(file, Path.Combine(folder.Root, item.UnzipTo ?? "."),
					item.StripTopFolder, versionTarget: null);
			File.Delete(file);
			finished += item.Size;
		}

		foreach (var package in packages)
		{
			string file = await FetchAsync(package.Url, package.Sha256, report, cancel);
			Unzip(file, folder.Root, stripTopFolder: false, versionTarget: PendingVersion);
			// The record is written after each package, so a run that stops part way re-fetches
			// only the packages not yet recorded.
			installed[package.Name] = package.ContentHash;
			WritePairs(PackagesFile, installed);
			finished += package.Size;
			File.Delete(file);
		}
	}

	/// <summary>What is set up here now, package by package. An empty dictionary when nothing is.</summary>
	public Dictionary<string, string> InstalledPackages() => ReadPairs(PackagesFile);

	/// <summary>The hash of the installed copy of a package, or empty when there is none.</summary>
	string InstalledHash(string package) =>
		InstalledPackages().TryGetValue(package, out string? hash) ? hash : "";

	/// <summary>What has been put from each package into the world, by the hash of that package.</summary>
	Dictionary<string, string> AppliedPackages() => ReadPairs(AppliedFile);

	void MarkApplied(string package)
	{
		var applied = AppliedPackages();
		applied[package] = InstalledHash(package);
		WritePairs(AppliedFile, applied);
	}

	void ForgetApplied(string package)
	{
		var applied = AppliedPackages();
		if (applied.Remove(package))
			WritePairs(AppliedFile, applied);
	}

	/// <summary>
	/// A line without '=' is skipped; a key written twice keeps its last value.
	/// </summary>
	static Dictionary<string, string> ReadPairs(string file)
	{
		var pairs = new Dictionary<string, string>();
		if (File.Exists(file))
			foreach (string[] pair in from l in File.ReadAllLines(file)
									  let p = l.Split('=', 2)
									  where p.Length == 2
									  select p)
				pairs[pair[0]] = pair[1];
		return pairs;
	}

	/// <summary>
	/// Rewrites the whole file each time; ReadPairs splits each line on the first '=', so values
	/// can contain '=' and keys can't.
	/// </summary>
	static void WritePairs(string file, Dictionary<string, string> pairs)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllLines(file, from p in pairs select p.Key + "=" + p.Value);
	}

	bool ThirdPartyInstalled(ThirdPartyEntry item)
	{
		if (item.CopyTo != null)
			return File.Exists(Path.Combine(folder.Root, item.CopyTo));
		// There is nothing sensible to check a whole tar.gz against, so one of its files stands for it.
		return item.Name == "MariaDB" &&
			File.Exists(Path.Combine(folder.MariaDb, "bin", Platform.Exe("mariadbd")));
	}

	/// <summary>
	/// Downloads a file into the downloads folder and checks it.
	///
	/// A download of the game's files is gigabytes, and a player's connection can give out part way through. The
	/// file is built up at a name of its own and only given its own name once every byte has arrived, and a
	/// download that gave out is continued from where it got to when it is tried again instead of being started
	/// over from the first byte.
	/// </summary>
	/// <param name="report">How many bytes have arrived so far.</param>
	public async Task<string> FetchAsync(string url, string sha256,
		Action<long> report, CancellationToken cancel)
	{
		Directory.CreateDirectory(Downloads);
		// Partials untouched for more than PartialKeepTime (14 days) are removed here, whatever
		// file they belong to.
		DeleteOldPartials();

		string name = Path.GetFileName(new Uri(url).AbsolutePath);
		string target = Path.Combine(Downloads, name);
		if (File.Exists(target))
		{
			// A finished file from an earlier run is reused when its hash still matches, and any
			// other file at that name is removed.
			if (Sha256(target) == sha256)
				return target;
			File.Delete(target);	// corrupt, so it can't be kept
		}
		string? local = UpdateCheck.LocalSource == null
			? null : Path.Combine(UpdateCheck.LocalSource, name);
		if (local != null && File.Exists(local))
		{
			// a local copy of the release is used instead of downloading, and is checked like a download
			File.Copy(local, target, overwrite: true);
			// A local copy is checked against the manifest hash like a download, and deleted when
			// it doesn't match.
			return CheckedDownload(target, name, sha256);
		}

		// the partial download's name carries the expected hash, so a file the manifest has changed
		// starts over instead of being continued
		string partial = PartialPath(name, sha256);
		DeleteOtherPartials(name, keep: partial);

		// Recorded before the download, because a successful download moves the partial away.
		bool resuming = File.Exists(partial);
		await DownloadToTargetAsync(url, name, partial, target, report, cancel);
		// Only a continued download is retried from scratch; a fresh one that fails its hash is
		// deleted by CheckedDownload and the error is reported.
		if (resuming && Sha256(target) != sha256)
		{
			// a mirror that doesn't serve ranges returns the whole file after the requested point.
			File.Delete(target);
			await DownloadToTargetAsync(url, name, partial, target, report, cancel);
		}
		return CheckedDownload(target, name, sha256);
	}

	async Task DownloadToTargetAsync(string url, string name, string partial, string target,
		Action<long> report, CancellationToken cancel)
	{
		try
		{
			// Each source is tried in turn; the partial file is written at its own name until the
			// move below.
			await Mirror.TryEachAsync(url, cancel, source => Web.DownloadAsync(source, partial, report, cancel));
		}
		catch (Exception ex) when (Web.IsProblem(ex) && !cancel.IsCancellationRequested)
		{
			throw new InvalidOperationException(
				Loc.T("Couldn't download {0} ({1}). Check your connection and try again.", name, ex.Message.TrimEnd('.')));
		}
		// a folder that is not writable is what stops this on a lot of machines, and the player is
		// told that rather than shown a class name.
		try
		{
			// The file gets its own name only after all bytes have arrived, so a file at the
			// target name is never a download that stopped part way.
			File.Move(partial, target, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			throw new InvalidOperationException(
				Loc.T("Couldn't write {0} ({1}).", name, ex.Message.TrimEnd('.')), ex);
		}
	}

	static string CheckedDownload(string target, string name, string sha256)
	{
		if (Sha256(target) != sha256)
		{
			File.Delete(target);
			throw new InvalidDataException(Loc.T("{0} didn't download correctly. Try again.", name));
		}
		return target;
	}

	string PartialPath(string name, string sha256) =>
		Path.Combine(Downloads, $"{name}.{sha256[..Math.Min(16, sha256.Length)]}.part");

	void DeleteOtherPartials(string name, string keep)
	{
		foreach (string file in Directory.GetFiles(Downloads, name + ".*.part"))
			if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
				TryDelete(file);
	}

	void DeleteOldPartials()
	{
		foreach (string file in Directory.GetFiles(Downloads, "*.part"))
			if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > PartialKeepTime)
				TryDelete(file);
	}

	static void TryDelete(string path)
	{
		try { File.Delete(path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	static string Sha256(string path)
	{
		using SHA256 sha = SHA256.Create();
		using FileStream stream = File.OpenRead(path);
		return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
	}

	/// <summary>
	/// A free name to move a file out of the way to. Windows won't delete or overwrite a program that is
	/// running, but it will rename one.
	/// </summary>
	static string FreeOldName(string target)
	{
		// When the ".old" name can't be freed, a unique name using the current ticks is used, and
		// RemoveOldLauncher picks these up with its "*.old" pattern.
		string old = target + ".old";
		try
		{
			if (File.Exists(old))
				File.Delete(old);
			return old;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return target + "." + DateTime.UtcNow.Ticks + ".old";
		}
	}

	/// <summary>
	/// Tidies up after the launcher being replaced. A copy that is still running can't be deleted,
	/// so it is left for the next start.
	/// </summary>
	public static void RemoveOldLauncher()
	{
		string launcherFolder = Path.GetDirectoryName(RunningExe)!;
		var leftovers = new List<string> { RunningExe + ".old" };
		leftovers.AddRange(Directory.GetFiles(launcherFolder, Path.GetFileName(RunningExe) + ".*.old"));

		// once the launcher runs under its current name, copies under an older name are leftovers
		if (string.Equals(Path.GetFileName(RunningExe), LauncherFileName, StringComparison.OrdinalIgnoreCase))
			foreach (string retired in RetiredLauncherNames)
			{
				leftovers.Add(Path.Combine(launcherFolder, retired));
				leftovers.Add(Path.Combine(launcherFolder, retired + ".old"));
			}

		foreach (string file in leftovers)
			try
			{
				if (File.Exists(file))
					File.Delete(file);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	static void Unzip(string zip, string targetDir, bool stripTopFolder, string? versionTarget)
	{
		// root ends in a separator so the StartsWith check below can't match a sibling folder that
		// shares the prefix, such as "Game2" against "Game".
		string root = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		using ZipArchive archive = ZipFile.OpenRead(zip);
		foreach (ZipArchiveEntry entry in archive.Entries)
		{
			string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
			if (stripTopFolder)
			{
				// An entry with no separator sits at the top level and is skipped when the top
				// folder is stripped.
				int slash = relative.IndexOf(Path.DirectorySeparatorChar);
				if (slash < 0)
					continue;
				relative = relative[(slash + 1)..];
			}
			// An entry that is only the top folder itself is left empty after stripping and is
			// skipped.
			if (relative.Length == 0)
				continue;

			// VERSION is sent to the pending file instead of the game's folder, so a half-applied
			// update doesn't announce the new patch.
			string destination = versionTarget != null && relative == VersionEntry
				? versionTarget : Path.GetFullPath(Path.Combine(root, relative));
			// GetFullPath resolves ".." in the entry name, so an entry such as "../x" lands
			// outside root and the archive is refused before anything more is written.
			if (destination != versionTarget && !destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException(Loc.T("{0} contains a path outside the game folder.", Path.GetFileName(zip)));
			if (relative.EndsWith(Path.DirectorySeparatorChar))
				Directory.CreateDirectory(destination);
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
				// the running copy is renamed away rather than unzipped over, which would fail with
				// "Access to the path is denied" and leave the update half done.
				if (string.Equals(destination, RunningExe, StringComparison.OrdinalIgnoreCase)
					&& File.Exists(destination))
					File.Move(destination, FreeOldName(destination));
				// Entries are written one at a time, so an archive refused part way through leaves
				// the entries before it in place.
				entry.ExtractToFile(destination, overwrite: true);
				Platform.MarkExecutableIfProgram(destination);
			}
		}
	}

	/// <summary>
	/// Makes sure the game's settings are there, and removes what older releases left in the game's folder.
	/// </summary>
	void SetUpGame(Manifest manifest)
	{
		GameConfig.EnsureDefaults(folder, manifest.RealmName);
		RemoveRetiredClientFiles();
		RemoveRetiredPatch();
	}

	/// <summary>
	/// Removes the patch-3.MPQ an older release left in the game's Data folder. Recorded once per folder, so it
	/// isn't looked for on every launch.
	/// </summary>
	void RemoveRetiredPatch()
	{
		// in a checkout Data is the repo's own folder, and the launcher doesn't own what is in it
		var applied = AppliedPackages();
		// Recorded even when there was no file to delete, so later launches don't look again; the
		// delete itself may fail and isn't retried.
		if (folder.IsDevelopmentTree || !Directory.Exists(folder.Data) || applied.ContainsKey(RetiredPatchApplied))
			return;
		string retired = GameFiles.Child(folder.Data, Kit.RetiredPatchName);
		if (File.Exists(retired))
			TryDelete(retired);
		applied[RetiredPatchApplied] = Kit.RetiredPatchName;
		WritePairs(AppliedFile, applied);
	}

	/// <summary>Takes away whatever an older patch of the launcher left in the game's own folder.</summary>
	void RemoveRetiredClientFiles()
	{
		if (folder.IsDevelopmentTree || !Platform.IsWindows)
			return;
		foreach (string file in RetiredClientFiles)
			TryDelete(Path.Combine(folder.Root,
				file.Replace('/', Path.DirectorySeparatorChar)));
		foreach (string retired in RetiredClientFolders)
		{
			string path = Path.Combine(folder.Root, retired.Replace('/', Path.DirectorySeparatorChar));
			if (Directory.Exists(path))
				TryDelete(() => Directory.Delete(path, recursive: true));
		}
		string mods = Path.Combine(folder.Root, "mods");
		// Removed only when empty, so mods the player put there are kept.
		if (Directory.Exists(mods) && !Directory.EnumerateFileSystemEntries(mods).Any())
			TryDelete(() => Directory.Delete(mods));

		var installed = InstalledPackages();
		// Count makes Remove run for every retired name, so all are removed, not just the first
		// one found.
		if (RetiredPackages.Count(installed.Remove) > 0)
			WritePairs(PackagesFile, installed);
		foreach (string package in RetiredPackages)
			ForgetApplied(package);
	}

	static void TryDelete(Action delete)
	{
		try { delete(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	/// <summary>
	/// Gives the extractors a Data folder in the game's folder, as a link to the game's data folder. Not done on
	/// Windows, where a folder link needs rights a player's account doesn't have.
	/// </summary>
	void GiveExtractorsTheirDataFolder()
	{
		string link = Path.Combine(folder.Root, "Data");
		if (Platform.IsWindows || Directory.Exists(link) || !Directory.Exists(folder.Data))
			return;
		// The link target is relative, the Data folder's own name, so the link keeps working if
		// the game folder is moved.
		Directory.CreateSymbolicLink(link, Path.GetFileName(folder.Data));
	}

	/// <summary>Turns the game's own data files into the ones its servers load, and removes what is left over.</summary>
	async Task ReadMapsAsync(IProgress<InstallProgress> progress, string step, CancellationToken cancel)
	{
		GiveExtractorsTheirDataFolder();

		string extractors = Path.Combine(folder.ServerRun, "Extractors");
		Directory.CreateDirectory(Path.Combine(DataDir, "vmaps"));
		progress.Report(new InstallProgress { Step = step, Detail = Loc.T("terrain and areas"), Fraction = 0.05 });
		await RunToolAsync(Path.Combine(extractors, Platform.Exe("MapExtractor")), DataDir, cancel,
			"-i", Quote(folder.Root), "--silent");

		// the dbc files are kept under the client's build number
		string dbc = Path.Combine(DataDir, "5875", "dbc");
		Directory.CreateDirectory(Path.GetDirectoryName(dbc)!);
		await Folders.MoveAsync(Path.Combine(DataDir, "dbc"), dbc, cancel);

		progress.Report(new InstallProgress { Step = step, Detail = Loc.T("buildings and trees"), Fraction = 0.4 });
		// Buildings left by an earlier run are removed first, and removed again after assembling,
		// because only vmaps is kept.
		await Folders.DeleteAsync(Path.Combine(DataDir, "Buildings"), cancel);
		await RunToolAsync(Path.Combine(extractors, Platform.Exe("VMapExtractor")), DataDir, cancel,
			"-d", Quote(folder.Data), "--silent");
		progress.Report(new InstallProgress { Step = step, Detail = Loc.T("line of sight"), Fraction = 0.8 });
		await RunToolAsync(Path.Combine(extractors, Platform.Exe("VMapAssembler")), DataDir, cancel,
			"Buildings", "vmaps", "--silent");
		await Folders.DeleteAsync(Path.Combine(DataDir, "Buildings"), cancel);
	}

	/// <summary>Builds the gameplay patch into the game's folder and records what it was built from.</summary>
	async Task BuildSpellEffectsAsync(CancellationToken cancel)
	{
		string root = folder.Root;
		await Task.Run(() => Kit.Build(root), cancel);
		MarkSpellEffectsBuilt();
	}

	/// <summary>
	/// What the gameplay patch is built from: the build of the kit, the installed package, and the player's own
	/// client patches. When any of them changes, the patch in the game's folder needs rebuilding.
	/// </summary>
	string SpellEffectsKey =>
		$"{typeof(Kit).Assembly.ManifestModule.ModuleVersionId:N}" +
		$"+{InstalledHash(SpellEffectsPackage)}" +
		$"+{PlayerPatchesKey()}";

	/// <summary>
	/// The client patches the player put in the game's Data folder, by name and size, leaving out the kit's own.
	/// </summary>
	string PlayerPatchesKey()
	{
		if (!Directory.Exists(folder.Data))
			return "";
		// Size stands in for content, so a patch replaced by one of the same size and name isn't
		// noticed.
		return string.Join(",",from name in ClientData.NumberedPatches(folder.Data) where !Kit.OwnPatches.Contains(name, StringComparer.OrdinalIgnoreCase) select name.ToLowerInvariant() + ":"
										+ new FileInfo(Path.Combine(folder.Data, name)).Length);
	}

	void MarkSpellEffectsBuilt()
	{
		var applied = AppliedPackages();
		applied[SpellEffectsApplied] = SpellEffectsKey;
		WritePairs(AppliedFile, applied);
	}

	bool SpellEffectsBuilt()
	{
		// Files on disk are checked as well as the record, so a patch the player deleted is
		// rebuilt.
		if (!File.Exists(Path.Combine(folder.Data, Kit.PatchName))
			|| !SpellEffectFiles.All(f => File.Exists(Path.Combine(folder.Root, f))))
			return false;
		return AppliedPackages().TryGetValue(SpellEffectsApplied, out string? applied) && applied == SpellEffectsKey;
	}

	/// <summary>True when the maps, the line-of-sight data and the dbc files are all there.</summary>
	bool MapsRead =>
		HasFiles(Path.Combine(DataDir, "maps"), "*.map") &&
		HasFiles(Path.Combine(DataDir, "vmaps"), "*.vmtree") &&
		HasFiles(Path.Combine(DataDir, "5875", "dbc"), "*.dbc");

	static bool HasFiles(string dir, string pattern) =>
		Directory.Exists(dir) && Directory.EnumerateFiles(dir, pattern).Any();

	/// <summary>
	/// Brings the game's database up to date without losing what's in it.
	///
	/// A database that is missing is created from its script. The world is loaded when it was never loaded or its
	/// package has changed, and always with <paramref name="reloadWorld"/>.
	/// </summary>
	async Task EnsureDatabaseAsync(Manifest manifest, bool reloadWorld, IProgress<InstallProgress> progress, string step, CancellationToken cancel)
	{
		if (!server.DatabaseExists)
		{
			// A database that has never been made can't have anything applied to it.
			ForgetApplied(WorldPackage);
			progress.Report(new InstallProgress { Step = step, Detail = Loc.T("creating the database"), Fraction = 0.05, Fixing = true });
			await server.CreateDatabaseFilesAsync();
		}

		await server.StartDatabaseOnlyAsync(cancel);
		// Run every time; this applies to the database as it now stands, so the script has to
		// leave databases that already exist alone.
		await server.RunSqlFileAsync(null, Path.Combine(folder.Config, "create-databases.sql"));

		HashSet<string> tables = await TablesAsync();

		var imports = new[]
		{
			("realmd", "logon.sql", "account"),
			("logs", "logs.sql", "logs_characters"),
			("characters", "characters.sql", "characters"),
		};
		for (int i = 0; i < imports.Length; i++)
		{
			var (database, file, witness) = imports[i];
			// Each database is judged by one table; its script runs only when that table is
			// missing, so a database with partly loaded tables is left as it is.
			if (!tables.Contains($"{database}.{witness}"))
			{
				progress.Report(new InstallProgress { Step = step, Detail = Loc.T("creating {0}", database),
					Fraction = 0.1 + 0.15 * i, Fixing = true });
				await server.RunSqlFileAsync(database, Path.Combine(SqlDir, file));
			}
		}

		if (reloadWorld || !await WorldLoadedAsync(tables))
			await LoadWorldAsync(progress, step);
		await ApplyMigrationsAsync(progress, step);
		await EnsureRealmAndAccountAsync(manifest, progress, step, cancel);
	}

	async Task<HashSet<string>> TablesAsync() =>
		new(Lines(await server.QueryAsync("information_schema", """
			SELECT CONCAT(TABLE_SCHEMA, '.', TABLE_NAME)
				FROM TABLES WHERE TABLE_SCHEMA IN ('realmd', 'logs', 'characters', 'mangos')
			""")), StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// True when the world database holds this package's world. A database loaded by a launcher that didn't record
	/// it is recognised by the dump's last table and its migrations.
	/// </summary>
	async Task<bool> WorldLoadedAsync(HashSet<string> tables)
	{
		if (!tables.Contains("mangos.migrations"))
			return false;

		if (AppliedPackages().TryGetValue(WorldPackage, out string? appliedHash))
			return appliedHash == InstalledHash(WorldPackage);

		// a launcher that predates the record of this, applied to a database that already has the world in it
		if (File.Exists(PendingVersion) || !File.Exists(WorldSql))
			return false;
		var dump = await Task.Run(() => WorldDump.Read(WorldSql));
		// The dump's last table being there stands for a load that reached its end.
		if (dump.LastTable == null || !tables.Contains("mangos." + dump.LastTable))
			return false;
		var loaded = new HashSet<string>(Lines(await server.QueryAsync("mangos", "SELECT id FROM migrations")));
		if (!dump.Migrations.All(loaded.Contains))
			return false;
		// Recorded so later runs use the hash comparison instead of reading the dump again.
		MarkApplied(WorldPackage);
		return true;
	}

	/// <summary>Empties the world database and loads this package's world into it.</summary>
	async Task LoadWorldAsync(IProgress<InstallProgress> progress, string step)
	{
		if (!File.Exists(WorldSql))
			throw new FileNotFoundException(
				Loc.T("The world database file (server/sql/world.sql) is missing. {0}", LocalServer.RepairAdvice),
				WorldSql);
		progress.Report(new InstallProgress
		{
			Step = step,
			Detail = Loc.T("loading the world (about a minute)"),
			Fraction = 0.55,
			Fixing = true,
		});
		// The record is dropped before the world is cleared, so a load that stops part way leaves
		// no record and WorldLoadedAsync reports false, which makes the next run load the world
		// again.
		ForgetApplied(WorldPackage);	// until this gets all the way through
		await server.RunSqlFileAsync(null, Path.Combine(folder.Config, "create-databases.sql"));
		// Views are dropped before tables because a view can refer to a table; foreign key checks
		// are turned off so tables can be dropped in any order.
		await ClearWorldDatabaseAsync();
		await server.RunSqlFileAsync("mangos", WorldSql);
		// Recorded only after the dump has run to its end, by the installed hash of world-db, so a
		// later package change makes WorldLoadedAsync false.
		MarkApplied(WorldPackage);
	}

	/// <summary>
	/// Applies every migration in server/sql/migrations that hasn't been applied yet, to the database its name
	/// says it belongs to.
	/// </summary>
	public async Task ApplyMigrationsAsync(IProgress<InstallProgress> progress, string step)
	{
		string migrations = Path.Combine(SqlDir, "migrations");
		if (!Directory.Exists(migrations))
			return;

		// One query over all three migrations tables; a missing migrations table in any of them
		// fails the whole query.
		string query = string.Join(" UNION ALL ", MigrationDatabases.Values
			.Select(db => $"SELECT CONCAT('{db}.', id) FROM {db}.migrations"));
		var done = new HashSet<string>(Lines(await server.QueryAsync("realmd", query)));

		// In filename order. A migration can depend on one before it having been applied.
		foreach (string file in Directory.GetFiles(migrations, "*.sql")
				.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
		{
			// A name is "<id>_<set>", such as "0042_characters"; a file with any other shape, or
			// an unknown set, is skipped.
			string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
			if (parts.Length != 2 || !MigrationDatabases.TryGetValue(parts[1], out string? database))
				continue;
			if (done.Contains(database + "." + parts[0]))
				continue;
			progress.Report(new InstallProgress { Step = step, Detail = Loc.T("applying updates to your characters"), Fraction = 0.75, Fixing = true });
			await server.RunSqlFileAsync(database, file);
		}
	}

	/// <summary>Makes sure the realm and the player's account are there to sign in with.</summary>
	async Task EnsureRealmAndAccountAsync(Manifest manifest, IProgress<InstallProgress> progress, string step, CancellationToken cancel)
	{
		// the realm row is written in one statement, whether or not it is already there
		string name = manifest.RealmName.Replace("\\", "\\\\").Replace("'", "''");
		// Always row 1, pointed at this machine; the name follows the manifest each time.
		await server.QueryAsync("realmd",
			$"INSERT INTO realmlist (id, name, address, port) " +
			$"VALUES (1, '{name}', '127.0.0.1', 8085) " +
			$"ON DUPLICATE KEY UPDATE name = '{name}', address = '127.0.0.1', port = 8085");

		if (await PlayerAccountExistsAsync())
			return;
		progress.Report(new InstallProgress { Step = step, Detail = Loc.T("creating your account"), Fraction = 0.85, Fixing = true });
		// The account is made through the server's console, so the whole server is started here
		// and stopped once the account is checked.
		await server.StartAsync(new Progress<string>(_ => { }), cancel);
		await server.RunConsoleAsync("account create player player");
		bool created = await PlayerAccountExistsAsync();
		await server.StopAsync();
		if (!created)
			throw new InvalidOperationException(Loc.T("The account couldn't be created. See server/logs/Server.log."));
	}

	async Task<bool> PlayerAccountExistsAsync() =>
		(await server.QueryAsync("realmd", "SELECT COUNT(*) FROM account WHERE username = 'PLAYER'")).Trim() != "0";

	internal static IEnumerable<string> Lines(string text) =>
		from l in text.Split('\n')
		select l.Trim() into t
		where t.Length > 0
		select t;

	/// <summary>
	/// Runs a console tool and waits for it. Its output is read and only the last few lines are kept, because
	/// they say why it failed: its exit code alone says nothing.
	///
	/// Standard input is closed, so a tool that asks a question doesn't wait for an answer nobody will give.
	/// </summary>
	static async Task RunToolAsync(string exe, string workingDirectory, CancellationToken cancel,
		params string[] arguments)
	{
		if (!File.Exists(exe))
			throw new FileNotFoundException(Loc.T("{0} is missing from the download.", Path.GetFileName(exe)));

		var info = new System.Diagnostics.ProcessStartInfo(exe, string.Join(" ", arguments))
		{
			WorkingDirectory = workingDirectory,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};

		var lastLines = new Queue<string>();
		void collect(object s, System.Diagnostics.DataReceivedEventArgs e)
		{
			// at most three are ever shown
			if (string.IsNullOrWhiteSpace(e.Data) || e.Data.StartsWith("Processing"))
				return;
			// Output and error arrive on separate threads, so the queue is locked.
			lock (lastLines)
			{
				lastLines.Enqueue(e.Data.Trim());
				while (lastLines.Count > 3)
					lastLines.Dequeue();
			}
		}
		using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info)!)
		{
			process.OutputDataReceived += collect;
			process.ErrorDataReceived += collect;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// Closed after reading begins, so a tool that reads its input gets end of file instead
			// of waiting.
			process.StandardInput.Close();
			using (cancel.Register(() =>
			{
				// it can exit by itself between this being noticed and this being acted on
				try
				{
					process.Kill();
				}
				catch (InvalidOperationException) { }
			}))
				while (!process.HasExited)
					await Task.Delay(200);
			// Waits for the redirected output to be read to the end, so the last lines are
			// complete before they are shown.
			process.WaitForExit();
			// A killed tool exits with a nonzero code; this reports cancellation instead of that
			// code.
			cancel.ThrowIfCancellationRequested();
			if (process.ExitCode != 0)
			{
				string last;
				lock (lastLines)
					last = string.Join(" / ", lastLines);
				throw new InvalidOperationException(
					Loc.T("{0} stopped with code {1}: {2}", Path.GetFileName(exe), process.ExitCode, last));
			}
		}
	}

	/// <summary>
	/// Paths with spaces stay one argument; a path containing a quote would not.
	/// </summary>
	static string Quote(string text) => "\"" + text + "\"";
}

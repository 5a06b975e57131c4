using System.Diagnostics;
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

[CollectionDefinition("MariaDB")]
public class MariaDbCollection : ICollectionFixture<InstalledGame> { }

/// <summary>
/// A stand-in game folder installed from the stand-in release (stubs/Server/make-release.sh), with its own
/// MariaDB, shared by the tests that need the database. Every server is stopped between tests and at the end.
/// </summary>
public sealed class InstalledGame : IAsyncLifetime
{
    private string m_top = "", m_script = "";
    internal string Release = "";
    internal GameFolder Folder = null!;
    internal LocalServer Server = null!;
    internal Installer Installer = null!;

    public async Task InitializeAsync()
    {
        m_top = Path.Combine(Path.GetTempPath(), "elvobex-server-" + Guid.NewGuid().ToString("N")[..8]);
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "ElvoBex.slnx")))
            repo = Path.GetDirectoryName(repo)!;
        string root = Path.Combine(m_top, "game"), release = Release = Path.Combine(m_top, "release");
        m_script = Path.Combine(repo, "stubs", "Server", "make-release.sh");
        Run("bash", m_script, release);
        // MakeGameFolder is built with the tests; its Main makes the folder here.
        if (Program.Main([root]) != 0)
            throw new InvalidOperationException("MakeGameFolder couldn't make the stand-in game folder.");

        Folder = ReportsTests.NewFolder(root);
        Server = new LocalServer(Folder);
        Installer = new Installer(Folder, Server);
        // Begun behind Installer.IsStockClient, which the stand-in WoW.exe doesn't pass.
        try
        {
            await Installer.InstallAsync(await FetchAsync(release), new Progress<InstallProgress>(), CancellationToken.None);
        }
        finally { UpdateCheck.LocalSource = null; }
    }

    /// <summary>The stand-in release at this version, made as the installed one was.</summary>
    internal string MakeRelease(string version)
    {
        string release = Path.Combine(m_top, "release-" + version);
        Run("bash", m_script, release, version);
        return release;
    }

    public async Task DisposeAsync()
    {
        await Server.StopAsync();
        Directory.Delete(m_top, recursive: true);
    }

    /// <summary>The release's manifest, as the window fetches it; the release stays the source of the downloads until reset.</summary>
    internal Task<Manifest> FetchAsync(string release)
    {
        UpdateCheck.LocalSource = release;
        return new UpdateCheck(Folder).FetchAsync();
    }

    /// <summary>One value, or a row of values joined by tabs.</summary>
    internal async Task<string> QueryAsync(string database, string sql) => (await Server.QueryAsync(database, sql)).Trim();

    private static void Run(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments)
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{program} {string.Join(' ', arguments)}: {error.Result}");
    }
}

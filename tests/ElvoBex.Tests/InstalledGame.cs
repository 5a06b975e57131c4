using System.Diagnostics;
using System.Reflection;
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
    private string m_top = "";
    internal GameFolder Folder = null!;
    internal LocalServer Server = null!;
    internal Installer Installer = null!;

    public async Task InitializeAsync()
    {
        m_top = Path.Combine(Path.GetTempPath(), "elvobex-server-" + Guid.NewGuid().ToString("N")[..8]);
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "ElvoBex.slnx")))
            repo = Path.GetDirectoryName(repo)!;
        string root = Path.Combine(m_top, "game"), release = Path.Combine(m_top, "release");
        Run("bash", Path.Combine(repo, "stubs", "Server", "make-release.sh"), release);
        Run("dotnet", "run", "--project", Path.Combine(repo, "stubs", "GameFolder"), "--", root);

        Folder = (GameFolder)Activator.CreateInstance(typeof(GameFolder), BindingFlags.NonPublic | BindingFlags.Instance, null, [root], null)!;
        Server = new LocalServer(Folder);
        Installer = new Installer(Folder, Server);
        // Begun behind Installer.IsStockClient, which the stand-in WoW.exe doesn't pass.
        UpdateCheck.LocalSource = release;
        try
        {
            await Installer.InstallAsync(await new UpdateCheck(Folder).FetchAsync(), new Progress<InstallProgress>(), CancellationToken.None);
        }
        finally { UpdateCheck.LocalSource = null; }
    }

    public async Task DisposeAsync()
    {
        await Server.StopAsync();
        Directory.Delete(m_top, recursive: true);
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

/*
 * Checks the first install's results and the local server against the installed game and its real
 * MariaDB. The checks cover the files the install left and the seeded rows in realmd, characters
 * and mangos. Each test starts what it needs and stops every server in a finally block, so the
 * next test finds the ports free. Other tests cover console commands while the world server runs
 * and the refusal once it has stopped. A login port held by another listener must fail the start,
 * move the database to a new saved port and leave it answering. A world database missing a
 * migration row must be refused until ReloadWorldAsync reloads it.
 */
using System.Net;
using System.Net.Sockets;
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>The first install's database step and the local server, against a real MariaDB.</summary>
[Collection("MariaDB")]
public class LocalServerTests(InstalledGame game)
{
    /// <summary>
    /// A Progress with no handler, so status lines go nowhere.
    /// </summary>
    private static readonly IProgress<string> Quiet = new Progress<string>();

    [Fact]
    public async Task InstallRunsEveryStepAndStopsEveryServer()
    {
        // The fixture's install ran before any test, so these only read what it left behind.
        Assert.True(game.Installer.IsComplete);
        Assert.Equal("1.0.0", File.ReadAllText(game.Folder.VersionFile).Trim());
        Assert.True(File.Exists(Path.Combine(game.Folder.Data, "patch-z.MPQ")));
        string data = Path.Combine(game.Folder.Server, "data");
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "5875", "dbc"), "*.dbc"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "vmaps"), "*.vmtree"));
        // The install leaves server/data without a Buildings folder.
        Assert.False(Directory.Exists(Path.Combine(data, "Buildings")));
        // Every server was stopped at the end of the install.
        Assert.All(new[] { 3724, 8085, DatabasePorts.Saved(game.Folder) }, port => Assert.True(DatabasePorts.CanListen(port)));

        // Only the database is needed to read the seeded rows.
        await game.Server.StartDatabaseOnlyAsync(CancellationToken.None);
        try
        {
            // QueryAsync joins the columns of one row with tabs.
            Assert.Equal("DalteNor\t127.0.0.1\t8085", await game.QueryAsync("realmd", "SELECT name, address, port FROM realmlist"));
            // The account is stored under an upper-case name, and v must be filled in.
            Assert.Equal("1", await game.QueryAsync("realmd", "SELECT COUNT(*) FROM account WHERE username = 'PLAYER' AND v <> ''"));
            Assert.Equal("0001", await game.QueryAsync("characters", "SELECT id FROM migrations"));
            // Two rows come back joined by a newline, in id order.
            Assert.Equal("20261101\n20261201", await game.QueryAsync("mangos", "SELECT id FROM migrations ORDER BY id"));
        }
        finally { await game.Server.StopAsync(); }
    }

    [Fact]
    public async Task ConsoleCommandsAreCarriedOutUntilTheServerStops()
    {
        try
        {
            await game.Server.StartAsync(Quiet, CancellationToken.None);
            await game.Server.StartAsync(Quiet, CancellationToken.None);   // already running: nothing to do
            // The name is stored upper-case, as the ALT query shows, so deleting by lower-case alt
            // still finds it.
            await game.Server.RunConsoleAsync("account create Alt secret");
            Assert.Equal("1", await game.QueryAsync("realmd", "SELECT COUNT(*) FROM account WHERE username = 'ALT'"));
            await game.Server.RunConsoleAsync("account delete alt");
            Assert.Equal("0", await game.QueryAsync("realmd", "SELECT COUNT(*) FROM account WHERE username = 'ALT'"));
        }
        finally { await game.Server.StopAsync(); }

        // Stopping servers that are already stopped must not throw.
        await game.Server.StopAsync();
        // After the stop, both the world port and the saved database port can be listened on
        // again.
        Assert.True(DatabasePorts.CanListen(8085) && DatabasePorts.CanListen(DatabasePorts.Saved(game.Folder)));
        var stopped = await Assert.ThrowsAsync<InvalidOperationException>(() => game.Server.RunConsoleAsync("account delete alt"));
        Assert.Equal("The world server isn't running.", stopped.Message);
    }

    [Fact]
    public async Task APortTakenByAnotherProgramMovesTheDatabaseAndStopsTheServers()
    {
        // Both the saved database port and the login port are held, so the start meets two
        // conflicts.
        int saved = DatabasePorts.Saved(game.Folder);
        var databasePort = new TcpListener(IPAddress.Loopback, saved);
        var loginPort = new TcpListener(IPAddress.Loopback, 3724);
        databasePort.Start();
        loginPort.Start();
        try
        {
            // The start fails on the login port, yet by then the database has been moved to a new
            // saved port and is running.
            var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => game.Server.StartAsync(Quiet, CancellationToken.None));
            Assert.StartsWith("Port 3724 is in use by ", taken.Message);
            Assert.Contains("DalteNor needs it for its login server.", taken.Message);
            Assert.NotEqual(saved, DatabasePorts.Saved(game.Folder));
            // SELECT 1 returning 1 shows the database is answering on its new port after the
            // failed start.
            Assert.Equal("1", await game.QueryAsync("mysql", "SELECT 1"));
        }
        finally
        {
            // The listeners are freed before the stop, so the fixture's ports are free for the
            // next test.
            loginPort.Stop();
            databasePort.Stop();
            await game.Server.StopAsync();
        }
    }

    [Fact]
    public async Task AWorldTheServerRefusesIsReloaded()
    {
        try
        {
            await game.Server.StartDatabaseOnlyAsync(CancellationToken.None);
            // Removing the newest mangos migration row leaves a world database that the server
            // refuses at start.
            await game.Server.QueryAsync("mangos", "DELETE FROM migrations WHERE id = '20261201'");
            await Assert.ThrowsAsync<WorldDatabaseException>(() => game.Server.StartAsync(Quiet, CancellationToken.None));

            // The reload restores the world database, so the next start succeeds.
            await game.Installer.ReloadWorldAsync(new Progress<InstallProgress>(), CancellationToken.None);
            await game.Server.StartAsync(Quiet, CancellationToken.None);
        }
        finally { await game.Server.StopAsync(); }
    }
}

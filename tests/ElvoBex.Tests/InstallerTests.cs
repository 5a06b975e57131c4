/*
 * Runs update and repair on the installed game that the MariaDB collection shares, so these tests
 * never run alongside the other tests in that collection. The update test builds a 1.1.0 release
 * and stores a character. It then updates and checks the version and the character. It finally
 * updates back to the fixture's release and empties the table. The repair test alters one byte of
 * an installed file and expects a thorough repair to restore it and to leave the database stopped.
 */
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>Update and repair of the installed stand-in game, as the window runs them.</summary>
[Collection("MariaDB")]
public class InstallerTests(InstalledGame game)
{
    /// <summary>
    /// A Progress with no handler, so the reports go nowhere.
    /// </summary>
    private static readonly IProgress<InstallProgress> Quiet = new Progress<InstallProgress>();

    [Fact]
    public async Task AnUpdateBringsTheNewerVersionAndKeepsTheCharacters()
    {
        // Built the same way as the installed release, differing only in its version.
        string newer = game.MakeRelease("1.1.0");
        try
        {
            // The database has to be up to take the character before the update runs.
            await game.Server.StartDatabaseOnlyAsync(CancellationToken.None);
            await game.Server.QueryAsync("characters", "INSERT INTO characters (guid, account, name) VALUES (1, 1, 'Thrall')");
            var manifest = await game.FetchAsync(newer);
            Assert.False(await game.Installer.UpdateAsync(manifest, Quiet, CancellationToken.None));

            Assert.Equal("1.1.0", game.Folder.InstalledVersion!.Full);
            // Against the manifest it was updated to, no package is left to fetch.
            Assert.Empty(game.Installer.ChangedPackages(manifest));
            // Started again so the character can be read back after the update.
            await game.Server.StartDatabaseOnlyAsync(CancellationToken.None);
            Assert.Equal("Thrall", await game.QueryAsync("characters", "SELECT name FROM characters"));
        }
        finally
        {
            // Back to the fixture's release, so the other tests find the game they expect.
            await game.Installer.UpdateAsync(await game.FetchAsync(game.Release), Quiet, CancellationToken.None);
            // FetchAsync leaves the static source pointing at the release folder; clearing it
            // keeps later fetches in other tests from reading here.
            UpdateCheck.LocalSource = null;
            await game.Server.StartDatabaseOnlyAsync(CancellationToken.None);
            // Emptying the table keeps the inserted row out of the counts the other tests make.
            await game.Server.QueryAsync("characters", "DELETE FROM characters");
            await game.Server.StopAsync();
        }
    }

    [Fact]
    public async Task TheRepairButtonPutsBackAChangedFile()
    {
        string file = Path.Combine(game.Folder.Root, "config", "create-databases.sql");
        // Cloned so stock keeps the original bytes to compare against after the repair.
        byte[] stock = File.ReadAllBytes(file), changed = (byte[])stock.Clone();
        changed[^2] ^= 1;   // the same size, so only its hash tells
        File.WriteAllBytes(file, changed);
        try
        {
            // Thorough is needed here because a quick size check would miss a change that keeps
            // the length.
            Assert.True(await game.Installer.RepairAsync(await game.FetchAsync(game.Release), thorough: true, Quiet, CancellationToken.None));
            Assert.Equal(stock, File.ReadAllBytes(file));
            // The database the repair started is stopped again.
            await Assert.ThrowsAsync<InvalidOperationException>(() => game.Server.QueryAsync("mysql", "SELECT 1"));
        }
        finally
        {
            // RepairAsync's fetch set the static source, so it is cleared even when an assertion
            // fails.
            UpdateCheck.LocalSource = null;
        }
    }
}

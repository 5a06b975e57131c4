/*
 * Backs up the characters database, the accounts file and a client saved-variables file, changes
 * all three, restores, and checks each matches the backup. The MariaDB collection shares one
 * installed game across its tests and runs them one at a time.
 */
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>Save backups: what a backup holds comes back on restore.</summary>
[Collection("MariaDB")]
public class SaveBackupsTests(InstalledGame game)
{
    [Fact]
    public async Task RestoreBringsBackWhatTheBackupHeld()
    {
        var saves = new SaveBackups(game.Folder, game.Server, game.Installer, LauncherSettings.Load(game.Folder));
        string accounts = Path.Combine(game.Folder.LauncherData, Accounts.FileName);
        string saved = Path.Combine(game.Folder.ClientSaved, "bags.lua");
        Directory.CreateDirectory(game.Folder.ClientSaved);
        try
        {
            File.WriteAllText(accounts, "player");
            File.WriteAllText(saved, "hearthstone");
            // The queries below need the database running.
            await game.Server.StartDatabaseOnlyAsync(CancellationToken.None);
            await game.Server.QueryAsync("characters", "INSERT INTO characters (guid, account, name) VALUES (1, 1, 'Thrall')");
            string zip = await saves.BackUpAsync("", CancellationToken.None);

            // These changes come after the backup, so the restore must undo them.
            await game.Server.QueryAsync("characters", "DELETE FROM characters; INSERT INTO characters (guid, account, name) VALUES (2, 1, 'Jaina')");
            File.WriteAllText(accounts, "player, alt");
            File.WriteAllText(saved, "nothing");
            await saves.RestoreAsync(zip, CancellationToken.None);

            Assert.Equal("Thrall", await game.QueryAsync("characters", "SELECT name FROM characters"));
            // The restored dump is brought up to date by the migrations.
            Assert.Equal("0001", await game.QueryAsync("characters", "SELECT id FROM migrations"));
            Assert.Equal("player", File.ReadAllText(accounts));
            Assert.Equal("hearthstone", File.ReadAllText(saved));
            // Restore first saves the current state as a backup whose name ends in " before
            // restore.zip".
            Assert.Contains(Directory.GetFiles(saves.Folder), f => f.EndsWith(" before restore.zip"));
        }
        finally
        {
            // This runs even after a failed assert, leaving the characters table empty and the
            // server stopped.
            await game.Server.QueryAsync("characters", "DELETE FROM characters");
            await game.Server.StopAsync();
        }
    }
}

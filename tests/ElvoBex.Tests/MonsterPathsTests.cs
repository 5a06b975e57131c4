/*
 * Checks that monster path tiles for the release's first zone group, which has no download of its
 * own, are built here and that the built state is recorded on disk.
 */
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>Monster paths built here for a group that has no download.</summary>
[Collection("MariaDB")]
public class MonsterPathsTests(InstalledGame game)
{
    [Fact]
    public async Task AGroupWithoutADownloadIsBuiltAndStaysBuilt()
    {
        var group = MainWindow.FirstZones(await game.FetchAsync(game.Release)).Single();
        // LocalSource is static, so this setting holds for every later use in the process.
        UpdateCheck.LocalSource = null;
        var nav = new NavBuilder(game.Folder);
        // Both delegates return false, so the builder sees neither background mode nor a running
        // game.
        MainWindow.Configure(nav, LauncherSettings.Load(game.Folder), () => false, () => false);
        try
        {
            Assert.Null(group.Download);
            Assert.False(nav.IsGroupBuilt(group));
            await nav.BuildGroupAsync(group, new Progress<NavProgress>(), CancellationToken.None);
            Assert.True(nav.IsGroupBuilt(group));
            // A later launch reads what was built from the record.
            Assert.True(new NavBuilder(game.Folder).IsGroupBuilt(group));
        }
        finally
        {
            // Removing the tiles and the record leaves the shared install unbuilt again for later
            // tests.
            Directory.Delete(Path.Combine(game.Folder.Server, "data", "mmaps"), true);
            File.Delete(Path.Combine(game.Folder.LauncherData, "navtiles-built.txt"));
        }
    }
}

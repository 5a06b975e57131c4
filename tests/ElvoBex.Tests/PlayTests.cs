/*
 * Tests the Play sequence through PlayStepsAsync using steps that only record their names. Also
 * covers the split of a manifest's nav groups into first and later zones, and how NavBuilder takes
 * its worker count and pause state from the settings and the two delegates given to Configure.
 */
using System.Diagnostics;
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

public class PlayTests
{
    [Fact]
    public async Task PlayRunsItsStepsInOrderAndReloadsAWorldTheServerRefuses()
    {
        var done = new List<string>();
        // Each step records its name and completes at once.
        Func<Task> step(string name) => () => { done.Add(name); return Task.CompletedTask; };
        int starts = 0;
        var game = await MainWindow.PlayStepsAsync(step("repair"), step("zones"), () => done.Add("trim"),
            () =>
            {
                done.Add("server");
                // starts++ compares before incrementing, so the first call sees 0 and throws and
                // the second sees 1 and succeeds.
                return starts++ == 0 ? throw new WorldDatabaseException("refused") : Task.CompletedTask;
            },
            step("reload"), () => { done.Add("game"); return Task.FromResult("game"); });

        Assert.Equal("game", game);
        // After the refusal, reload runs and the server step is tried once more before the game
        // starts.
        Assert.Equal(["repair", "zones", "trim", "server", "reload", "server", "game"], done);

        // Any other failure of the server ends Play there.
        done.Clear();
        await Assert.ThrowsAsync<InvalidOperationException>(() => MainWindow.PlayStepsAsync(step("repair"), step("zones"),
            () => done.Add("trim"), () => throw new InvalidOperationException("port in use"), step("reload"),
            () => { done.Add("game"); return Task.FromResult(""); }));
        // The failing server step throws before recording anything, and neither reload nor game
        // runs.
        Assert.Equal(["repair", "zones", "trim"], done);
    }

    [Fact]
    public void TheFirstZonesAreTheManifestsFirstGroup()
    {
        var manifest = new Manifest();
        foreach (var name in new[] { "Westfall", "Ashenvale", "Silithus" })
            manifest.NavGroups.Add(new NavGroup { Name = name });

        Assert.Equal(["Westfall"], MainWindow.FirstZones(manifest).Select(g => g.Name));
        Assert.Equal(["Ashenvale", "Silithus"], MainWindow.LaterZones(manifest).Select(g => g.Name));
    }

    [Fact]
    public void MonsterPathsWaitWhileTheGameRunsAndFollowTheCoreSetting()
    {
        var folder = GameFolder.Find();
        var settings = LauncherSettings.Load(folder);
        var nav = new NavBuilder(folder);
        bool background = false, playing = false;
        // The delegates read these locals on every call, so changing background and playing below
        // changes what nav reports.
        MainWindow.Configure(nav, settings, () => background, () => playing);
        settings.InstallCores = CoreShare.All;
        settings.BackgroundCores = CoreShare.Half;

        // When not in the background the InstallCores share applies, and All means every
        // processor.
        Assert.Equal(Environment.ProcessorCount, nav.Workers());
        background = true;
        Assert.Equal(LauncherSettings.HalfOfCores, nav.Workers());
        // A change made while building applies from the next tile.
        settings.BackgroundCores = CoreShare.All;
        Assert.Equal(Environment.ProcessorCount, nav.Workers());

        settings.BuildWhilePlaying = false;
        Assert.False(nav.Paused());
        playing = true;
        // Paused is true only while the game is playing and BuildWhilePlaying is false.
        Assert.True(nav.Paused());
        settings.BuildWhilePlaying = true;
        Assert.False(nav.Paused());
        Assert.Equal(ProcessPriorityClass.BelowNormal, nav.Priority);
    }
}

using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>Deleting and moving folders.</summary>
public class FoldersTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string m_root = Path.Combine(Path.GetTempPath(), "elvobex-folders-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Both tests call Made, so the root exists by the time it is deleted recursively here.
    /// </summary>
    public void Dispose() => Directory.Delete(m_root, true);

    private string Made(string folder, string file, string text)
    {
        string path = Path.Combine(m_root, folder);
        Directory.CreateDirectory(Path.Combine(path, "inner"));
        File.WriteAllText(Path.Combine(path, "inner", file), text);
        return path;
    }

    [Fact]
    public async Task DeleteCountsAFolderNeverThereAsGoneAndClearsReadOnlyFiles()
    {
        // A folder that was never there counts as gone: both the async and the try form report
        // success.
        Assert.True(await Folders.DeleteAsync(Path.Combine(m_root, "never"), CancellationToken.None));
        Assert.True(Folders.TryDelete(Path.Combine(m_root, "never")));

        string folder = Made("old", "locked.txt", "x");
        File.SetAttributes(Path.Combine(folder, "inner", "locked.txt"), FileAttributes.ReadOnly);
        // The read-only file sits one level down in inner, so the clearing must walk into
        // subfolders.
        Folders.ClearReadOnly(folder);
        Assert.False(File.GetAttributes(Path.Combine(folder, "inner", "locked.txt")).HasFlag(FileAttributes.ReadOnly));
        Assert.True(await Folders.DeleteAsync(folder, CancellationToken.None));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task MoveReplacesTheTargetAndThrowsWithoutASource()
    {
        string from = Made("dbc", "Map.dbc", "new");
        // The target already holds Stale.dbc, so the single Map.dbc left afterwards shows the old
        // contents were replaced, not merged with the new.
        string to = Made(Path.Combine("5875", "dbc"), "Stale.dbc", "old");
        await Folders.MoveAsync(from, to, CancellationToken.None);
        Assert.False(Directory.Exists(from));
        Assert.Equal(["Map.dbc"], Directory.GetFiles(Path.Combine(to, "inner")).Select(Path.GetFileName));

        // ThrowsAnyAsync also accepts IOException subclasses, such as the one for a missing
        // directory.
        await Assert.ThrowsAnyAsync<IOException>(() => Folders.MoveAsync(from, to, CancellationToken.None));
    }
}

namespace DalteNor.Launcher;

/// <summary>
/// Deleting and moving whole folders, which on Windows fails for a while after a program (a virus
/// scanner, the file manager, a server that just stopped) has had a file in them open.
/// </summary>
internal static class Folders
{
    private const int Tries = 10;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>True when the folder is gone or was never there; false, not an exception, when it stays in use.</summary>
    public static async Task<bool> DeleteAsync(string folder, CancellationToken cancel)
    {
        for (int i = 0; i < Tries; i++)
        {
            if (TryDelete(folder))
                return true;
            // Read-only files are what Directory.Delete can't remove at all, so they are cleared
            // before trying again.
            ClearReadOnly(folder);
            await Task.Delay(RetryDelay, cancel);
        }
        return TryDelete(folder);
    }

    /// <summary>Moves a folder to <paramref name="to"/>, replacing whatever is there.</summary>
    public static async Task MoveAsync(string from, string to, CancellationToken cancel)
    {
        // A target still in use is left for Directory.Move to report.
        await DeleteAsync(to, cancel);
        for (int i = 1; ; i++)
        {
            try
            {
                Directory.Move(from, to);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < Tries && Directory.Exists(from))
            {
                await Task.Delay(RetryDelay, cancel);
            }
        }
    }

    /// <summary>One try; true when the folder is gone. Never throws.</summary>
    public static bool TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
            return !Directory.Exists(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Clears the read-only mark from every file and folder under <paramref name="folder"/>.</summary>
    public static void ClearReadOnly(string folder)
    {
        if (!Directory.Exists(folder))
            return;
        foreach (string entry in Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories))
            try
            {
                var attributes = File.GetAttributes(entry);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(entry, attributes & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

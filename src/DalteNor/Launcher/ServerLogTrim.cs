namespace DalteNor.Launcher;

/// <summary>
/// Keeps the server logs from growing without end. A log past the cap is cut down to its tail;
/// the level-up log keeps its unread bytes when they fit under the cap, and the offset its reader
/// resumes from moves back by what was removed.
/// </summary>
internal static class ServerLogTrim
{
    private const long TrimAboveBytes = 32L * 1024 * 1024;
    private const long KeepBytes = 8L * 1024 * 1024;

    /// <returns>The level-up log's read offset, moved back by what was cut from its front.</returns>
    public static long Trim(GameFolder folder, long runLogOffset)
    {
        if (!Directory.Exists(folder.ServerLogs))
            return runLogOffset;

        string levelUpLog = RunRecords.LevelUpLog(folder);
        foreach (string file in Directory.GetFiles(folder.ServerLogs, "*.log"))
        {
            // Paths are compared in full and case-insensitively so differently written paths to
            // the same log still match.
            bool isLevelUpLog = string.Equals(Path.GetFullPath(file), Path.GetFullPath(levelUpLog), StringComparison.OrdinalIgnoreCase);
            // Other logs pass long.MaxValue so the unread-range rule never applies and they keep
            // only their last 8 MiB.
            long removed = TrimFile(file, isLevelUpLog ? runLogOffset : long.MaxValue);
            if (isLevelUpLog)
                runLogOffset = Math.Max(0, runLogOffset - removed);
        }
        return runLogOffset;
    }

    /// <param name="unreadFrom">The byte the caller will resume reading at; what follows it is kept when it fits under the cap.</param>
    /// <returns>How many bytes came off the front (0 if none or the file couldn't be opened).</returns>
    private static long TrimFile(string path, long unreadFrom)
    {
        try
        {
            using FileStream log = new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            long size = log.Length;
            if (size <= TrimAboveBytes)
                return 0;

            // The unread tail is kept whole only if it is longer than the plain 8 MiB tail and
            // still no more than 32 MiB. E.g. size 40 MiB, offset 20 MiB: 20 MiB are kept from
            // byte 20 MiB.
            bool keepUnread = unreadFrom < size - KeepBytes && size - unreadFrom <= TrimAboveBytes;
            long keepFrom = keepUnread ? unreadFrom : size - KeepBytes;
            byte[] kept = new byte[size - keepFrom];
            log.Seek(keepFrom, SeekOrigin.Begin);
            log.ReadExactly(kept);

            // Cutting at an arbitrary byte could split a line, so the kept tail starts at the next whole one.
            int firstWholeLine = keepUnread ? 0 : Array.IndexOf(kept, (byte)'\n') + 1;
            log.SetLength(0);
            log.Write(kept, firstWholeLine, kept.Length - firstWholeLine);
            // The returned count matches what was removed, so the reader's offset lands on the
            // same byte afterwards.
            return keepFrom + firstWholeLine;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0; // in use by the running server, or locked by another program
        }
    }
}

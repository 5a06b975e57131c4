/*
 * Appends timestamped entries to a text log in the launcher data folder. It creates the folder
 * when needed and starts the file over once it grows past 1 MiB. I/O and access errors are
 * swallowed, so a failed write does not reach the caller.
 */
using System;
using System.IO;
using System.Text;

namespace DalteNor.Launcher
{
    // Plain text beside the other data the launcher keeps.
    internal static class LauncherLog
    {
        private const long MaxBytes = 1048576;
        private const string FileName = "Launcher log.txt";

        public static void Write(GameFolder folder, string text)
        {
            try
            {
                Directory.CreateDirectory(folder.LauncherData);
                string path = Path.Combine(folder.LauncherData, FileName);
                // The size is checked before appending, so the file can overshoot the limit by one
                // entry before the next write deletes it.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Delete(path);
                // Trailing whitespace is trimmed and two newlines are added, so entries are
                // separated by a blank line. The encoding writes no BOM.
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text.TrimEnd()}{Environment.NewLine}{Environment.NewLine}", new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
    }
}

/*
 * Holds the launcher's settings and stores them as key=value lines in launcher.ini under
 * LauncherData. Load starts from the field defaults and overwrites only the keys that are present
 * and parse. Save writes every field back. InstallId survives a load only when the stored
 * InstallMachine matches a hash of this machine and user name; otherwise the fresh GUID stays.
 * Workers turns a CoreShare into a thread count.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalteNor.Launcher
{
    /// How many cores the monster-path build takes; saved by name in launcher.ini.
    internal enum CoreShare
    {
        All,
        Half,
    }

    // Lives in LauncherData, not in the install root.
    internal sealed class LauncherSettings
    {
        private readonly string m_path;

        /// <summary>
        /// Fields without an initializer stay false or 0 when the file or key is missing.
        /// </summary>
        public bool BuildSpeedChosen;
        public CoreShare InstallCores;
        public bool RunDataAsked;
        public bool ShowOnLeaderboard;
        public bool LeaderboardAsked;
        public long CrashCheckedAt;
        public long RunLogOffset;
        public bool UseDirectX12;

        /// <summary>
        /// With 8 logical processors, All gives 8 and Half gives 4.
        /// </summary>
        public static int Workers(CoreShare share)
        {
            return share == CoreShare.All ? Environment.ProcessorCount : HalfOfCores;
        }

        /// <summary>
        /// This is clamped so one processor gives 1, not 0. Three processors give 1.
        /// </summary>
        public static int HalfOfCores => Math.Max(1, Environment.ProcessorCount / 2);

        // A copied install should not carry its data off to someone else's leaderboard over an ID.
        private static string ThisMachine =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).Substring(0, 16);

        /// <summary>
        /// These initializers are the defaults that a missing file or missing key leaves in place.
        /// </summary>
        public bool KeepInTray = true;
        public bool BuildWhilePlaying = true;
        public CoreShare BackgroundCores = CoreShare.Half;
        public bool SendRunData = true;
        public bool AskToSendCrashes = true;
        /// <summary>
        /// A new GUID is made on every construction. Load replaces it only with a stored ID from
        /// the same machine.
        /// </summary>
        public string InstallId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Load never assigns this field. After a load it still holds this machine's hash, and Save
        /// records that hash.
        /// </summary>
        public string InstallMachine = ThisMachine;
        public string BoardSyncedAt = "";

        /// <summary>
        /// Private, so instances come only from Load, which supplies the path.
        /// </summary>
        private LauncherSettings(string path)
        {
            m_path = path;
        }

        public static LauncherSettings Load(GameFolder folder)
        {
            var settings = new LauncherSettings(Path.Combine(folder.LauncherData, "launcher.ini"));
            // With no file, the defaults are returned and nothing is written until Save.
            if (!File.Exists(settings.m_path))
                return settings;

            // Each line splits at its first '=', so a value may itself contain '='. Lines without
            // '=' are dropped. Keys are trimmed and matched ignoring case.
            var values = File.ReadAllLines(settings.m_path)
                             .Select(line => line.Split(new[] { '=' }, 2))
                             .Where(parts => parts.Length == 2)
                             .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim(), StringComparer.OrdinalIgnoreCase);

            // Flags that default to true use != "0", so any value other than "0" reads as true.
            // Flags that default to false require exactly "1".
            if (values.TryGetValue("KeepInTray", out var keepInTray))
                settings.KeepInTray = keepInTray != "0";
            if (values.TryGetValue("BuildWhilePlaying", out var buildWhilePlaying))
                settings.BuildWhilePlaying = buildWhilePlaying != "0";
            if (values.TryGetValue("BuildSpeedChosen", out var speedChosen))
                settings.BuildSpeedChosen = speedChosen == "1";

            // Enum names are matched ignoring case. A value that does not parse leaves the
            // default.
            if (values.TryGetValue("InstallCores", out var installCores) && Enum.TryParse(installCores, true, out CoreShare installShare))
                settings.InstallCores = installShare;
            if (values.TryGetValue("BackgroundCores", out var backgroundCores) && Enum.TryParse(backgroundCores, true, out CoreShare backgroundShare))
                settings.BackgroundCores = backgroundShare;
            if (values.TryGetValue("SendRunData", out var sendRunData))
                settings.SendRunData = sendRunData != "0";
            if (values.TryGetValue("RunDataAsked", out var runDataAsked))
                settings.RunDataAsked = runDataAsked == "1";
            if (values.TryGetValue("ShowOnLeaderboard", out var showOnLeaderboard))
                settings.ShowOnLeaderboard = showOnLeaderboard == "1";
            if (values.TryGetValue("LeaderboardAsked", out var leaderboardAsked))
                settings.LeaderboardAsked = leaderboardAsked == "1";
            if (values.TryGetValue("AskToSendCrashes", out var askToSendCrashes))
                settings.AskToSendCrashes = askToSendCrashes != "0";
            if (values.TryGetValue("CrashCheckedAt", out var crashCheckedAt) && long.TryParse(crashCheckedAt, out long seconds))
                settings.CrashCheckedAt = seconds;
            // InstallId needs a non-empty stored ID and a matching InstallMachine. A copied
            // install fails the machine test and keeps its new GUID.
            if (values.TryGetValue("InstallId", out var installId) && installId.Length > 0 &&
                values.TryGetValue("InstallMachine", out var machine) && machine == ThisMachine)
                settings.InstallId = installId;
            // This is taken as stored, without validation.
            if (values.TryGetValue("BoardSyncedAt", out var boardSyncedAt))
                settings.BoardSyncedAt = boardSyncedAt;
            if (values.TryGetValue("RunLogOffset", out var runLogOffset) && long.TryParse(runLogOffset, out long offset))
                settings.RunLogOffset = offset;
            if (values.TryGetValue("UseDirectX12", out var useDirectX12))
                settings.UseDirectX12 = useDirectX12 == "1";

            return settings;
        }

        public void Save()
        {
            // m_path was built with Path.Combine, so it always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(m_path)!);
            // The whole file is rewritten. Booleans go out as 1 or 0 and enums by name, which
            // matches what Load parses back.
            File.WriteAllLines(m_path, new[]
            {
                "KeepInTray=" + (KeepInTray ? "1" : "0"),
                "BuildWhilePlaying=" + (BuildWhilePlaying ? "1" : "0"),
                "BuildSpeedChosen=" + (BuildSpeedChosen ? "1" : "0"),
                "InstallCores=" + InstallCores,
                "BackgroundCores=" + BackgroundCores,
                "SendRunData=" + (SendRunData ? "1" : "0"),
                "RunDataAsked=" + (RunDataAsked ? "1" : "0"),
                "ShowOnLeaderboard=" + (ShowOnLeaderboard ? "1" : "0"),
                "LeaderboardAsked=" + (LeaderboardAsked ? "1" : "0"),
                "AskToSendCrashes=" + (AskToSendCrashes ? "1" : "0"),
                "CrashCheckedAt=" + CrashCheckedAt,
                "InstallId=" + InstallId,
                "InstallMachine=" + InstallMachine,
                "BoardSyncedAt=" + BoardSyncedAt,
                "RunLogOffset=" + RunLogOffset,
                "UseDirectX12=" + (UseDirectX12 ? "1" : "0"),
            });
        }
    }
}

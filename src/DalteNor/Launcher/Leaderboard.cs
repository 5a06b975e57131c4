using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DalteNor.Launcher
{
    // The scores the server gives back, cached so the launcher can plan the run ahead against them.
    // Lines it reads:
    //   season~<n>
    //   cutoff~(solo|group)~<key>~<level>~<ms>                    the score that placed last on that chart
    // Line it appends when writing the board file:
    //   sync~(ok|failed)~<synced at>~<pending>
    internal static class Leaderboard
    {
        public const int MaxBytes = 2097152;
        private const int MaxLocalBests = 200;
        private const string SyncTimeFormat = "yyyy-MM-dd HH:mm";
        private const int DefaultSeason = 1;

        public static string File(GameFolder folder) => Path.Combine(folder.ServerRun, "leaderboard.txt");
        private static string CachePath(GameFolder folder) => Path.Combine(folder.LauncherData, "board-cache.txt");
        private static string LocalBestsPath(GameFolder folder) => Path.Combine(folder.LauncherData, "local-bests.txt");

        /// Whatever the server returned, for the next launch to plan against.
        public static void SaveServerBoard(GameFolder folder, string text)
        {
            Directory.CreateDirectory(folder.LauncherData);
            // Replaced through a temporary file, so a reader never sees a half-written cache.
            WriteWhole(CachePath(folder), text);
        }

        private static string ServerBoard(GameFolder folder)
        {
            string path = CachePath(folder);
            // With no cache the board is empty, and the season falls back to the default.
            if (!System.IO.File.Exists(path))
                return "";
            return System.IO.File.ReadAllText(path);
        }

        /// <summary>The current season's key prefix: the last <c>season~&lt;n&gt;</c> line in the cached
        /// board sets it.</summary>
        private static string SeasonPrefix(GameFolder folder)
        {
            int season = DefaultSeason;
            foreach (string line in ServerBoard(folder).Split('\n'))
            {
                var tokens = line.Trim().Split('~');
                // Later season lines override earlier ones. Malformed lines are ignored.
                if (tokens.Length == 2 && tokens[0] == "season" && int.TryParse(tokens[1], out int n))
                    season = n;
            }
            // Season 3, for example, gives the prefix "s3:".
            return "s" + season.ToString(CultureInfo.InvariantCulture) + ":";
        }

        /// The local bests recorded in the current season.
        private static Dictionary<string, string> ReadSeasonBests(GameFolder folder)
        {
            string prefix = SeasonPrefix(folder);
            return ReadLocalBests(folder)
                .Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>The score that placed last on each chart, as the cached board gives it: solo charts
        /// keyed by class, group charts by size.</summary>
        public static BoardCutoffs Cutoffs(GameFolder folder)
        {
            var cut = new BoardCutoffs();
            foreach (string line in ServerBoard(folder).Split('\n'))
            {
                var tokens = line.Trim().Split('~');
                // The third field is the class for solo lines and the group size for group lines.
                // Lines whose numbers don't parse are skipped, and a later line for the same key
                // wins.
                if (tokens.Length == 5 && tokens[0] == "cutoff"
                    && int.TryParse(tokens[2], out int key) && int.TryParse(tokens[3], out int level) && int.TryParse(tokens[4], out int ms))
                {
                    BoardScore score = new BoardScore { Level = level, Ms = ms };
                    if (tokens[1] == "solo")
                        cut.Solo[key] = score;
                    else if (tokens[1] == "group")
                        cut.Group[key] = score;
                }
            }
            return cut;
        }

        private static Dictionary<string, string> ReadLocalBests(GameFolder folder)
        {
            var bests = new Dictionary<string, string>();
            string path = LocalBestsPath(folder);
            if (!System.IO.File.Exists(path))
                return bests;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                int tab = line.IndexOf('\t');
                // A line with no tab, or with the tab first, is skipped. A repeated key keeps its
                // last value.
                if (tab > 0)
                    bests[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
            return bests;
        }

        private static BoardScore? ScoreOf(string boardLine, int levelField, int msField)
        {
            string[] fields = boardLine.Split('~');
            // Both field indexes count from zero in the '~'-split line, and msField must be the
            // higher of the two for the length check to cover both.
            return fields.Length > msField && int.TryParse(fields[levelField], out int level) && int.TryParse(fields[msField], out int ms)
                ? new BoardScore { Level = level, Ms = ms }
                : null;
        }

        // Keeps a board line as this season's best for its key unless the stored one is at least as good.
        public static void NoteLocalBest(GameFolder folder, string key, string boardLine, int levelField, int msField)
        {
            // Only this season's entries are read, and only they are rewritten, so bests from past
            // seasons are dropped from the file.
            var bests = ReadSeasonBests(folder);
            key = SeasonPrefix(folder) + key;
            BoardScore? now = ScoreOf(boardLine, levelField, msField);
            // Returns when the line has no readable score, or when the stored line is at least as
            // good. A stored line that cannot be scored loses to any new one.
            if (now == null || bests.TryGetValue(key, out string? stored) && !now.Beats(ScoreOf(stored, levelField, msField)))
                return;
            bests[key] = boardLine;
            Directory.CreateDirectory(folder.LauncherData);
            // The file is rewritten in full and held to a ceiling.
            WriteWhole(LocalBestsPath(folder), string.Concat(bests.Take(MaxLocalBests).Select(pair => pair.Key + "\t" + pair.Value + "\n")));
        }

        /// Writes the board file: what the server said, then this season's bests achieved here,
        /// then a line saying whether the server was reached, when it was last synced and how
        /// much is still pending.
        public static void Write(GameFolder folder, LauncherSettings settings, bool reached, int pending)
        {
            var text = new StringBuilder(ServerBoard(folder));
            // Ensures the appended lines start on their own line even when the cached text lacks a
            // final newline.
            if (text.Length > 0 && text[text.Length - 1] != '\n')
                text.Append('\n');
            foreach (string line in ReadSeasonBests(folder).Values)
                text.Append(line).Append('\n');
            text.Append("sync~").Append(reached ? "ok" : "failed")
                .Append('~').Append(SyncedText(settings.BoardSyncedAt))
                .Append('~').Append(pending).Append('\n');
            // Skipped entirely when the text is over 2 MiB or the run folder is missing, which
            // leaves any earlier board file in place.
            if (text.Length <= MaxBytes && Directory.Exists(folder.ServerRun))
                WriteWhole(File(folder), text.ToString());
        }

        /// Now, in the form the sync time is stored in.
        public static string SyncStamp() => DateTime.Now.ToString(SyncTimeFormat, CultureInfo.InvariantCulture);

        /// When the board in hand is from, as a person reads it: a time alone for today, with a
        /// date otherwise.
        private static string SyncedText(string stamp)
        {
            // A stamp that does not parse, including an empty one, gives an empty field on the
            // sync line.
            return DateTime.TryParseExact(stamp, SyncTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime at)
                ? at.ToString(at.Date == DateTime.Today ? "HH:mm" : "MMM d HH:mm", CultureInfo.InvariantCulture)
                : "";
        }

        private static void WriteWhole(string path, string text)
        {
            // The temporary file sits beside the target, and the overwriting move then replaces
            // the target in one step.
            System.IO.File.WriteAllText(path + ".tmp", text);
            System.IO.File.Move(path + ".tmp", path, true);
        }
    }

    internal sealed class BoardScore
    {
        public int Level;
        public int Ms;

        public bool Beats(BoardScore? other)
        {
            // A higher level wins. At an equal level, fewer milliseconds wins. Anything beats no
            // score.
            return other == null || Level > other.Level || (Level == other.Level && Ms < other.Ms);
        }
    }

    /// <summary>The score that placed last on each chart: solo charts keyed by class, group charts by size.</summary>
    internal sealed class BoardCutoffs
    {
        public readonly Dictionary<int, BoardScore> Solo = new Dictionary<int, BoardScore>();
        public readonly Dictionary<int, BoardScore> Group = new Dictionary<int, BoardScore>();
        /// <summary>
        /// A chart with no cutoff on record counts as placing.
        /// </summary>
        public bool SoloPlaces(int classId, BoardScore score) => !Solo.TryGetValue(classId, out BoardScore? cut) || score.Beats(cut);
        public bool GroupPlaces(int size, BoardScore score) => !Group.TryGetValue(size, out BoardScore? cut) || score.Beats(cut);
    }
}

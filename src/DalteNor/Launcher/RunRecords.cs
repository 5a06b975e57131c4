using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalteNor.Launcher;

/// <summary>
/// Turns the server's LevelUp.log into per-run records for the leaderboard.
/// Collecting and sending results is voluntary (LauncherSettings.SendRunData); character names only go
/// into a record when the run holds a shared board spot, and end-run texts are stored without leading
/// character names.
/// Gzip files in the run outbox wait there until they are sent.
/// </summary>
internal static class RunRecords
{
    public const int FormatVersion = 1;
    private const int MaxOutboxFiles = 100;
    // Short runs are the default loadout wandering around
    private const double MinRunMinutes = 1.0;
    /// <summary>
    /// Caps how much log one poll reads, at 64 MiB; older content beyond that is skipped.
    /// </summary>
    private const long MaxCollectBytes = 64L * 1024 * 1024;
    // Keys of on-disk records already handed over, so an upload racing a restart isn't sent twice
    private const int MaxSentKeys = 5000;
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

    private const int FirstMythicLevel = 10;
    // Runs that go no higher are the same climb by chance and bots, not distinct strategies
    private const int FreeClimbLevel = 49;
    private const int MinClearMs = 180_000;
    /// <summary>
    /// Leading and trailing spaces keep the match to the phrase itself, not part of a longer word.
    /// </summary>
    private const string HardcoreStart = " starts hardcore run ";
    // Runs left open this long are treated as abandoned
    private static readonly TimeSpan AbandonedAfter = TimeSpan.FromHours(6);

    /// <summary>
    /// Groups: 1 timestamp, 2 account, 3 character guid, 4 name, 5 event kind, 6 event body.
    /// </summary>
    private static readonly Regex BonkLine = new(@"^(\S+ \S+) \[LevelUp\] \(acc (\d+), .*?guid (\d+), name ([^,]+),.*?\) Bonk (\w+): (.*)$");
    private static readonly Regex EndMinute = new(@" at run minute ([\d.]+) ");
    private static readonly Regex RunClass = new(@", class (\d+)\)");
    private static readonly Regex BoardChoice = new(@", board (-?\d+), gear ");
    /// <summary>
    /// Groups: 1 timestamp, 2 account, 3 guid, 4 name, 5 body; tried only when BonkLine fails.
    /// </summary>
    private static readonly Regex SettleLine = new(@"^(\S+ \S+) \[LevelUp\] \(acc (\d+)\) Bonk hardcore: guid (\d+), name ([^,]+), (.*)$");
    /// <summary>
    /// Groups: 1 level, 2 ms, 3 class, 4 coop, 5 gm, 6 board, 7 gear, 8 modified, 9 hardcore, 10
    /// party; the last three are optional.
    /// </summary>
    private static readonly Regex Clear = new(
        @"clears level (\d+) at run minute [\d.]+ in (\d+) ms \(.*class (\d+)\): coop (\d+), gm (\d+), board (-?\d+), gear (\d+)(?:, modified (\d+))?(?:, hardcore (\d+))?(?:, party (\S+))?$");

    /// <summary>
    /// Per-character state between a loadout line and its end; StartOffset is where rereading must
    /// begin.
    /// </summary>
    private sealed class OpenRun
    {
        public long StartOffset;
        public DateTime Started;
        public string Name = "";
        public uint Character;
        public bool Hardcore;
        public int LastSecond;
        public int SoloClass;
        public BoardScore? Solo;
        public int GroupSize;
        public BoardScore? Group;
        public int ClimbLevel;
        public readonly List<string> Lines = [];
    }

    private static string SentPath(GameFolder folder) => Path.Combine(folder.LauncherData, "run-sent.txt");

    public static string Outbox(GameFolder folder) => Path.Combine(folder.LauncherData, "run-outbox");

    public static string LevelUpLog(GameFolder folder) => Path.Combine(folder.ServerLogs, "LevelUp.log");

    /// <summary>Current end of the log; someone enabling data sharing should not get their past replayed.</summary>
    public static long SkipTo(GameFolder folder)
    {
        var log = LevelUpLog(folder);
        return File.Exists(log) ? new FileInfo(log).Length : 0;
    }

    /// <summary>
    /// Reads new log content since offset, writes a record for each run that just ended, and returns the
    /// offset to continue from. A run still open at the end of the poll comes back so it can be pieced
    /// together out of later lines.
    /// </summary>
    public static long Collect(GameFolder folder, LauncherSettings settings, long offset)
    {
        var log = LevelUpLog(folder);
        if (!File.Exists(log))
            return 0;

        byte[] buffer;
        using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        {
            // A log shorter than the offset was rotated or truncated, so reading restarts from its
            // beginning.
            if (stream.Length < offset)
                offset = 0;
            // With a 70 MiB log and offset 0, reading starts at 6 MiB and only the last 64 MiB is
            // parsed.
            if (stream.Length - offset > MaxCollectBytes)
                offset = stream.Length - MaxCollectBytes;
            stream.Seek(offset, SeekOrigin.Begin);
            // Sized from the length at open; the loop tolerates fewer bytes if the file shrinks
            // meanwhile.
            buffer = new byte[stream.Length - offset];
            var filled = 0;
            while (filled < buffer.Length)
            {
                var read = stream.Read(buffer, filled, buffer.Length - filled);
                if (read == 0)
                    break;
                filled += read;
            }
            // Trims the buffer so later parsing never sees zero bytes that were never read.
            if (filled < buffer.Length)
                Array.Resize(ref buffer, filled);
        }

        var open = new Dictionary<uint, OpenRun>();
        var lineStart = 0;
        // Splits on raw newline bytes before decoding, so a multibyte character cut at the buffer
        // end is never decoded as half a line.
        for (var i = 0; i < buffer.Length; i++)
        {
            if (buffer[i] != (byte)'\n')
                continue;
            var text = Encoding.UTF8.GetString(buffer, lineStart, i - lineStart).TrimEnd('\r');
            // Passes the absolute file offset of the line so an open run can be reread from its
            // start.
            ReadLine(folder, settings, open, text, offset + lineStart);
            lineStart = i + 1;
        }

        var resume = offset + lineStart; // offset of the first incomplete line

        // Close out anything old enough never to have finished (crash, or play offline)
        foreach (var run in open.Values.Where(run => DateTime.Now - run.Started >= AbandonedAfter))
            SaveInterrupted(folder, settings, run);
        // Runs found abandoned above are saved now and excluded here, so they are not reread next
        // poll.
        var resumable = open.Values.Where(run => DateTime.Now - run.Started < AbandonedAfter).ToList();

        // Runs still open are read again from their start on the next poll, so the window covers every line
        if (resumable.Count == 0)
            return resume;
        // Example: resume at 5000 with one open run started at 3200 returns 3200, replaying lines
        // already seen; duplicate saves are stopped by the sent-key check.
        return Math.Min(resume, resumable.Min(run => run.StartOffset));
    }

    private static void ReadLine(GameFolder folder, LauncherSettings settings,
        Dictionary<uint, OpenRun> open, string line, long lineOffset)
    {
        var match = BonkLine.Match(line);
        if (!match.Success)
        {
            ReadSettleLine(folder, settings, open, line, lineOffset);
            return;
        }
        if (!DateTime.TryParseExact(match.Groups[1].Value, TimestampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
            return;

        var characterId = uint.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        var name = match.Groups[4].Value;
        var kind = match.Groups[5].Value;
        var body = match.Groups[6].Value;

        // No return after this block: the loadout line itself falls through and becomes the run's
        // first line.
        if (kind == "loadout")
        {
            // A new loadout means a fresh login; anything still open for this character didn't end cleanly
            if (open.TryGetValue(characterId, out var gone))
                SaveInterrupted(folder, settings, gone);
            open[characterId] = new OpenRun
            {
                StartOffset = lineOffset,
                Started = stamp,
                Name = name,
                Character = characterId,
            };
        }

        if (!open.TryGetValue(characterId, out var run))
            return; // mid-run with no loadout line seen by this launcher instance

        // Seconds since the loadout; a clock stepped backwards can make this negative.
        var second = (int)(stamp - run.Started).TotalSeconds;
        run.LastSecond = second;
        run.Lines.Add($"{second.ToString(CultureInfo.InvariantCulture)} {kind}: {Anonymize(body, run.Name)}");

        if (kind == "hardcore" && body.Contains(HardcoreStart, StringComparison.Ordinal))
            run.Hardcore = true;
        if (kind == "clear")
            NoteClear(folder, run, body);
        if (kind != "end")
            return;

        // A short run that ended is dropped here without a record, but still removed from the open
        // set.
        open.Remove(characterId);
        // Short non-hardcore runs from wandering characters aren't strategy evidence
        if (run.Hardcore || RunMinutes(body) >= MinRunMinutes)
            Save(folder, settings, run, body, finished: true);
    }

    /// <summary>
    /// Hardcore lines written outside a session: they close out whatever the character had open,
    /// or make a record of their own when nothing was open.
    /// </summary>
    private static void ReadSettleLine(GameFolder folder, LauncherSettings settings,
        Dictionary<uint, OpenRun> open, string line, long lineOffset)
    {
        var match = SettleLine.Match(line);
        if (!match.Success)
            return;
        if (!DateTime.TryParseExact(match.Groups[1].Value, TimestampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
            return;

        var characterId = uint.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        var name = match.Groups[4].Value;
        var body = match.Groups[5].Value;

        // A settle line for a character with an open run ends that run unfinished, using its first
        // line in place of an end text.
        if (open.TryGetValue(characterId, out var run))
        {
            open.Remove(characterId);
            // Clamped at 0 since the settle line may carry a stamp earlier than the run start.
            run.Lines.Add($"{Math.Max(0, (int)(stamp - run.Started).TotalSeconds).ToString(CultureInfo.InvariantCulture)} hardcore: {Anonymize(body, run.Name)}");
            Save(folder, settings, run, run.Lines[0], finished: false);
            return;
        }

        // Offline-settled strips can run however long it takes to relog, so any length passes here
        var offline = new OpenRun { StartOffset = lineOffset, Started = stamp, Name = name, Character = characterId, Hardcore = true };
        offline.Lines.Add("0 hardcore: " + Anonymize(body, name));
        Save(folder, settings, offline, body, finished: false);
    }

    private static void SaveInterrupted(GameFolder folder, LauncherSettings settings, OpenRun run)
    {
        if (!run.Hardcore && run.LastSecond < 60) // brief non-hardcore wanderers aren't worth a record
            return;
        // No end text: the first line stands in for it
        if (run.Lines.Count > 0)
            Save(folder, settings, run, run.Lines[0], finished: false);
    }

    private static void NoteClear(GameFolder folder, OpenRun run, string body)
    {
        var match = Clear.Match(body);
        if (!match.Success)
            return;
        var level = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var ms = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var cls = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        // Clean means gm is 0 and the modified flag is not 1; a missing modified group reads as
        // empty and counts as clean.
        var clean = match.Groups[5].Value == "0" && match.Groups[8].Value != "1";
        // Climb level ignores the gear flag; a board score below also needs gear 1.
        if (level >= FirstMythicLevel && ms >= MinClearMs && clean)
            run.ClimbLevel = Math.Max(run.ClimbLevel, level);

        var qualifies = level >= FirstMythicLevel && ms >= MinClearMs && clean && match.Groups[7].Value == "1";
        if (!qualifies)
            return;

        var score = new BoardScore { Level = level, Ms = ms };
        var dated = run.Started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Hardcore clears only feed the local best list, never the run's solo or group scores.
        if (match.Groups[9].Success)
        {
            if (match.Groups[4].Value == "0")
                Leaderboard.NoteLocalBest(folder, "hard:" + run.Character, $"local~hard~{cls}~{run.Name}~{level}~{ms}~{dated}", 4, 5);
            return;
        }
        if (match.Groups[4].Value == "0")
        {
            if (score.Beats(run.Solo))
            {
                run.Solo = score;
                run.SoloClass = cls;
            }
            Leaderboard.NoteLocalBest(folder, "solo:" + run.Character, $"local~solo~{cls}~{run.Name}~{level}~{ms}~{dated}", 4, 5);
            return;
        }
        // Party entries are semicolon separated with six colon separated fields; malformed entries
        // are dropped before counting.
        var party = match.Groups[10].Value.Split(';')
            .Select(piece => piece.Split(':')).Where(parts => parts.Length == 6).ToList();
        if (party.Count < 2)
            return;
        if (score.Beats(run.Group))
        {
            run.Group = score;
            run.GroupSize = party.Count;
        }
        // Guids are sorted so the same party gives the same key whatever the member order.
        var ids = string.Join(",", party.Select(parts => parts[0]).OrderBy(guid => guid, StringComparer.Ordinal));
        var names = string.Join(",", party.Select(parts => parts[1] + ":" + parts[2]));
        Leaderboard.NoteLocalBest(folder, $"group:{party.Count}:{ids}", $"local~group~{party.Count}~{level}~{ms}~{dated}~{names}", 3, 4);
    }

    private static string HardcoreShownPath(GameFolder folder) =>
        Path.Combine(folder.LauncherData, "hardcore-shown.txt");

    private static bool WasHardcoreShown(GameFolder folder, uint character) =>
        File.Exists(HardcoreShownPath(folder))
        && File.ReadLines(HardcoreShownPath(folder)).Contains(character.ToString(CultureInfo.InvariantCulture));

    private static void NoteHardcoreShown(GameFolder folder, uint character)
    {
        if (!WasHardcoreShown(folder, character))
            File.AppendAllLines(HardcoreShownPath(folder), [character.ToString(CultureInfo.InvariantCulture)]);
    }

    private static bool WasSent(GameFolder folder, string key) =>
        File.Exists(SentPath(folder)) && File.ReadLines(SentPath(folder)).Contains(key);

    private static void NoteSent(GameFolder folder, string key)
    {
        var path = SentPath(folder);
        var keys = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        keys.Add(key);
        // Keeps only the newest MaxSentKeys (5000) keys; a key older than that could be written
        // again.
        File.WriteAllLines(path, keys.Skip(Math.Max(0, keys.Count - MaxSentKeys)));
    }

    /// <summary>Whether this run holds a top spot on the board.</summary>
    private static bool Places(GameFolder folder, OpenRun run)
    {
        if (run.Solo == null && run.Group == null)
            return false;
        var cutoffs = Leaderboard.Cutoffs(folder);
        return run.Solo != null && cutoffs.SoloPlaces(run.SoloClass, run.Solo)
            || run.Group != null && cutoffs.GroupPlaces(run.GroupSize, run.Group);
    }

    /// <summary>End texts and loadouts carry the character's name at their start; it is replaced</summary>
    private static string Anonymize(string body, string name) =>
        body.StartsWith(name + " ", StringComparison.Ordinal)
            ? "hero" + body[name.Length..]
            : body;

    private static double RunMinutes(string endBody)
    {
        var match = EndMinute.Match(endBody);
        // A missing or unparsable minute counts as 0, so the run is only kept if hardcore.
        return match.Success
               && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes)
            ? minutes
            : 0;
    }

    private static void Save(GameFolder folder, LauncherSettings settings, OpenRun run, string endBody, bool finished)
    {
        var classMatch = RunClass.Match(endBody);

        var outbox = Outbox(folder);
        Directory.CreateDirectory(outbox);

        // A character with records stops being asked; records made before the question existed stay uploadable
        var choice = ReadBoardChoice(run);
        // Choice 1 opts in; 0 opts out even if settings would share; -1 falls back to settings or
        // an earlier hardcore opt-in.
        var shared = choice == 1
                     || (choice < 0 && (settings.ShowOnLeaderboard
                                        || (run.Hardcore && WasHardcoreShown(folder, run.Character))));
        // A named holder is written without a name unless it is also shared.
        var namedHolder = Places(folder, run) || (run.Hardcore && shared);
        if (run.Hardcore && choice == 1)
            NoteHardcoreShown(folder, run.Character);
        // Shared climbs past the free levels go up whatever the data setting
        var hardcoreClimb = shared && run.ClimbLevel > FreeClimbLevel;
        // With data sending off, only board holders and shared climbs above level 49 are still
        // written.
        if (!settings.SendRunData && !namedHolder && !hardcoreClimb)
            return;

        var stamp = run.Started.ToString("yyyyMMdd-HHmmss");
        var path = Path.Combine(outbox, $"{stamp}-{run.Character}.json.gz");
        // Log replays and crash restarts can produce the same line sets; one logical run counts once
        var key = $"{stamp}-{run.Character}";
        // The key is checked and recorded before the file exists, so a failed write still counts
        // the run as sent.
        if (File.Exists(path) || WasSent(folder, key))
            return;
        NoteSent(folder, key);

        using (var file = File.Create(path))
        using (var gzip = new GZipStream(file, CompressionLevel.SmallestSize))
        using (var json = new Utf8JsonWriter(gzip))
        {
            json.WriteStartObject();
            json.WriteNumber("format", FormatVersion);
            json.WriteString("install", settings.InstallId);
            json.WriteString("game", folder.InstalledVersion?.Full ?? "");
            json.WriteString("launcher", typeof(RunRecords).Assembly.GetName().Version?.ToString() ?? "");
            json.WriteString("os", Platform.SystemName);
            json.WriteString("started", run.Started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            json.WriteNumber("character", run.Character);
            if (namedHolder && shared)
                json.WriteString("name", run.Name);
            json.WriteBoolean("finished", finished);
            json.WriteNumber("class", classMatch.Success
                ? int.Parse(classMatch.Groups[1].Value, CultureInfo.InvariantCulture)
                : 0);
            json.WriteStartArray("lines");
            foreach (var line in run.Lines)
                json.WriteStringValue(line);
            json.WriteEndArray();
            json.WriteEndObject();
        }
        // Runs after every save, keeping the newest MaxOutboxFiles (100) records and deleting the
        // rest.
        TrimOutbox(outbox);
    }

    // 1/0 when the choice line exists, -1 for records that predate it
    private static int ReadBoardChoice(OpenRun run)
    {
        var choice = -1;
        // The last choice line in the run wins.
        foreach (var line in run.Lines)
        {
            var match = BoardChoice.Match(line);
            if (match.Success)
                choice = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        return choice;
    }

    /// <summary>An offline launcher shouldn't let the folder grow unbounded</summary>
    private static void TrimOutbox(string outbox)
    {
        foreach (var stale in Pending(outbox).Skip(MaxOutboxFiles).ToList())
            File.Delete(stale);
    }

    /// <summary>Waiting records, newest first: names start with their run time and sort that way.</summary>
    public static IEnumerable<string> Pending(string outbox)
    {
        if (!Directory.Exists(outbox))
            return [];
        // Ordinal descending order on names beginning yyyyMMdd-HHmmss puts the most recent run
        // first.
        return Directory.GetFiles(outbox, "*.json.gz")
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal);
    }
}

using System.Security.Cryptography;
using System.Text;

namespace DalteNor.Launcher;

/// Carries character files between the launcher and the running game server through request
/// files in its coop folder: requests in order, never two at once.
sealed class CoopTransfer
{
    /// <summary>
    /// Bounds the wait on the export, import and ledger handshakes; past it the request is
    /// withdrawn and the call throws.
    /// </summary>
    static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);
    static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(250);
    static readonly TimeSpan LogoutTimeout = TimeSpan.FromSeconds(15);

    readonly string m_dir;
    /// <summary>
    /// Serialises the handshakes sharing the transfer.* and ledger.* files: a second request would
    /// overwrite the first's .req or delete its .done before it was read.
    /// </summary>
    readonly SemaphoreSlim m_handshakeLock = new(1, 1);
    /// <summary>
    /// Guards appends to leave.req within this process; another process holding the file shows up
    /// as an IOException and is retried.
    /// </summary>
    readonly object m_leaveLock = new();

    public CoopTransfer(GameFolder folder)
    {
        // A set HOA_SERVER_RUN takes the place of the game folder's server run directory; an empty
        // value counts as unset.
        var customRun = Environment.GetEnvironmentVariable("HOA_SERVER_RUN");
        m_dir = Path.Combine(string.IsNullOrEmpty(customRun) ? folder.ServerRun : customRun, "coop");
    }

    string FilePath(string extension) => Path.Combine(m_dir, "transfer" + extension);

    /// A character read from the game, ready to pack into a file: its guid on the server, and the
    /// two blobs it came out as.
    public async Task<(string Guid, CoopCharacter Character)> ExportAsync(string name)
    {
        await m_handshakeLock.WaitAsync();

        try
        {
            // The answer is already split on spaces with "ok" first, so answer[1] is the first
            // word after it.
            var answer = await RunAsync("export " + name);

            return (answer[1], new CoopCharacter
            {
                Name = name,
                Dump = await File.ReadAllBytesAsync(FilePath(".dump")),
                Account = await File.ReadAllBytesAsync(FilePath(".account")),
            });
        }
        finally
        {
            m_handshakeLock.Release();
        }
    }

    /// Imports a character and its game account, optionally replacing the character that was
    /// there before. Returns the name it came out as.
    public async Task<string> ImportAsync(string username, CoopCharacter character, string? replaceGuid)
    {
        await m_handshakeLock.WaitAsync();

        try
        {
            // Both blobs must be in place before the request file appears, since the server may
            // act on the request as soon as it sees it.
            Directory.CreateDirectory(m_dir);
            await File.WriteAllBytesAsync(FilePath(".dump"), character.Dump);
            await File.WriteAllBytesAsync(FilePath(".account"), character.Account);

            var answer = await RunAsync($"import {username} {character.Name} {replaceGuid ?? "0"}");

            // A server answering only "ok <word>" leaves the name as it was sent.
            return answer.Length > 2 ? answer[2] : character.Name;
        }
        finally
        {
            m_handshakeLock.Release();
        }
    }

    /// Everything the game wrote down for a guest after `since` — each line starting with the
    /// instant it was written.
    public string ReadLedger(string user, long since)
    {
        var path = Path.Combine(m_dir, "ledger-" + user + ".out");

        if (!File.Exists(path))
            return "";

        string all;

        // Shared read, write and delete let this read while the server is still appending, or even
        // removes the file.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream))
            all = reader.ReadToEnd();

        // A line that hasn't been finished yet stays for the next reading.
        var end = all.LastIndexOf('\n');
        // With no newline at all nothing counts as complete; e.g. "5\ta\n7\tb" yields only "5\ta".
        var complete = end < 0 ? "" : all[..end];

        var fresh = new StringBuilder();

        foreach (var line in complete.Split('\n'))
        {
            var tab = line.IndexOf('\t');

            // Lines without a timestamp before a tab, or with one not after `since`, are dropped;
            // equal to `since` counts as already seen.
            if (tab > 0 && long.TryParse(line[..tab], out var when) && when > since)
                fresh.Append(line).Append('\n');
        }

        return fresh.ToString();
    }

    /// Writes down who is coming in and which names they take.
    public void NoteJoining(string user, string name)
    {
        Directory.CreateDirectory(m_dir);

        var path = Path.Combine(m_dir, "joining.txt");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Malformed lines and lines older than an hour go.
        var kept = File.Exists(path)
            ? File.ReadAllLines(path).Where(line =>
            {
                var parts = line.Split('\t');
                // Keeps only lines of exactly three tab-separated fields written under 3600
                // seconds ago; e.g. at now=10000 a line stamped 6400 goes.
                return parts.Length == 3 && long.TryParse(parts[2], out var when) && now - when < 3600;
            }).ToList()
            : new List<string>();

        // Appended without removing an earlier line for the same user, so a user may appear more
        // than once.
        kept.Add($"{user}\t{name}\t{now}");

        File.WriteAllLines(path, kept);
    }

    /// Takes a joiner out of what `NoteJoining` wrote down.
    public void ForgetJoining(string user)
    {
        var path = Path.Combine(m_dir, "joining.txt");

        try
        {
            if (File.Exists(path))
                File.WriteAllLines(path, File.ReadAllLines(path).Where(line => line.Split('\t')[0] != user));
        }
        catch (IOException)
        {
        }
    }

    public void ClearJoining() => File.Delete(Path.Combine(m_dir, "joining.txt"));

    // One join file and one spool file per remote player.

    string JoinPath(string who) => Path.Combine(m_dir, "join-" + who.ToUpperInvariant() + ".json");
    string SpoolPath(string who) => Path.Combine(m_dir, "spool-" + who.ToUpperInvariant() + ".txt");

    public void SaveJoin(string who, string json)
    {
        Directory.CreateDirectory(m_dir);

        var path = JoinPath(who);

        // Written to a .tmp and moved over, so a reader sees either the old or the whole new file,
        // never a partial one.
        File.WriteAllText(path + ".tmp", json);
        // overwrite: true lets a rejoin replace the earlier file of the same player.
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public void DeleteJoin(string who)
    {
        File.Delete(JoinPath(who));
        File.Delete(SpoolPath(who));
    }

    /// <summary>
    /// ToList reads every file at once, so the files are not left open while the caller iterates.
    /// </summary>
    public IEnumerable<string> SavedJoins() =>
        Directory.Exists(m_dir)
            ? Directory.GetFiles(m_dir, "join-*.json").Select(File.ReadAllText).ToList()
            : new List<string>();

    public void SaveSpool(string who, string entries)
    {
        Directory.CreateDirectory(m_dir);

        var path = SpoolPath(who);

        File.WriteAllText(path + ".tmp", entries);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public string ReadSpool(string who) => File.Exists(SpoolPath(who)) ? File.ReadAllText(SpoolPath(who)) : "";

    public void ClearSpool(string who) => File.Delete(SpoolPath(who));

    /// Whether the guest is standing in the game right now — the server writes the names down,
    /// one per line. A player who can't be asked (the file momentarily held open by the server,
    /// say) counts as present.
    public bool IsGuestOnline(string user)
    {
        try
        {
            using var stream = new FileStream(Path.Combine(m_dir, "guests-online.txt"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            using var reader = new StreamReader(stream);

            return reader.ReadToEnd().Split('\n').Any(line => line.Trim() == user);
        }
        catch (IOException)
        {
            // Treating an unreadable file as present keeps a guest from being counted gone on a
            // momentary lock; a missing file is a FileNotFoundException, an IOException, so it
            // counts as present too.
            return true;
        }
    }

    /// The guests the server has removed since last asked. The file is taken aside before it's
    /// read, so that names the server adds meanwhile wait for the next round.
    public List<string> TakeRemovedGuests()
    {
        var path = Path.Combine(m_dir, "removed.txt");
        var work = path + ".work";

        try
        {
            if (!File.Exists(path))
                return new List<string>();

            // Once moved, the server's next append starts a fresh removed.txt rather than landing
            // in what is being read.
            File.Move(path, work, overwrite: true);

            // Duplicate names and blank lines are dropped; the order of first appearance is kept.
            var removed = File.ReadAllLines(work).Select(line => line.Trim()).Where(line => line.Length > 0).Distinct().ToList();

            File.Delete(work);

            return removed;
        }
        catch (IOException)
        {
            // The server holding it open for a moment amounts to the same thing: asked again next round.
            return new List<string>();
        }
    }

    /// Asks the server to let every guest go.
    public Task RemoveAllGuestsAsync()
    {
        Directory.CreateDirectory(m_dir);

        // "*" is written as a name in leave.req and stands for all guests.
        return AskToRemoveAsync("*");
    }

    string AwayPath(string account) => Path.Combine(m_dir, "away-" + account.ToUpperInvariant() + ".txt");

    // The host's settings, handed to the server as tab-separated lines.

    string HostSettingsPath => Path.Combine(m_dir, "host-settings.txt");

    public void NoteHostSettings(bool pause, bool xp)
    {
        Directory.CreateDirectory(m_dir);

        // "playing" is written with an empty value.
        File.WriteAllText(HostSettingsPath, $"pause\t{(pause ? 1 : 0)}\nxp\t{(xp ? 1 : 0)}\nplaying\t\n");
    }

    /// Tells the server whether the same class is allowed: the file exists only while it is.
    public void NoteSameClass(bool allowed)
    {
        Directory.CreateDirectory(m_dir);

        var path = Path.Combine(m_dir, "same-class.txt");

        if (allowed)
            File.WriteAllText(path, "1");
        else
            File.Delete(path);
    }

    public void ClearHostSettings() => File.Delete(HostSettingsPath);

    /// The host settings file read back, each line split into key and value at its first tab;
    /// empty when the file can't be read.
    public Dictionary<string, string> ReadHostSettings()
    {
        var settings = new Dictionary<string, string>();

        try
        {
            foreach (var line in File.ReadAllLines(HostSettingsPath))
            {
                var tab = line.IndexOf('\t');

                if (tab > 0)
                    settings[line[..tab]] = line[(tab + 1)..];
            }
        }
        catch (IOException)
        {
        }

        return settings;
    }

    public void MarkAway(string account)
    {
        Directory.CreateDirectory(m_dir);
        File.WriteAllText(AwayPath(account), DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
    }

    /// <summary>
    /// File.Delete on a missing file does nothing, so clearing a guest never marked away is
    /// harmless.
    /// </summary>
    public void ClearAway(string account) => File.Delete(AwayPath(account));

    /// Asks the server to let one guest go and waits for the server to write down that it has.
    /// Gives up after a while and reports whether the guest left.
    public async Task<bool> LogOutGuestAsync(string user)
    {
        Directory.CreateDirectory(m_dir);

        var online = Path.Combine(m_dir, "guests-online.txt");
        // Taken before the request is written, so only a write of the online list after the
        // request can end the wait.
        var asked = DateTime.UtcNow;

        await AskToRemoveAsync(user);

        var until = asked + LogoutTimeout;

        while (DateTime.UtcNow < until)
        {
            await Task.Delay(PollDelay);

            try
            {
                // The one-second margin lets a rewrite that was already under way at the request
                // not count as the answer; the guest must also be missing from the list.
                if (File.GetLastWriteTimeUtc(online) > asked.AddSeconds(1) && !IsGuestOnline(user))
                    return true;
            }
            catch (IOException)
            {
            }
        }

        return false;
    }

    async Task AskToRemoveAsync(string user)
    {
        // Appended rather than rewritten, so requests made close together all survive; a file
        // held open elsewhere is tried again a while later.
        var request = Path.Combine(m_dir, "leave.req");

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                lock (m_leaveLock)
                {
                    // The break sits inside the lock, so it leaves the loop only after the append
                    // succeeded.
                    File.AppendAllText(request, user + "\n");
                    break;
                }
            }
            catch (IOException) when (attempt < 20)
            {
                await Task.Delay(PollDelay);
            }
        }
    }

    /// Deletes the guests' ledger files (.out and .answers) left in the coop folder.
    public void ClearGuestLedgers()
    {
        if (!Directory.Exists(m_dir))
            return;

        // Only ledgers whose user starts with HOAC are removed.
        foreach (var pattern in new[] { "ledger-HOAC*.out", "ledger-HOAC*.answers" })
        {
            foreach (var file in Directory.GetFiles(m_dir, pattern))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// Appends answers to a guest's .answers ledger file.
    public void AppendAnswers(string user, string answers)
    {
        Directory.CreateDirectory(m_dir);

        File.AppendAllText(Path.Combine(m_dir, "ledger-" + user + ".answers"), answers);
    }

    /// Hands ledger entries to the game's server and waits for its answer; the timeout is there
    /// for a server that is no longer answering at all.
    public async Task<string> ApplyLedgerAsync(string ownAccount, string game, string character, string entries)
    {
        await m_handshakeLock.WaitAsync();

        try
        {
            Directory.CreateDirectory(m_dir);

            var answer = Path.Combine(m_dir, "ledger.answer");

            // A leftover answer from an earlier round would otherwise be taken as the answer to
            // this one.
            File.Delete(answer);

            var inbox = Path.Combine(m_dir, "ledger.in");

            await File.WriteAllTextAsync(inbox + ".tmp", $"from\t{ownAccount}\t{game}\t{character}\n{entries}");
            // The .tmp-then-move step lets the server see ledger.in only when it is complete.
            File.Move(inbox + ".tmp", inbox, overwrite: true);

            var until = DateTime.UtcNow + AnswerTimeout;

            while (!File.Exists(answer))
            {
                if (DateTime.UtcNow > until)
                {
                    // Taking the request back stops a server that was only slow mid-read from
                    // going through with it without anyone expecting it to.
                    File.Delete(inbox);

                    throw new InvalidOperationException("The game server didn't answer. Is it running?");
                }

                await Task.Delay(PollDelay);
            }

            var reply = await File.ReadAllTextAsync(answer);

            File.Delete(answer);

            // Unlike RunAsync, any answer not starting with "error " is returned untouched, "ok"
            // or not.
            if (reply.StartsWith("error "))
                throw new InvalidOperationException(reply[6..].Trim());

            return reply;
        }
        finally
        {
            m_handshakeLock.Release();
        }
    }

    async Task<string[]> RunAsync(string request)
    {
        Directory.CreateDirectory(m_dir);

        var done = FilePath(".done");

        // A stale .done from a timed-out earlier request would otherwise be read as this request's
        // answer.
        File.Delete(done);

        var temporary = FilePath(".req.tmp");

        await File.WriteAllTextAsync(temporary, request);
        File.Move(temporary, FilePath(".req"), overwrite: true);

        var until = DateTime.UtcNow + AnswerTimeout;

        while (!File.Exists(done))
        {
            if (DateTime.UtcNow > until)
            {
                // Withdrawing the request keeps a slow server from acting on it after the caller
                // was told it failed.
                File.Delete(FilePath(".req"));

                throw new InvalidOperationException("The game server didn't answer. Is it running?");
            }

            await Task.Delay(PollDelay);
        }

        var answer = (await File.ReadAllTextAsync(done)).Trim();

        File.Delete(done);

        if (!answer.StartsWith("ok "))
            throw new InvalidOperationException(answer.StartsWith("error ") ? answer[6..] : answer);

        // Split on single spaces, so a name containing a space would shift the later fields.
        return answer.Split(' ');
    }
}

// Stands in for the world server's side of co-op: the request files the launcher writes in the
// run folder's coop/ and the answers it waits for there, done plainly on the stand-in's tables.
//   transfer.req  "export NAME": the character's row out as transfer.dump ("name<TAB>level") and
//                 its account's name as transfer.account, answered "ok GUID" in transfer.done;
//                 "import USER NAME REPLACE": the dumped character made anew under USER (in place
//                 of REPLACE unless 0), answered "ok GUID NAME"
//   ledger.in     "from<TAB>ACCOUNT<TAB>GAME<TAB>CHARACTER" then "SEQ<TAB>level<TAB>N" entries: the
//                 level applied to the player's own character, answered "SEQ<TAB>ok" in
//                 ledger.answer ("retry" while that character is in the world)
//   leave.req     guest account names, or "*" for every guest: signed out
// Guests are the accounts named HOAC…; every second the server writes the online ones to
// guests-online.txt and, when a guest's level has changed, "MS<TAB>level<TAB>N" to their
// ledger-USER.out, the record the launcher carries to the guest's own game.
using MySqlConnector;

namespace DalteNor.StandIns;

internal static class CoopFiles
{
    private const string GuestPrefix = "HOAC";

    public static async Task RunAsync(Config config)
    {
        string dir = Path.GetFullPath("coop");
        Directory.CreateDirectory(dir);
        using var login = config.Database("LoginDatabaseInfo");
        using var characters = config.Database("CharacterDatabaseInfo");
        await login.OpenAsync();
        await characters.OpenAsync();
        // The level last written to each guest's ledger, so only changes are written.
        var levels = new Dictionary<string, int>();
        long lastStamp = 0;
        for (int round = 0; ; round++)
        {
            try
            {
                if (Take(dir, "transfer.req") is string transfer)
                    Answer(dir, "transfer.done", await TransferAsync(dir, transfer.Trim().Split(' '), login, characters));
                if (Take(dir, "ledger.in") is string ledger)
                    Answer(dir, "ledger.answer", await ApplyLedgerAsync(ledger, login, characters));
                string leaving = Take(dir, "leave.req");
                if (leaving != null || round % 4 == 0)
                {
                    var guests = await GuestsAsync(login, characters);
                    // The level a guest leaves with is written before they are signed out.
                    foreach (var (user, level) in guests.Where(g => g.Online).Select(g => (g.User, g.Level)))
                    {
                        if (levels.TryGetValue(user, out int written) && written == level) continue;
                        levels[user] = level;
                        lastStamp = Math.Max(lastStamp + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        File.AppendAllText(Path.Combine(dir, $"ledger-{user}.out"), $"{lastStamp}\tlevel\t{level}\n");
                    }
                    var gone = (leaving ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    foreach (var guest in guests.Where(g => g.Online && (gone.Contains("*") || gone.Contains(g.User))))
                    {
                        await Run(characters, "UPDATE characters SET online = 0 WHERE account = @a", ("@a", guest.Account));
                        guest.Online = false;
                    }
                    File.WriteAllLines(Path.Combine(dir, "guests-online.txt"), guests.Where(g => g.Online).Select(g => g.User).Distinct());
                }
            }
            catch (Exception e) when (e is IOException or MySqlException)
            {
                config.Log("Server.log", "Co-op files: " + e.Message);
            }
            await Task.Delay(250);
        }
    }

    /// <summary>A request file's text, with the file taken away; null when there is none.</summary>
    private static string Take(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        if (!File.Exists(path)) return null;
        string work = path + ".work";
        File.Move(path, work, overwrite: true);
        string text = File.ReadAllText(work);
        File.Delete(work);
        return text;
    }

    /// <summary>Writes an answer whole, so the launcher never reads half of one.</summary>
    private static void Answer(string dir, string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static async Task<string> TransferAsync(string dir, string[] words, MySqlConnection login, MySqlConnection characters)
    {
        string dump = Path.Combine(dir, "transfer.dump"), account = Path.Combine(dir, "transfer.account");
        if (words is ["export", var name])
        {
            var row = await Row(characters, "SELECT guid, account, level FROM characters WHERE name = @n", ("@n", name));
            if (row == null) return $"error There is no character named {name}.";
            File.WriteAllText(dump, $"{name}\t{row[2]}");
            File.WriteAllText(account, (await Row(login, "SELECT username FROM account WHERE id = @i", ("@i", row[1])))?[0]?.ToString() ?? "");
            return $"ok {row[0]}";
        }
        if (words is ["import", var user, var named, var replace])
        {
            string[] fields = File.ReadAllText(dump).Split('\t');
            var owner = await Row(login, "SELECT id FROM account WHERE username = @u", ("@u", user));
            if (owner == null || fields.Length != 2) return "error The character or its account can't be read.";
            if (replace != "0") await Run(characters, "DELETE FROM characters WHERE guid = @g", ("@g", replace));
            var guid = await Row(characters, "SELECT COALESCE(MAX(guid), 0) + 1 FROM characters");
            await Run(characters, "INSERT INTO characters (guid, account, name, level) VALUES (@g, @a, @n, @l)",
                ("@g", guid[0]), ("@a", owner[0]), ("@n", named), ("@l", fields[1]));
            return $"ok {guid[0]} {named}";
        }
        return "error Unknown request.";
    }

    private static async Task<string> ApplyLedgerAsync(string text, MySqlConnection login, MySqlConnection characters)
    {
        string[] lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string[] from = lines[0].Split('\t');
        var owner = await Row(login, "SELECT id FROM account WHERE username = @u", ("@u", from[1]));
        var character = owner == null ? null
            : await Row(characters, "SELECT guid, online FROM characters WHERE name = @n AND account = @a", ("@n", from[3]), ("@a", owner[0]));
        if (character == null) return $"error {from[3]} isn't on account {from[1]}.";
        var answers = new System.Text.StringBuilder();
        foreach (string[] entry in lines.Skip(1).Select(line => line.Split('\t')))
        {
            if (character[1].ToString() != "0") answers.Append($"{entry[0]}\tretry\n");
            else
            {
                if (entry is [_, "level", var level])
                    await Run(characters, "UPDATE characters SET level = @l WHERE guid = @g", ("@l", level), ("@g", character[0]));
                answers.Append($"{entry[0]}\tok\n");
            }
        }
        return answers.ToString();
    }

    private sealed class Guest
    {
        public string User;
        public object Account;
        public int Level;
        public bool Online;
    }

    /// <summary>Every guest account's characters, with their levels and whether they are in the world.</summary>
    private static async Task<List<Guest>> GuestsAsync(MySqlConnection login, MySqlConnection characters)
    {
        var accounts = new Dictionary<uint, string>();
        var command = new MySqlCommand("SELECT id, username FROM account WHERE username LIKE @p", login);
        command.Parameters.AddWithValue("@p", GuestPrefix + "%");
        using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync()) accounts[Convert.ToUInt32(reader[0])] = reader.GetString(1);
        var guests = new List<Guest>();
        using (var reader = await new MySqlCommand("SELECT account, level, online FROM characters", characters).ExecuteReaderAsync())
            while (await reader.ReadAsync())
                if (accounts.TryGetValue(Convert.ToUInt32(reader[0]), out string user))
                    guests.Add(new Guest { User = user, Account = reader[0], Level = Convert.ToInt32(reader[1]), Online = Convert.ToInt32(reader[2]) != 0 });
        return guests;
    }

    private static async Task<object[]> Row(MySqlConnection connection, string sql, params (string Name, object Value)[] values)
    {
        var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        var row = new object[reader.FieldCount];
        reader.GetValues(row);
        return row;
    }

    private static Task Run(MySqlConnection connection, string sql, params (string Name, object Value)[] values)
    {
        var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command.ExecuteNonQueryAsync();
    }
}

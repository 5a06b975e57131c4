namespace DalteNor.Launcher;

/// <summary>
/// The launcher's accounts, kept in <see cref="GameFolder.LauncherData"/>. Each has the login the
/// server knows it by and the name the launcher shows, so a rename leaves the server alone; the
/// server's accounts follow the list at the next Play (<see cref="SyncAsync"/>).
/// </summary>
internal sealed class Accounts
{
    // Not a .txt name: LogBundle bundles every DalteNor/*.txt as a log.
    public const string FileName = "accounts.ini";

    // The account the install makes (password the same as the login); a first start has only it.
    private const string FirstLogin = "player";

    private readonly string m_path;
    private readonly List<Account> m_list = new();
    // Logins deleted here that the server still has until the next Play.
    private readonly List<string> m_deleted = new();

    public IReadOnlyList<Account> List => m_list;
    public Account Chosen { get; private set; }

    private Accounts(string path) => m_path = path;

    // Lines: "chosen=<login>", "account=<login> <shown name>", "characters=<login> <count>", "deleted=<login>".
    public static Accounts Load(GameFolder folder)
    {
        var accounts = new Accounts(Path.Combine(folder.LauncherData, FileName));
        string chosen = "";
        if (File.Exists(accounts.m_path))
            foreach (string[] pair in File.ReadAllLines(accounts.m_path).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2))
            {
                if (pair[0] == "chosen")
                    chosen = pair[1];
                else if (pair[0] == "deleted")
                    accounts.m_deleted.Add(pair[1]);
                else if (pair[0] == "account" && pair[1].Split(' ', 2) is [var login, var name])
                    accounts.m_list.Add(new Account { Login = login, Name = name });
                else if (pair[0] == "characters" && pair[1].Split(' ') is [var owner, var count]
                         && accounts.m_list.FirstOrDefault(a => a.Login == owner) is { } counted)
                    counted.Characters = int.Parse(count);
            }
        if (accounts.m_list.Count == 0)
            accounts.m_list.Add(new Account { Login = FirstLogin, Name = FirstLogin });
        accounts.Chosen = accounts.m_list.FirstOrDefault(a => a.Login == chosen) ?? accounts.m_list[0];
        return accounts;
    }

    public void Choose(Account account)
    {
        Chosen = account;
        Save();
    }

    /// <summary>Adds an account and chooses it; returns why the name is refused, or null when added.</summary>
    public string? Add(string name)
    {
        name = name.Trim();
        string? refused = Refusal(name, null);
        if (refused != null)
            return refused;
        // A login never used here before, so a new account can't inherit one still being deleted.
        int n = 2;
        while (m_list.Any(a => a.Login.Equals(FirstLogin + n, StringComparison.OrdinalIgnoreCase))
               || m_deleted.Contains(FirstLogin + n, StringComparer.OrdinalIgnoreCase))
            n++;
        var account = new Account { Login = FirstLogin + n, Name = name };
        m_list.Add(account);
        Choose(account);
        return null;
    }

    /// <summary>Changes only the shown name; returns why the name is refused, or null when renamed.</summary>
    public string? Rename(Account account, string name)
    {
        name = name.Trim();
        string? refused = Refusal(name, account);
        if (refused != null)
            return refused;
        account.Name = name;
        Save();
        return null;
    }

    /// <summary>Takes the account off the list; the server's copy goes at the next Play.</summary>
    public void Delete(Account account)
    {
        m_list.Remove(account);
        m_deleted.Add(account.Login);
        if (Chosen == account)
            Chosen = m_list[0];
        Save();
    }

    private string? Refusal(string name, Account? renamed)
    {
        if (name.Length == 0)
            return Loc.T("Give the account a name.");
        if (m_list.Any(a => a != renamed && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Loc.T("There is already an account called {0}.", name);
        return null;
    }

    /// <summary>
    /// Makes the server's accounts follow the list, through the world server's console: deleted ones are
    /// removed and new ones made (password the same as the login, like the install's), then each is checked.
    /// </summary>
    public async Task SyncAsync(LocalServer server)
    {
        HashSet<string> logins = await LoginsAsync(server);
        foreach (string login in m_deleted.Where(logins.Contains))
            await server.RunConsoleAsync("account delete " + login);
        foreach (Account account in m_list.Where(a => !logins.Contains(a.Login)))
            await server.RunConsoleAsync($"account create {account.Login} {account.Login}");

        logins = await LoginsAsync(server);
        // One the server still has is deleted again at the next Play.
        m_deleted.RemoveAll(login => !logins.Contains(login));
        Save();
        Account? missing = m_list.FirstOrDefault(a => !logins.Contains(a.Login));
        if (missing != null)
            throw new InvalidOperationException(Loc.T("The account {0} couldn't be created. See server/logs/Server.log.", missing.Name));
    }

    /// <summary>Reads each account's number of characters while the database runs, for the pill's menu.</summary>
    public async Task CountCharactersAsync(LocalServer server)
    {
        // Every account's count in one query, so no value goes into the SQL.
        var counts = Installer.Lines(await server.QueryAsync("realmd",
                "SELECT a.username, COUNT(c.guid) FROM account a LEFT JOIN characters.characters c ON c.account = a.id GROUP BY a.id, a.username"))
            .Select(row => row.Split('\t'))
            .ToDictionary(row => row[0], row => int.Parse(row[1]), StringComparer.OrdinalIgnoreCase);
        foreach (Account account in m_list)
            account.Characters = counts.GetValueOrDefault(account.Login);
        Save();
    }

    // The server keeps logins in capitals; these compare without regard to case.
    private static async Task<HashSet<string>> LoginsAsync(LocalServer server) =>
        new(Installer.Lines(await server.QueryAsync("realmd", "SELECT username FROM account")), StringComparer.OrdinalIgnoreCase);

    /// <summary>"no characters yet", "1 character" or "{0} characters".</summary>
    public static string CountText(int count) => count switch
    {
        0 => Loc.T("no characters yet"),
        1 => Loc.T("1 character"),
        _ => Loc.T("{0} characters", count),
    };

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(m_path)!);
        File.WriteAllLines(m_path, new[] { "chosen=" + Chosen.Login }
            .Concat(m_list.Select(a => "account=" + a.Login + " " + a.Name))
            .Concat(m_list.Where(a => a.Characters != null).Select(a => "characters=" + a.Login + " " + a.Characters))
            .Concat(m_deleted.Select(login => "deleted=" + login)));
    }
}

internal sealed class Account
{
    public string Login = "";
    public string Name = "";
    // As last read from the database; null until then.
    public int? Characters;
}

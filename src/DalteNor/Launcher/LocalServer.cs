using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalteNor.Launcher;

/// <summary>
/// The game's server on this machine: the bundled MariaDB, the login server (realmd) and the world server
/// (mangosd, whose console is its standard input and output). One instance is shared by everything that needs
/// the server; each Start… leaves a part that is already running alone.
/// </summary>
internal sealed class LocalServer
{
    private const int LoginPort = 3724;
    private const int WorldPort = 8085;
    /// <summary>What the world server prints, without a newline, when it is ready for the next command.</summary>
    private const string Prompt = "mangos>";
    /// <summary>Saves the characters and stops the world server.</summary>
    private const string ShutdownCommand = "server shutdown 0";

    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    // Loading the world takes the world server longer than the others take to start.
    private static readonly TimeSpan WorldStartTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);
    // Loading the world's dump is the longest thing the client is asked to do.
    private static readonly TimeSpan ClientTimeout = TimeSpan.FromMinutes(15);

    private readonly GameFolder m_folder;
    private Process? m_database;
    private Process? m_login;
    private Process? m_world;
    // The world server's output since its last prompt, and the wait for its next prompt: true
    // when the prompt came, false when the output ended.
    private readonly StringBuilder m_console = new();
    private TaskCompletionSource<bool>? m_prompt;
    // One console command at a time, and no stopping in the middle of one.
    private readonly SemaphoreSlim m_consoleTurn = new(1, 1);

    public LocalServer(GameFolder folder) => m_folder = folder;

    /// <summary>A property, so it follows the language chosen.</summary>
    public static string RepairAdvice => Loc.T("Choose Repair the game in the ••• menu next to Play.");

    /// <summary>Whether MariaDB's data files have been made; read before the database runs.</summary>
    public bool DatabaseExists => Directory.Exists(Path.Combine(m_folder.MariaDbData, "mysql"));

    private string DatabaseLog => Path.Combine(m_folder.ServerLogs, "MariaDB.log");
    private string LoginLog => Path.Combine(m_folder.ServerLogs, "Realmd.log");
    private string WorldLog => Path.Combine(m_folder.ServerLogs, "Server.log");

    private string Tool(string name) => Path.Combine(m_folder.MariaDb, "bin", Platform.Exe(name));

    /// <summary>Makes MariaDB's data folder. Root then signs in over 127.0.0.1 as root, password root.</summary>
    public async Task CreateDatabaseFilesAsync()
    {
        // Run by the install after MariaDB's own tables are made, so root has the password the
        // launcher and the servers sign in with from every host it is made for.
        string rootPasswordScript = Path.Combine(Path.GetTempPath(), $"daltenor-root-{Guid.NewGuid():N}.sql");
        File.WriteAllText(rootPasswordScript,
            "UPDATE mysql.global_priv SET priv = JSON_SET(priv, '$.plugin', 'mysql_native_password', " +
            "'$.authentication_string', PASSWORD('root')) WHERE User = 'root';\n");
        try
        {
            string exe = Existing(Tool("mariadb-install-db"));
            var result = await RunAsync(exe, [
                "--no-defaults", "--basedir=" + m_folder.MariaDb, "--datadir=" + m_folder.MariaDbData,
                "--auth-root-authentication-method=normal", "--skip-test-db", "--force",
                "--extra-file=" + rootPasswordScript, .. RunAs()], null, ClientTimeout);
            if (!result.Finished || result.ExitCode != 0)
            {
                // A half-made folder would pass for a database next time.
                Folders.TryDelete(m_folder.MariaDbData);
                Check(Path.GetFileName(exe), result);
            }
        }
        finally { File.Delete(rootPasswordScript); }
    }

    /// <summary>
    /// Starts MariaDB on 127.0.0.1 at the saved port, or at another when a program that isn't ours has that one,
    /// and waits until it answers.
    /// </summary>
    public async Task StartDatabaseOnlyAsync(CancellationToken cancel)
    {
        if (Running(m_database))
            return;
        string exe = Existing(Tool("mariadbd"));
        int port = DatabasePorts.Saved(m_folder);
        // The database can move, unlike the game's servers: the new port is saved and written
        // into their config.
        if (OtherOwner(port) != null)
            port = DatabasePorts.Pick(m_folder, p => OtherOwner(p) == null);

        Directory.CreateDirectory(m_folder.ServerLogs);
        m_database = Launch(exe, [
            "--no-defaults", "--basedir=" + m_folder.MariaDb, "--datadir=" + m_folder.MariaDbData,
            "--port=" + port, "--bind-address=127.0.0.1", "--log-error=" + DatabaseLog,
            "--lc-messages-dir=" + Path.Combine(m_folder.MariaDb, "share", "mysql"),
            "--plugin-dir=" + Path.Combine(m_folder.MariaDb, "lib", "mysql", "plugin"),
            // A socket path has a short length limit, which a game folder's path can pass.
            "--socket=" + Path.Combine(Path.GetTempPath(), $"daltenor-mariadb-{port}.sock"),
            .. RunAs()], m_folder.MariaDb, console: false);
        if (!await WaitUntilListeningAsync(m_database, port, Loc.T("the database"), DatabaseLog, cancel))
            throw new TimeoutException(Loc.T("{0} Database log: {1}",
                Loc.T("{0} did not start within {1:0} seconds.", Loc.T("the database"), StartTimeout.TotalSeconds), DatabaseLog));
    }

    /// <summary>
    /// Starts the database, the login server and the world server, and returns when the world server's console
    /// takes commands.
    /// </summary>
    /// <exception cref="WorldDatabaseException">The world server refused the world database.</exception>
    public async Task StartAsync(IProgress<string> progress, CancellationToken cancel)
    {
        progress.Report(Loc.T("Starting the database"));
        await StartDatabaseOnlyAsync(cancel);
        WriteConfigs(DatabasePorts.Saved(m_folder));

        if (!Running(m_login))
        {
            progress.Report(Loc.T("Starting the login server"));
            string exe = Existing(Path.Combine(m_folder.ServerRun, Platform.Exe("realmd")));
            TakePort(LoginPort, Loc.T("its login server"));
            m_login = Launch(exe, ["-c", "realmd.conf"], m_folder.ServerRun, console: false);
            if (!await WaitUntilListeningAsync(m_login, LoginPort, Loc.T("the login server"), LoginLog, cancel))
                throw new TimeoutException(Loc.T("{0} did not start within {1:0} seconds.", Loc.T("the login server"), StartTimeout.TotalSeconds));
        }

        if (!Running(m_world))
        {
            progress.Report(Loc.T("Loading the world"));
            string exe = Existing(Path.Combine(m_folder.ServerRun, Platform.Exe("mangosd")));
            TakePort(WorldPort, Loc.T("its world server"));
            Task<bool> prompt = NextPrompt();
            m_world = Launch(exe, ["-c", "mangosd.conf"], m_folder.ServerRun, console: true);
            _ = ReadConsoleAsync(m_world);
            if (await Task.WhenAny(prompt, Task.Delay(WorldStartTimeout, cancel)) != prompt)
            {
                cancel.ThrowIfCancellationRequested();
                throw new TimeoutException(Loc.T("{0} did not start within {1:0} seconds.", Loc.T("the world server"), WorldStartTimeout.TotalSeconds));
            }
            if (!await prompt)
            {
                await m_world.WaitForExitAsync(cancel);
                string said;
                lock (m_console)
                    said = m_console.ToString();
                // The world server names the world database in the line that says why it
                // refused it.
                string? refusal = said.Split('\n').Select(l => l.Trim())
                    .LastOrDefault(l => l.Contains("world database", StringComparison.OrdinalIgnoreCase));
                if (refusal != null)
                    throw new WorldDatabaseException(Loc.T("The world database doesn't match the server. {0}", refusal));
                throw new InvalidOperationException(Loc.T("{0} stopped with code {1}. See {2}.", Loc.T("the world server"), m_world.ExitCode, WorldLog));
            }
        }
    }

    /// <summary>Runs a file of SQL through the bundled client, in <paramref name="database"/> when one is given.</summary>
    public async Task RunSqlFileAsync(string? database, string file) =>
        await ClientAsync("mariadb", database == null ? [] : [database], file);

    /// <summary>
    /// The client's output for <paramref name="sql"/>: a row a line, a tab between columns, no column names.
    /// Several statements run in one session.
    /// </summary>
    public Task<string> QueryAsync(string database, string sql) =>
        ClientAsync("mariadb", ["-N", "-B", database, "-e", sql], null);

    /// <summary>Dumps the databases into one file that makes them again, with its CREATE DATABASE and USE.</summary>
    public async Task BackUpAsync(string file, params string[] databases) =>
        await ClientAsync("mariadb-dump", ["--result-file=" + file, "--databases", .. databases], null);

    /// <summary>Gives the world server a console command and returns when it has been carried out.</summary>
    public async Task RunConsoleAsync(string command)
    {
        await m_consoleTurn.WaitAsync();
        try
        {
            if (!Running(m_world))
                throw new InvalidOperationException(Loc.T("The world server isn't running."));
            Task<bool> prompt = NextPrompt();
            await m_world.StandardInput.WriteLineAsync(command);
            if (!await prompt)
            {
                await m_world.WaitForExitAsync();
                throw new InvalidOperationException(Loc.T("{0} stopped with code {1}. See {2}.", Loc.T("the world server"), m_world.ExitCode, WorldLog));
            }
        }
        finally { m_consoleTurn.Release(); }
    }

    /// <summary>
    /// Saves and stops the world server, stops the login server and shuts MariaDB down; what doesn't stop in time
    /// is killed. Safe to call at any time, and more than once.
    /// </summary>
    public async Task StopAsync()
    {
        await m_consoleTurn.WaitAsync();
        try
        {
            if (Running(m_world))
            {
                try { await m_world.StandardInput.WriteLineAsync(ShutdownCommand); }
                catch (IOException) { }   // it was already on its way out
                await WaitOrKillAsync(m_world);
            }
            // The login server keeps nothing of its own, so it is simply ended.
            if (Running(m_login))
            {
                m_login.Kill(entireProcessTree: true);
                await m_login.WaitForExitAsync();
            }
            if (Running(m_database))
            {
                try { await QueryAsync("mysql", "SHUTDOWN"); }
                catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
                await WaitOrKillAsync(m_database);
            }
            m_world = m_login = m_database = null;
        }
        finally { m_consoleTurn.Release(); }
    }

    /// <summary>
    /// Runs one of the bundled MariaDB programs (the client or the dump) signed in as root over 127.0.0.1, with
    /// <paramref name="input"/> as its standard input when given.
    /// </summary>
    internal static Task<(bool Finished, int ExitCode, string Output, string Error)> RunClientAsync(
        string mariaDb, string tool, int port, IEnumerable<string> arguments, string? input, TimeSpan timeout) =>
        RunAsync(Path.Combine(mariaDb, "bin", Platform.Exe(tool)),
            ["-h", "127.0.0.1", "-P", port.ToString(), "-u", "root", "-proot", "--skip-ssl", .. arguments], input, timeout);

    private async Task<string> ClientAsync(string tool, IEnumerable<string> arguments, string? input)
    {
        Existing(Tool(tool));
        var result = await RunClientAsync(m_folder.MariaDb, tool, DatabasePorts.Saved(m_folder), arguments, input, ClientTimeout);
        Check(tool, result);
        return result.Output;
    }

    /// <summary>Throws, in the player's words, when a program didn't finish or failed.</summary>
    private void Check(string name, (bool Finished, int ExitCode, string Output, string Error) result)
    {
        if (!result.Finished)
        {
            LauncherLog.Write(m_folder, $"{name} didn't finish:\n{result.Output}\n{result.Error}");
            throw new TimeoutException(Loc.T("{0} did not finish within {1:0} minutes. Its output is in the launcher log.", name, ClientTimeout.TotalMinutes));
        }
        if (result.ExitCode != 0)
        {
            string details = result.Error.Trim().Length > 0 ? result.Error.Trim() : result.Output.Trim();
            throw new InvalidOperationException(Loc.T("{0} failed (exit code 0x{1:X}): {2}", name, result.ExitCode,
                details.Length > 0 ? details : Loc.T("no details")));
        }
    }

    /// <summary>Runs a program to its end, or kills it after <paramref name="timeout"/>.</summary>
    private static async Task<(bool Finished, int ExitCode, string Output, string Error)> RunAsync(
        string exe, IEnumerable<string> arguments, string? input, TimeSpan timeout)
    {
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string argument in arguments)
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Read alongside the wait: output that outgrows the pipe's buffer would otherwise block
        // the program until it was killed.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();

        using var limit = new CancellationTokenSource(timeout);
        try
        {
            try
            {
                if (input != null)
                    await using (var file = File.OpenRead(input))
                        await file.CopyToAsync(process.StandardInput.BaseStream, limit.Token);
                // Closed, so a program that reads its input sees its end instead of waiting.
                process.StandardInput.Close();
            }
            catch (IOException) { }   // it stopped reading: it failed, and its exit code says so
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            return (false, -1, await output, await error);
        }
        return (true, process.ExitCode, await output, await error);
    }

    /// <summary>Starts a server; its output is drained, or read as a console.</summary>
    private static Process Launch(string exe, string[] arguments, string workingDirectory, bool console)
    {
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = console, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string argument in arguments)
            info.ArgumentList.Add(argument);
        var process = Process.Start(info)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        if (!console)
        {
            process.OutputDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
        }
        return process;
    }

    /// <summary>Collects the world server's output and tells the waiting command when the prompt comes.</summary>
    private async Task ReadConsoleAsync(Process world)
    {
        var buffer = new char[4096];
        int read;
        while ((read = await world.StandardOutput.ReadAsync(buffer)) > 0)
        {
            TaskCompletionSource<bool>? ready = null;
            lock (m_console)
            {
                m_console.Append(buffer, 0, read);
                if (m_console.ToString().TrimEnd().EndsWith(Prompt, StringComparison.Ordinal))
                {
                    m_console.Clear();
                    (ready, m_prompt) = (m_prompt, null);
                }
            }
            ready?.TrySetResult(true);
        }
        lock (m_console)
            m_prompt?.TrySetResult(false);
    }

    private Task<bool> NextPrompt()
    {
        lock (m_console)
        {
            m_prompt = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return m_prompt.Task;
        }
    }

    /// <summary>False when it didn't listen in time; throws when it stopped instead.</summary>
    private static async Task<bool> WaitUntilListeningAsync(Process process, int port, string name, string log, CancellationToken cancel)
    {
        var until = DateTime.UtcNow + StartTimeout;
        while (DateTime.UtcNow < until)
        {
            if (process.HasExited)
                throw new InvalidOperationException(Loc.T("{0} stopped with code {1}. See {2}.", name, process.ExitCode, log));
            if (await AnswersAsync(port))
                return true;
            await Task.Delay(250, cancel);
        }
        return false;
    }

    /// <summary>
    /// Tried by connecting rather than by listening, which could take the port from under a server binding it.
    /// </summary>
    private static async Task<bool> AnswersAsync(int port)
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static async Task WaitOrKillAsync(Process process)
    {
        using var limit = new CancellationTokenSource(StopTimeout);
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException) { process.Kill(entireProcessTree: true); }
    }

    private static bool Running(Process? process) => process != null && !process.HasExited;

    /// <summary>Throws when another program has the port, after stopping a leftover copy of our own on it.</summary>
    private void TakePort(int port, string purpose)
    {
        string? other = OtherOwner(port);
        if (other != null)
            throw new InvalidOperationException(Loc.T(
                "Port {0} is in use by {1}. DalteNor needs it for {2}. Close that program (or stop its service) and try again.",
                port, other, purpose));
    }

    /// <summary>
    /// Who else has the port, or null when it is free. A copy of our own servers left running by a launcher that
    /// closed without stopping it is stopped.
    /// </summary>
    private string? OtherOwner(int port)
    {
        var owners = PortOwners.Listening(port);
        var others = owners.Where(o => !o.IsInside(m_folder.Server)).ToList();
        if (others.Count > 0)
            return string.Join(Loc.T(" and "), others.Select(o => o.Describe()));
        foreach (var own in owners)
            try
            {
                using var leftover = Process.GetProcessById(own.ProcessId);
                leftover.Kill(entireProcessTree: true);
                leftover.WaitForExit(StopTimeout);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }   // gone already
        // A program whose owner this user may not look at still holds the port.
        return DatabasePorts.CanListen(port) ? null : Loc.T("process {0}", "?");
    }

    /// <summary>
    /// Points the servers' config at the database's port, which can move. The rest of each file stays as the
    /// release shipped it.
    /// </summary>
    private void WriteConfigs(int port)
    {
        string Info(string database) => $"127.0.0.1;{port};root;root;{database}";
        SetConfig("realmd.conf", new() { ["LoginDatabaseInfo"] = Info("realmd") });
        SetConfig("mangosd.conf", new()
        {
            ["LoginDatabaseInfo"] = Info("realmd"),
            ["WorldDatabaseInfo"] = Info("mangos"),
            ["CharacterDatabaseInfo"] = Info("characters"),
            ["LogsDatabaseInfo"] = Info("logs"),
        });
    }

    private void SetConfig(string name, Dictionary<string, string> settings)
    {
        string file = Path.Combine(m_folder.ServerRun, name);
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : [];
        foreach (var (key, value) in settings)
        {
            string line = $"{key} = \"{value}\"";
            int at = lines.FindIndex(l => l.Split('=')[0].Trim() == key);
            if (at >= 0)
                lines[at] = line;
            else
                lines.Add(line);
        }
        Directory.CreateDirectory(m_folder.ServerRun);
        File.WriteAllLines(file, lines);
    }

    /// <summary>MariaDB won't run as root unless told to, which is who runs it in a container.</summary>
    private static string[] RunAs() => Platform.IsWindows ? [] : ["--user=" + Environment.UserName];

    private string Existing(string exe) => File.Exists(exe) ? exe
        : throw new FileNotFoundException(Loc.T("{0} is missing. {1}", Path.GetRelativePath(m_folder.Root, exe), RepairAdvice), exe);
}

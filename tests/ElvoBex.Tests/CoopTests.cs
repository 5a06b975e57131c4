/*
 * Covers the co-op pieces: agents reached over local HTTP, the gate's one-line protocol over TCP,
 * the coop files exchanged with a server run, and a punched link that carries streams. Agents and
 * gates go into m_open and temporary folders into m_dirs, and Dispose undoes both. Agents take
 * their settings from environment variables, so StartAgent and FilesIn set these just around
 * construction and clear them again. Waiting is done by polling through Until, which gives each
 * condition twenty seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

/// <summary>
/// Co-op between agents on this machine: hosting and asking through the lobby stand-in, a guest's
/// character taken to the host and home again on the installed game's server, and a guest's agent
/// carrying its ledger and leaving through a real gate. Other agents keep their coop files in their
/// own temporary folder (HOA_SERVER_RUN), where the test plays the game's server.
/// </summary>
[Collection("MariaDB")]
public sealed class CoopTests(InstalledGame game) : IDisposable, IClassFixture<CoopTests.Lobby>
{
    private readonly List<IDisposable> m_open = new();
    private readonly List<string> m_dirs = new();
    /// <summary>
    /// Each single request gives up after ten seconds, and the polling loops retry within Until's
    /// own deadline.
    /// </summary>
    private readonly HttpClient m_http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The lobby stand-in, one for the class: agents read its address once.</summary>
    public sealed class Lobby : IDisposable
    {
        private readonly Process m_process;

        /// Set before any test makes an agent: an agent reads the lobby's address once per process,
        /// and the window tests make agents too.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void SetUp()
        {
            // Every port here comes from FreePort. The Lobby constructor reads the lobby address
            // back, and the link test uses it as its reflector.
            Environment.SetEnvironmentVariable("SOLMEZO_LOBBY_URL", $"http://127.0.0.1:{FreePort()}");
            Environment.SetEnvironmentVariable("SOLMEZO_COOP_SKIP_UPNP", "1");
            Environment.SetEnvironmentVariable("SOLMEZO_ROUTE_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("SOLMEZO_COOP_GATE_PORT", FreePort().ToString());
        }

        public Lobby()
        {
            int port = new Uri(Environment.GetEnvironmentVariable("SOLMEZO_LOBBY_URL")!).Port;
            // Lobby.dll runs from the test output folder with the port as its only argument.
            m_process = Process.Start(new ProcessStartInfo("dotnet", $"Lobby.dll {port}")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, UseShellExecute = false,
            })!;
            // Its first line says it is listening.
            m_process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.Dispose();
        }
    }

    public void Dispose()
    {
        // Reverse order disposes the most recently opened agent or gate first.
        foreach (IDisposable open in Enumerable.Reverse(m_open)) open.Dispose();
        foreach (string dir in m_dirs) Directory.Delete(dir, true);
    }

    [Fact]
    public async Task HostListsGuestAsksWithPasswordAndStoppingClosesTheLobby()
    {
        var (host, _) = StartAgent();
        var (guest, _) = StartAgent();
        // The form goes in as the raw request body. The agent answers /host with tab-separated
        // lines, the first of which holds the state.
        await PostAsync(host, "/host", "name=Evening+run&host_name=Aria&host_class=Mage&password=moon&max=4");
        await UntilAsync(host, "/host", text => text.StartsWith("state\thosting"));

        string listing = await UntilAsync(guest, "/lobbies", text => text.Contains("Evening run"));
        // A listing line is "lobby", then a tab, then the lobby id as the second field.
        string id = listing.Split('\n').First(line => line.StartsWith("lobby\t")).Split('\t')[1];

        await PostAsync(guest, "/ask?who=me", $"id={id}&password=sun&name=Bran&class=Warrior");
        // A wrong password ends the ask in an error state, not a waiting one.
        Assert.Equal("state\terror\tIncorrect password.\n", await UntilAsync(guest, "/join?who=me", text => !text.Contains("asking")));

        await PostAsync(guest, "/ask?who=me", $"id={id}&password=moon&name=Bran&class=Warrior");
        await UntilAsync(guest, "/join?who=me", text => text.StartsWith("state\twaiting\tEvening run"));
        string hostView = await UntilAsync(host, "/host", text => text.Contains("\nrequest\t"));
        // The host sees the pending ask as a "request" line whose second field is the ask id used
        // to answer it.
        string ask = hostView.Split('\n').First(line => line.StartsWith("request\t")).Split('\t')[1];

        await PostAsync(host, "/host/answer", $"ask={ask}&accept=0");
        Assert.StartsWith("state\tdeclined\tThe host declined your request.", await UntilAsync(guest, "/join?who=me", text => !text.Contains("waiting")));
        // An ask already answered can't be answered again.
        var again = await m_http.PostAsync(host + "/host/answer", new StringContent($"ask={ask}&accept=1"));
        Assert.Equal((HttpStatusCode.BadRequest, "Join request expired."), (again.StatusCode, await again.Content.ReadAsStringAsync()));

        await PostAsync(host, "/host/stop", "");
        // Stopping hosting takes the lobby out of what guests list.
        await UntilAsync(guest, "/lobbies", text => !text.Contains("Evening run"));
    }

    [Fact]
    public async Task AnAcceptedGuestsCharacterPlaysAtTheHostAndComesHomeWithWhatItEarned()
    {
        // Both agents in the installed game, host and guest on its one server.
        try
        {
            await game.Server.StartAsync(new Progress<string>(), CancellationToken.None);
            // Bran, level 5 under PLAYER with guid 501, is the guest's character at home.
            await game.QueryAsync("characters", "INSERT INTO characters (guid, account, name, level) SELECT 501, id, 'Bran', 5 FROM realmd.account WHERE username = 'PLAYER'");
            // Both agents share the installed game's server run, so the host's copy and the
            // guest's original sit in one characters table.
            var (host, _) = StartAgent(game.Folder.ServerRun, game.Folder);
            var (guest, _) = StartAgent(game.Folder.ServerRun, game.Folder);
            await PostAsync(host, "/host", "name=Night+run&host_name=Aria&host_class=Mage");
            // The join code is the third field of the second line of the hosting reply.
            string code = (await UntilAsync(host, "/host", text => text.StartsWith("state\thosting"))).Split('\n')[1].Split('\t')[2];

            await PostAsync(guest, "/ask?who=me", $"code={code}&name=Bran&class=Warrior&account=PLAYER");
            string hostView = await UntilAsync(host, "/host", text => text.Contains("\nrequest\t"));
            await PostAsync(host, "/host/answer", $"ask={hostView.Split('\n').First(line => line.StartsWith("request\t")).Split('\t')[1]}&accept=1");
            // Passing states are skipped. The accepted line carries the host's address and, as its
            // fifth field, the account made for the guest at the host.
            string joined = await UntilAsync(guest, "/join?who=me", text => !Regex.IsMatch(text, "^state\t(asking|waiting|transferring)"));
            Assert.StartsWith("state\taccepted\t127.0.0.1:", joined);

            // The copy under the guest's new account levels up at the host and the level comes home.
            string copy = await game.QueryAsync("characters", "SELECT c.guid FROM characters c JOIN realmd.account a ON a.id = c.account " +
                $"WHERE a.username = '{joined.Split('\t')[4]}' AND c.name = 'Bran' AND c.level = 5");
            Assert.NotEqual("", copy);
            await game.QueryAsync("characters", $"UPDATE characters SET online = 1, level = 9 WHERE guid = {copy}");
            // Setting the copy online at level 9 must carry the level back to the original, guid
            // 501, before the guest leaves.
            await Until(async () => await game.QueryAsync("characters", "SELECT level FROM characters WHERE guid = 501") == "9");

            await PostAsync(guest, "/join/leave?who=me", "");
            Assert.Equal("state\thome\t\n", await UntilAsync(guest, "/join?who=me", text => !text.Contains("returning")));
            // Leaving takes the copy offline.
            Assert.Equal("0", await game.QueryAsync("characters", $"SELECT online FROM characters WHERE guid = {copy}"));
        }
        finally
        {
            // Guest accounts are removed by their HOAC prefix, and the inner finally stops the
            // server even if that cleanup throws.
            try { await game.QueryAsync("characters", "DELETE FROM characters; DELETE FROM realmd.account WHERE username LIKE 'HOAC%'"); }
            finally { await game.Server.StopAsync(); }
        }
    }

    [Fact]
    public async Task GuestCarriesTheLedgerThroughTheGateAndLeaves()
    {
        // The host's side: its gate, with the ledger its server writes for the guest's account.
        string hostRun = TempDir();
        var hostFiles = FilesIn(hostRun);
        string token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
        bool left = false;
        CoopGate gate = null!;
        // The gate is assigned after its declaration so the Leave lambda can call Retire on it.
        // IsOffline reports the guest offline only after Leave has run.
        gate = new CoopGate
        {
            Ledger = hostFiles.ReadLedger, Answers = hostFiles.AppendAnswers, IsOffline = _ => left,
            Leave = t => { gate.Retire(t, "left"); left = true; return Task.CompletedTask; },
        };
        m_open.Add(gate);
        // Only this token, bound to account HOACGUEST, is let through, and the host's ledger holds
        // one entry, number 17.
        gate.Allow(token, "HOACGUEST");
        gate.Start(FreePort());
        Directory.CreateDirectory(Path.Combine(hostRun, "coop"));
        File.WriteAllText(Path.Combine(hostRun, "coop", "ledger-HOACGUEST.out"), "17\tgold 5\n");

        // The guest's side: a join saved by an earlier run, which the agent carries on at start.
        string guestRun = TempDir();
        string coop = Path.Combine(guestRun, "coop");
        Directory.CreateDirectory(coop);
        // The saved join points the agent at this gate with the allowed token, as if an earlier
        // run had already joined.
        File.WriteAllText(Path.Combine(coop, "join-ME.json"),
            $"{{\"who\":\"me\",\"state\":\"joined\",\"address\":\"127.0.0.1:{gate.Port}\",\"token\":\"{token}\"," +
            "\"user\":\"HOACGUEST\",\"account\":\"PLAYER\",\"name\":\"Bran\",\"guid\":\"7\",\"seq\":0,\"direct\":true}");
        var (guest, _) = StartAgent(guestRun);

        // The guest's server can't apply the entry yet, so it comes again, and then it can.
        Assert.Matches("^from\tPLAYER\t[0-9A-F]{32}\tBran\n17\tgold 5\n$", await ServeLedgerAsync(coop, "17\tretry\n"));
        Assert.EndsWith("\tBran\n17\tgold 5\n", await ServeLedgerAsync(coop, "17\tok\n"));
        string answers = Path.Combine(hostRun, "coop", "ledger-HOACGUEST.answers");
        await Until(() => Task.FromResult(File.Exists(answers) && File.ReadAllText(answers).Contains("17\tok")));

        var ask = await m_http.PostAsync(guest + "/ask?who=me", new StringContent("id=X"));
        // While still joined, a new ask is refused with this message.
        Assert.Equal("You're still in a co-op game. Leave it first.", await ask.Content.ReadAsStringAsync());

        await PostAsync(guest, "/join/leave?who=me", "");
        Assert.Equal("state\thome\t\n", await UntilAsync(guest, "/join?who=me", text => !text.Contains("returning")));
        Assert.True(left);
        Assert.False(File.Exists(Path.Combine(coop, "join-ME.json")));
    }

    [Fact]
    public async Task GateRefusesUnknownTokensAndRetiredUploadsButLetsTheLedgerBeCollected()
    {
        // This gate has an empty ledger and a guest that always counts as offline.
        var gate = new CoopGate { Ledger = (_, _) => "", IsOffline = _ => true };
        m_open.Add(gate);
        string token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
        gate.Allow(token, "HOACGUEST");
        gate.Start(FreePort());

        // A request is one line, "HOA1 <token> <verb>", and the gate answers with one line.
        Assert.Equal("HOA1 PONG", await AskGateAsync(gate, "HOA1 PING\n"));
        // A token that was never allowed gets NO.
        Assert.Equal("HOA1 NO", await AskGateAsync(gate, $"HOA1 {new string('0', 32)} LEDGER\n0\n"));
        gate.Retire(token, "ended");
        // Once a token is retired, uploads are refused but the ledger can still be read, answered
        // with END and the reason given to Retire.
        Assert.Equal("HOA1 NO", await AskGateAsync(gate, $"HOA1 {token} UPLOAD\n"));
        Assert.Equal("HOA1 END ended", await AskGateAsync(gate, $"HOA1 {token} LEDGER\n0\n"));
    }

    [Fact]
    public async Task AnImportIntoAServerRunWithoutItsCoopFolderMakesTheFolder()
    {
        string run = TempDir();
        // The run folder has no coop subfolder, so the import must create it to write transfer.req
        // instead of faulting.
        Task<string> import = FilesIn(run).ImportAsync("HOACGUEST", new CoopCharacter { Name = "Bran", Dump = [1], Account = [2] }, null);
        string request = Path.Combine(run, "coop", "transfer.req");
        await Until(() => Task.FromResult(import.IsCompleted || File.Exists(request)));
        Assert.False(import.IsFaulted, import.Exception?.InnerException?.Message);
        // This is the server side's reply: "ok", a guid and a name. The import returns that name,
        // Brann, not the one it asked for.
        File.WriteAllText(Path.Combine(run, "coop", "transfer.done"), "ok 7 Brann");
        Assert.Equal("Brann", await import);
    }

    [Fact]
    public async Task StreamsOpenedFromBothEndsOfALinkCarryTheirOwnData()
    {
        // Two punches through the lobby stand-in's reflector, one link between them, and at each end
        // a tunnel to open streams and a gate that the peer's streams are joined to.
        string reflector = "127.0.0.1:" + new Uri(Environment.GetEnvironmentVariable("SOLMEZO_LOBBY_URL")!).Port;
        using CoopPunch a = (await CoopPunch.StartAsync(reflector))!, b = (await CoopPunch.StartAsync(reflector))!;
        ulong session = CoopPunch.NewSession();
        // Each end opens the same session toward the other's public endpoint.
        CoopLink atA = a.Open(session, b.PublicEndPoint), atB = b.Open(session, a.PublicEndPoint);
        using var gateA = new TcpListener(IPAddress.Loopback, 0);
        using var gateB = new TcpListener(IPAddress.Loopback, 0);
        gateA.Start();
        gateB.Start();
        // A stream the peer opens is joined to this end's own listener. So a connection made at
        // tunnelA's address arrives at gateB, and one made at tunnelB's arrives at gateA.
        atA.StreamOpened = id => CoopLinkStream.ToGate(atA, id, ((IPEndPoint)gateA.LocalEndpoint).Port);
        atB.StreamOpened = id => CoopLinkStream.ToGate(atB, id, ((IPEndPoint)gateB.LocalEndpoint).Port);
        Assert.True(await atA.Connected);
        using var tunnelA = new CoopTunnel(atA);
        using var tunnelB = new CoopTunnel(atB);

        using TcpClient fromA = await ConnectAsync(tunnelA.Address), atGateB = await gateB.AcceptTcpClientAsync();
        using TcpClient fromB = await ConnectAsync(tunnelB.Address), atGateA = await gateA.AcceptTcpClientAsync();
        Assert.Equal("a to b", await CarryAsync(fromA, atGateB, "a to b"));
        Assert.Equal("b to a", await CarryAsync(fromB, atGateA, "b to a"));
        // Data also runs back along the same stream.
        Assert.Equal("back to a", await CarryAsync(atGateB, fromA, "back to a"));
    }

    [AvaloniaFact]
    public async Task TheWindowRunsTheAgentUntilTheLauncherQuits()
    {
        int port = FreePort();
        // The port is set only while the window is built, which is when its agent takes it.
        Environment.SetEnvironmentVariable("SOLMEZO_COOP_PORT", port.ToString());
        var window = new MainWindow();
        Environment.SetEnvironmentVariable("SOLMEZO_COOP_PORT", null);
        window.Show();
        // A window that isn't hosting answers "state\toff".
        Assert.Equal("state\toff\n", await m_http.GetStringAsync($"http://127.0.0.1:{port}/host"));

        window.Close();
        // After the window closes, a request to its agent's port throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => m_http.GetStringAsync($"http://127.0.0.1:{port}/host"));
    }

    /// <summary>An agent on a free port with its own coop folder; its address and folder.</summary>
    private (string Url, string Run) StartAgent(string? run = null, GameFolder? folder = null)
    {
        run ??= TempDir();
        int port = FreePort();
        Environment.SetEnvironmentVariable("HOA_SERVER_RUN", run);
        Environment.SetEnvironmentVariable("SOLMEZO_COOP_PORT", port.ToString());
        var agent = new CoopAgent(folder ?? GameFolder.Find());
        agent.Start();
        m_open.Add(agent);
        // Unset again at once, so the window other tests open keeps its own folder and port.
        Environment.SetEnvironmentVariable("HOA_SERVER_RUN", null);
        Environment.SetEnvironmentVariable("SOLMEZO_COOP_PORT", null);
        return ($"http://127.0.0.1:{port}", run);
    }

    /// <summary>The coop files of a server run in this folder (HOA_SERVER_RUN), as the game's server's side reads them.</summary>
    private static CoopTransfer FilesIn(string run)
    {
        // The variable is set only while the CoopTransfer is built, the same way StartAgent does
        // it for agents.
        Environment.SetEnvironmentVariable("HOA_SERVER_RUN", run);
        var files = new CoopTransfer(GameFolder.Find());
        Environment.SetEnvironmentVariable("HOA_SERVER_RUN", null);
        return files;
    }

    /// <summary>Answers the agent's next ledger.in as the game's server would, and returns it.</summary>
    private static async Task<string> ServeLedgerAsync(string coop, string answer)
    {
        string inbox = Path.Combine(coop, "ledger.in");
        await Until(() => Task.FromResult(File.Exists(inbox)));
        string entries = File.ReadAllText(inbox);
        // Deleting the inbox makes the next call wait for a fresh ledger.in.
        File.Delete(inbox);
        File.WriteAllText(Path.Combine(coop, "ledger.answer"), answer);
        return entries;
    }

    private static async Task<TcpClient> ConnectAsync(string address)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPEndPoint.Parse(address));
        return client;
    }

    /// <summary>Writes the text at one end and reads what arrives at the other within five seconds.</summary>
    private static async Task<string> CarryAsync(TcpClient from, TcpClient to, string text)
    {
        await from.GetStream().WriteAsync(Encoding.ASCII.GetBytes(text));
        var buffer = new byte[64];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // This is a single read of at most 64 bytes, so the text carried must be short and arrive
        // in one piece.
        int read = await to.GetStream().ReadAsync(buffer, timeout.Token);
        return Encoding.ASCII.GetString(buffer, 0, read);
    }

    private static async Task<string> AskGateAsync(CoopGate gate, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, gate.Port);
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(request));
        return await CoopGate.ReadLineAsync(client.GetStream());
    }

    private async Task PostAsync(string agent, string path, string form)
    {
        var reply = await m_http.PostAsync(agent + path, new StringContent(form));
        // A failed post fails the test, with the agent's reply as the message.
        Assert.True(reply.IsSuccessStatusCode, await reply.Content.ReadAsStringAsync());
    }

    private async Task<string> UntilAsync(string agent, string path, Func<string, bool> done)
    {
        string text = "";
        // Keeps the last reply so the one that met the condition is the one returned.
        await Until(async () => done(text = await m_http.GetStringAsync(agent + path)));
        return text;
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        // Each round checks the condition first, then the deadline, then waits 200 ms; twenty
        // seconds without success fails with "timed out".
        for (var stop = DateTime.UtcNow.AddSeconds(20); !await done(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < stop, "timed out");
    }

    private string TempDir()
    {
        string dir = Directory.CreateTempSubdirectory("coop-").FullName;
        m_dirs.Add(dir);
        return dir;
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port, which is released at once so the
        // caller can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

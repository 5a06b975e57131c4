/*
 * Serves a small plain-text HTTP interface on loopback for the launcher's front end and drives two
 * roles behind it. As a guest it asks to join through the lobby and reaches the host over a VPN
 * gate, a relay or the listed address. It then uploads an exported character and pulls the host's
 * ledger once a second into a spool that is applied to the local game. As a host it lists a game,
 * polls for requests, makes a login and token for each accepted guest, and drops guests who go
 * silent, are removed or fail to arrive. Joins are kept in m_joins by the front end's who value
 * and saved to disk, so a restart resumes or finishes them. m_lock guards the host state and the
 * listing cache, and host sessions open only after the previous one has closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNor.Launcher;

/// <summary>
/// Co-op with other players' games. Each player keeps their own character: a
/// guest's character is exported from their own game, copied into the host's
/// game under an account made for them, and what they earn there is carried
/// back to their own game while they play and when they leave.
///
/// This agent listens on localhost for the launcher's front end. It keeps a
/// host's listing in the public lobby and a gate open for guests to arrive
/// by, sends a guest's character over once the host accepts, and ends each
/// join when the game ends, a guest leaves or a guest stops answering.
/// </summary>
internal sealed class CoopAgent : IDisposable
{
    /// <summary>
    /// The loopback port the front end talks to. SOLMEZO_COOP_PORT overrides it in Start.
    /// </summary>
    const int DefaultAgentPort = 3727;
    /// <summary>
    /// The TCP port the host's gate listens on when SOLMEZO_COOP_GATE_PORT isn't set.
    /// </summary>
    const int DefaultGatePort = 3725;
    /// <summary>
    /// Cap on one front-end request, 16384 bytes. Reading stops there, and a larger Content-Length
    /// is clamped to it.
    /// </summary>
    const int RequestLimit = 16 * 1024;

    readonly GameFolder m_folder;
    readonly CoopAccounts m_accounts;
    readonly CoopTransfer m_transfer;
    /// <summary>
    /// Cancelled by Dispose. It ends the accept loop, the spool loop, ask polling and the host
    /// loop.
    /// </summary>
    private readonly CancellationTokenSource m_stop = new();
    /// <summary>
    /// Joins keyed by the front end's who value. AskAsync replaces an entry, CancelAsk, Leave and
    /// LeaveAllAsync remove entries, and ResumeSavedJoins refills the map at start.
    /// </summary>
    private readonly ConcurrentDictionary<string, JoinState> m_joins = new();
    /// <summary>
    /// Guards m_host, each host's Members, Requests and Answered, and the three listing fields
    /// below.
    /// </summary>
    private readonly object m_lock = new();
    /// <summary>
    /// The latest host close. StartHosting hands it to OpenHostAsync so a new gate opens only after
    /// the old one has shut, and Dispose waits on it.
    /// </summary>
    private Task m_closing = Task.CompletedTask;
    /// <summary>
    /// The last listing from the lobby, one dictionary per game with the keys Lobbies writes out.
    /// It is kept when a refresh fails.
    /// </summary>
    private List<Dictionary<string, string>> m_list = new();
    /// <summary>
    /// When the listing was last refreshed or last failed. MinValue means no refresh has finished
    /// yet, which Lobbies reports as loading.
    /// </summary>
    private DateTime m_listAt = DateTime.MinValue;
    private string m_listError = "";
    /// <summary>
    /// One player in the hosted game. The host's own entry, added by StartHosting, has no Token or
    /// GuestUser, and that is how guest-only code skips it.
    /// </summary>
    private sealed class Member
    {
        public string Name;
        public string Class;
        public string Mastery;
        public string Token;
        public string GuestUser;
        public string CharacterName;
        /// <summary>
        /// Set once the guest's character has been imported. Until then DropSilentGuests judges the
        /// member by AcceptedAt, and afterwards by silence at the gate.
        /// </summary>
        public bool Uploaded;
        public DateTime AcceptedAt = DateTime.UtcNow;
    }
    /// <summary>
    /// A pending join request as the lobby lists it. Every field is text and goes to the front end
    /// unchanged.
    /// </summary>
    private sealed class Request
    {
        public string Ask, Name, Class, Race, Mastery, Best, Seconds;
        /// <summary>
        /// The guest's relay end point as text, empty when they have none. AnswerAsync opens a
        /// relay only when it parses.
        /// </summary>
        public string Punch;
    }
    /// <summary>
    /// One hosting session, from StartHosting until CloseHostAsync. A replacement session gets a
    /// fresh object, so a late task of an old session can't touch the new one.
    /// </summary>
    private sealed class HostState
    {
        /// <summary>
        /// The lobby's id and secret for this listing, null until RegisterAsync first succeeds.
        /// Later registrations send them back to keep the same listing.
        /// </summary>
        public string Id, Secret;
        public Dictionary<string, string> Settings;
        public CoopGate Gate;
        public CoopPorts Ports;
        public CoopPunch Punch;
        /// <summary>
        /// starting until the first registration succeeds, then hosting, or error once Fail runs.
        /// </summary>
        public string State = "starting";
        public string Message = "";
        /// <summary>
        /// HostStatus shows Warning first, then Notice, then Message, so a lobby outage hides an
        /// answering failure and both hide the mode message.
        /// </summary>
        public string Warning = "";
        public string Notice = "";
        public string Code = "";
        /// <summary>
        /// The SettingsText sent with the last heartbeat. When the current text differs,
        /// HostLoopAsync sends another heartbeat.
        /// </summary>
        public string SentSettings = "";
        public string Mode = "";
        public List<Member> Members = new();
        public List<Request> Requests = new();
        /// <summary>
        /// Ask ids already answered, so a request the lobby still lists is neither shown nor
        /// answered again.
        /// </summary>
        public HashSet<string> Answered = new();
        /// <summary>
        /// Cancelled by CloseHostAsync. The opening steps and the host loop check it.
        /// </summary>
        public readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// The running OpenHostAsync task, which CloseHostAsync awaits before it tears anything
        /// down.
        /// </summary>
        public Task Opening = Task.CompletedTask;
    }
    /// <summary>
    /// One attempt to play in another player's game, from the ask until the character is home.
    /// State runs through asking, waiting, transferring, accepted, joined, returning and home, or
    /// stops at error, declined, ended or cancelled.
    /// </summary>
    private sealed class JoinState
    {
        /// <summary>
        /// True when the character went over a direct or VPN address rather than the relay. Only
        /// such joins carry on after a restart.
        /// </summary>
        public bool Direct;
        /// <summary>
        /// Consecutive HOA1 NO answers from the gate. Any ledger pull that gets DATA resets it.
        /// </summary>
        public int Refusals;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked, so only one path finishes the join and
        /// SaveJoin stops writing once the ending has begun.
        /// </summary>
        public int Ending;
        public string Ask;
        public string OwnGuid;
        /// <summary>
        /// Stops the running ledger loop. Each StartLedgerLoop replaces it.
        /// </summary>
        public CancellationTokenSource LedgerStop;
        /// <summary>
        /// Set by Rejoin and cleared by Entered. It goes to the front end in the joined line.
        /// </summary>
        public bool EnterOnLogin;
        /// <summary>
        /// The highest ledger entry applied here. It is sent to the host as the point to read
        /// after, and saved with the join.
        /// </summary>
        public long LedgerSeq;
        /// <summary>
        /// The last ledger error that was logged, so a failure that repeats every second is logged
        /// once.
        /// </summary>
        public string LedgerProblem;
        public int RejoinTries;
        public bool Removed;
        public bool Cancelled;
        public CoopPunch Punch;
        public CoopTunnel Tunnel;
        public string Who = "";
        public string State = "asking";
        public string Message = "";
        /// <summary>
        /// Reset when the lobby takes the ask, so the answer wait counts from then.
        /// </summary>
        public DateTime AskedAt = DateTime.UtcNow;
        /// <summary>
        /// Updated on every answered ledger pull. HostSilenceLimit counts from here.
        /// </summary>
        public DateTime LastContact = DateTime.UtcNow;
        public DateTime RejoinSince = DateTime.UtcNow;
        public string Seconds = "";
        public string Lobby = "";
        public string Address = "";
        public string Token = "";
        public string User = "";
        public string Password = "";
        public string OwnAccount = "";
        public string OwnName = "";

        /// <summary>Closes the relay to the host, if there is one.</summary>
        public void EndNetwork()
        {
            // The tunnel is disposed before the relay it runs over. Both fields are then cleared,
            // so a second call does nothing.
            Tunnel?.Dispose();
            Punch?.Dispose();
            Tunnel = null;
            Punch = null;
        }
    }
    /// <summary>
    /// A failure whose message is meant for the player. The front end gets it with status 400, and
    /// lobby connection problems are turned into one.
    /// </summary>
    private sealed class CoopError : Exception
    {
        public CoopError(string message) : base(message) { }
    }
    /// <summary>
    /// The lobby answered with an error status. Callers branch on Status, such as 404 for a
    /// forgotten listing or expired ask, and on Message.
    /// </summary>
    private sealed class LobbyRefusal : Exception
    {
        public int Status { get; }
        public JsonNode Body { get; }

        public LobbyRefusal(int status, string message, JsonNode body) : base(message)
        {
            Status = status;
            Body = body;
        }
    }

    /// <summary>
    /// Five HOA1 NO answers in a row end a join as gone. Fewer only fail that round.
    /// </summary>
    const int RefusalsBeforeEnd = 5;
    /// <summary>
    /// Sent to the lobby with every ask and every registration.
    /// </summary>
    const int CoopProtocol = 2;
    private TcpListener m_listener;
    private HostState m_host;
    private bool m_refreshingList;

    /// <summary>
    /// Shown when no route to the host works, whether a failed relay, a failed dial or a network
    /// error on the gate.
    /// </summary>
    private const string HostUnreachable = "Couldn't connect to the host. Their router doesn't accept direct connections, and the backup connection between your two networks failed too. The host can forward TCP port 3725, you can host the game yourself if your port is forwarded, or you can both join the same VPN, such as Radmin VPN, ZeroTier or Hamachi.";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ListMaxAge = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LobbyTimeout = TimeSpan.FromSeconds(8);
    private static readonly string LobbyUrl = ResolveLobbyUrl();
    private static readonly HttpClient LobbyClient = CreateLobbyClient();
    private static readonly TimeSpan LedgerInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A guest who has uploaded but hasn't been seen at the gate for this long is dropped by
    /// DropSilentGuests.
    /// </summary>
    private static readonly TimeSpan GuestSilenceLimit = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long TellHostLeavingAsync waits for the host's reply to a leave.
    /// </summary>
    private static readonly TimeSpan LeaveWait = TimeSpan.FromSeconds(25);
    /// <summary>
    /// A join whose ledger pulls haven't been answered for this long ends as silent.
    /// </summary>
    private static readonly TimeSpan HostSilenceLimit = TimeSpan.FromMinutes(3);
    /// <summary>
    /// An accepted guest who hasn't uploaded within this time is dropped.
    /// </summary>
    private static readonly TimeSpan AdmissionLimit = TimeSpan.FromSeconds(90);
    /// <summary>
    /// After the host confirms a leave, ReturnCharacterAsync keeps pulling the ledger until it ends
    /// or this time runs out.
    /// </summary>
    private static readonly TimeSpan FinalPullWait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long closing a host waits for guests to drain their ledgers at the gate.
    /// </summary>
    private static readonly TimeSpan DrainCap = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Added to the lobby's answer time before the guest gives up on its own clock.
    /// </summary>
    private static readonly TimeSpan AskGrace = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LobbyQuietLimit = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan SpoolRetry = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan VpnPingWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Matched case-insensitively against adapter names and descriptions by VpnAddresses.
    /// </summary>
    private static readonly string[] VpnAdapterWords =
        { "Radmin", "Hamachi", "ZeroTier", "Tailscale", "WireGuard", "OpenVPN", "TAP-Windows", "Wintun" };

    // Where the agent writes its record of each step, so a failed join can be
    // traced after the fact. Null until an agent is created, so a stray call
    // logs to the console only.
    private static GameFolder s_logFolder;

    /// <summary>One line to the console and, once an agent exists, to the
    /// launcher's log.</summary>
    private static void Log(string text)
    {
        Console.Error.WriteLine(text);
        if (s_logFolder != null) LauncherLog.Write(s_logFolder, text);
    }

    public CoopAgent(GameFolder folder)
    {
        m_folder = folder;
        // Log is static, so the folder is held statically. The most recently created agent's
        // folder is the one written to.
        s_logFolder = folder;
        m_accounts = new CoopAccounts(folder);
        m_transfer = new CoopTransfer(folder);
    }

    /// <summary>True while a game is being hosted here.</summary>
    public bool IsHosting
    {
        // The pattern is false both when there is no host and when the host is still starting or
        // has failed.
        get { lock (m_lock) return m_host is { State: "hosting" }; }
    }

    /// <summary>A line about the hosted game for a report: its name, how many
    /// players are in it and the code. Never a password.</summary>
    public string Describe()
    {
        lock (m_lock)
        {
            // Max falls back to 4 when the form didn't set it, the same default RegisterAsync
            // uses.
            if (m_host is not { State: "hosting" }) return "";
            return $"Hosting \"{m_host.Settings.GetValueOrDefault("name")}\": {m_host.Members.Count}" +
                   $" of {m_host.Settings.GetValueOrDefault("max", "4")} players, code {m_host.Code}";
        }
    }

    public void Start()
    {
        // Only loopback is bound, so only this machine reaches the front-end interface.
        m_listener = new TcpListener(IPAddress.Loopback, Port("SOLMEZO_COOP_PORT", DefaultAgentPort));
        m_listener.Start();
        // Saved joins are picked up before any request is accepted, so the first status call
        // already sees a resumed join.
        ResumeSavedJoins();
        // Neither loop is awaited. Both run until m_stop is cancelled.
        AcceptLoopAsync();
        SpoolLoopAsync();
    }

    public void Dispose()
    {
        // Cancelling first stops the loops. Stopping the listener then ends the pending accept.
        m_stop.Cancel();
        m_listener?.Stop();
        // Waits at most 40 seconds. A longer close keeps running unwatched, and any error is
        // dropped.
        try { CloseCurrentHost().Wait(TimeSpan.FromSeconds(40)); } catch (Exception) { }
    }

    /// <summary>
    /// The address of the public lobby: the environment variable when it's set,
    /// otherwise the one the build carries. Empty when there is none.
    /// </summary>
    private static string ResolveLobbyUrl()
    {
        string env = Environment.GetEnvironmentVariable("SOLMEZO_LOBBY_URL");
        // The trailing slash is trimmed because every path appended later starts with '/', so no
        // double slash appears.
        if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');
        // The build carries the address as an AssemblyMetadata entry with the key LobbyUrl.
        var attrs = typeof(CoopAgent).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).Cast<AssemblyMetadataAttribute>();
        return (attrs.FirstOrDefault(a => a.Key == "LobbyUrl")?.Value ?? "")
            .TrimEnd('/');
    }

    private static int Port(string variable, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(variable), out int port) ? port : fallback;

    /// <summary>
    /// Read on each use, with "dev" when there is no version file. It travels with listings, asks
    /// and registrations.
    /// </summary>
    private string Version => File.Exists(m_folder.VersionFile) ? File.ReadAllText(m_folder.VersionFile).Trim() : "dev";

    // ---------------------------------------------------------------- front end

    private async Task AcceptLoopAsync()
    {
        while (!m_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await m_listener.AcceptTcpClientAsync(m_stop.Token); }
            catch (Exception) { if (m_stop.IsCancellationRequested) break; continue; }
            // Not awaited, so a slow client doesn't hold up the next accept.
            ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            // Sits outside the try because ReadRequestAsync catches its own errors and returns a
            // null method instead.
            var (method, path, query, form) = await ReadRequestAsync(stream);

            int status = 200;
            string body;
            try
            {
                // A null method covers timeouts, connections closed early and malformed request
                // lines.
                if (method == null) throw new CoopError("Invalid request.");
                body = await RouteAsync(method, path, query, form);
            }
            catch (CoopError error)
            {
                // A CoopError carries a message meant for the player and answers 400. Anything
                // else answers 500. Both messages pass through CoopText.Localize.
                status = 400;
                body = CoopText.Localize(error.Message);
            }
            catch (Exception error)
            {
                status = 500;
                body = CoopText.Localize(error.Message);
            }

            byte[] content = Encoding.UTF8.GetBytes(body);
            // HTTP/1.0 with an explicit length. The client is disposed right after, so each
            // request uses its own connection.
            byte[] head = Encoding.ASCII.GetBytes(
                $"HTTP/1.0 {status} {(status == 200 ? "OK" : "Error")}\r\n" +
                $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {content.Length}\r\n\r\n");
            try
            {
                await stream.WriteAsync(head);
                await stream.WriteAsync(content);
            }
            catch (Exception) { }
        }
    }

    /// <summary>Reads one request and splits it into its method, path, query
    /// string and form body. Null when the client sends nothing usable.</summary>
    private static async Task<(string Method, string Path, Dictionary<string, string> Query, Dictionary<string, string> Form)>
        ReadRequestAsync(NetworkStream stream)
    {
        // The whole request, head and body, must arrive within three seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var raw = new List<byte>();
        byte[] chunk = new byte[4096];
        int headEnd = -1;
        try
        {
            // Reading stops at the size limit, at end of stream or once the body is complete.
            while (raw.Count < RequestLimit)
            {
                int count = await stream.ReadAsync(chunk, timeout.Token);
                if (count == 0) break;
                raw.AddRange(chunk.Take(count));
                // Once the blank line is found it isn't searched for again. From then on the
                // head's Content-Length decides when the body is complete.
                if (headEnd < 0) headEnd = IndexOfBlankLine(raw);
                if (headEnd >= 0)
                {
                    int length = ContentLength(Encoding.ASCII.GetString(raw.ToArray(), 0, headEnd));
                    // headEnd plus 4 skips the blank line itself. Example: a 100-byte head with
                    // Content-Length 20 is complete at 124 bytes.
                    if (raw.Count >= headEnd + 4 + length) break;
                }
            }
        }
        catch (Exception) { return (null, null, null, null); }
        // A request with no blank line within the limit, or before the client closed, is unusable.
        if (headEnd < 0) return (null, null, null, null);

        string head = Encoding.ASCII.GetString(raw.ToArray(), 0, headEnd);
        // The body is everything after the blank line, whatever Content-Length said.
        string body = Encoding.UTF8.GetString(raw.ToArray(), headEnd + 4, raw.Count - headEnd - 4);
        string[] line = head.Split("\r\n")[0].Split(' ');
        if (line.Length < 2) return (null, null, null, null);
        // Split at the first '?' only. The query and the body are then parsed the same way.
        var target = line[1].Split('?', 2);
        return (line[0], target[0], ParseForm(target.Length > 1 ? target[1] : ""), ParseForm(body));
    }

    private static int IndexOfBlankLine(List<byte> raw)
    {
        // The condition i + 3 < Count keeps all four compared bytes in range.
        for (int i = 0; i + 3 < raw.Count; i++)
            if (raw[i] == '\r' && raw[i + 1] == '\n' && raw[i + 2] == '\r' && raw[i + 3] == '\n') return i;
        return -1;
    }

    private static int ContentLength(string head)
    {
        foreach (string line in head.Split("\r\n"))
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(line.Substring(15).Trim(), out int length)) return Math.Min(length, RequestLimit);
        // No header, or one that doesn't parse, means no body.
        return 0;
    }

    private static Dictionary<string, string> ParseForm(string text)
    {
        var form = new Dictionary<string, string>();
        // Empty pairs, as in "a=1&&b=2", are skipped. A key without '=' maps to an empty value,
        // and a repeated key keeps its last value.
        foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            // '+' becomes a space before unescaping, so an escaped %2B still comes out as '+'.
            form[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] =
                parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
        }
        return form;
    }

    /// <summary>
    /// Tabs and line breaks become spaces, so a value can't split a field or a line. Null becomes
    /// empty.
    /// </summary>
    private static string Clean(string value) => (value ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>
    /// One tab-separated record per line, the shape of every front-end answer. For example,
    /// Line("state", "waiting", "Game", "30") gives the four fields separated by tabs and ending in
    /// a newline.
    /// </summary>
    private static string Line(params string[] fields) => string.Join('\t', fields.Select(Clean)) + "\n";

    private Task<string> RouteAsync(string method, string path, Dictionary<string, string> query, Dictionary<string, string> form)
    {
        // who names the front end's player and is the key for joins. A missing who is the empty
        // string.
        string who = query.GetValueOrDefault("who", "");
        // Every route answers without waiting on the lobby. Even /ask returns as soon as the join
        // is recorded.
        return (method, path) switch
        {
            ("GET", "/lobbies") => Task.FromResult(Lobbies()),
            ("POST", "/ask") => AskAsync(who, form),
            ("GET", "/join") => Task.FromResult(JoinStatus(who)),
            ("POST", "/join/cancel") => Task.FromResult(CancelAsk(who)),
            ("POST", "/join/done") => Task.FromResult(MarkJoined(who)),
            ("POST", "/join/leave") => Task.FromResult(Leave(who)),
            ("POST", "/join/removed") => Task.FromResult(MarkRemoved()),
            ("POST", "/join/rejoin") => Task.FromResult(Rejoin(who)),
            ("POST", "/join/entered") => Task.FromResult(Entered(who)),
            ("POST", "/host") => Task.FromResult(StartHosting(form)),
            ("GET", "/host") => Task.FromResult(HostStatus()),
            ("POST", "/host/answer") => Task.FromResult(Answer(form.GetValueOrDefault("ask", ""), form.GetValueOrDefault("accept") == "1")),
            ("POST", "/host/stop") => Task.FromResult(StopHosting()),
            _ => throw new CoopError("Unknown request."),
        };
    }

    /// <summary>Refuses everything when the build has no lobby to talk to.</summary>
    private void RequireLobby()
    {
        if (LobbyUrl.Length == 0) throw new CoopError("Co-op isn't available in this build.");
    }

    /// <summary>One request to the public lobby. Every call has its own deadline,
    /// so a lobby that stops answering costs an error and a retry, not a request
    /// the launcher waits on for ever.</summary>
    private async Task<JsonNode> LobbyAsync(HttpMethod method, string path, JsonObject body = null)
    {
        // Checked on every call, so a build without a lobby fails each route that needs one with
        // the same message.
        RequireLobby();
        // The client's own timeout is infinite, so this token is the only deadline.
        using var timeout = new CancellationTokenSource(LobbyTimeout);
        using var request = new HttpRequestMessage(method, LobbyUrl + path);
        if (body != null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try { response = await LobbyClient.SendAsync(request, timeout.Token); }
        catch (Exception) { throw new CoopError("Can't connect to the co-op service. Try again later."); }
        using (response)
        {
            // The body is parsed before the status is checked. An error reply that isn't JSON,
            // including an empty one, therefore reports an invalid response rather than a refusal.
            string text = await response.Content.ReadAsStringAsync();
            JsonNode answer;
            try { answer = JsonNode.Parse(text); }
            catch (Exception) { throw new CoopError("The co-op service sent an invalid response."); }
            // The refusal's message is the lobby's "error" field when there is one.
            if (!response.IsSuccessStatusCode)
                throw new LobbyRefusal((int)response.StatusCode,
                    answer?["error"]?.GetValue<string>() ?? "The co-op service refused the request.", answer);
            return answer;
        }
    }

    private static HttpClient CreateLobbyClient()
    {
        HttpClient client = new(new SocketsHttpHandler
        {
            ConnectCallback = ConnectPreferringIPv4Async,
        }) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalteNorLauncher");
        return client;
    }

    /// <summary>Connects to the lobby trying its IPv4 addresses before its IPv6
    /// ones, so a machine whose IPv6 doesn't work still reaches it. Each address
    /// is tried in turn until one connects; the last failure is thrown when
    /// none does.</summary>
    internal static async ValueTask<Stream> ConnectPreferringIPv4Async(
        SocketsHttpConnectionContext context, CancellationToken cancel)
    {
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancel);
        // Thrown as it stands when DNS returns no addresses.
        Exception failure = new SocketException((int)SocketError.HostNotFound);
        // OrderBy is stable, so the IPv4 addresses come first in the resolver's order, followed by
        // the IPv6 ones in theirs.
        foreach (IPAddress address in addresses.OrderBy(
            a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            { NoDelay = true };
            try
            {
                await socket.ConnectAsync(address, context.DnsEndPoint.Port, cancel);
                // The stream owns the socket, so disposing the stream closes it.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception error)
            {
                socket.Dispose();
                failure = error;
                // A cancelled connect stops the walk instead of trying the remaining addresses.
                if (cancel.IsCancellationRequested) break;
            }
        }
        throw failure;
    }

    /// <summary>This player's side of getting through the router between two
    /// home networks, and null when it can't be had. The host might still be
    /// reached by port forwarding or over a VPN; this only adds another way
    /// through.</summary>
    private async Task<CoopPunch> StartPunchAsync()
    {
        try
        {
            // The lobby names where the relay should meet. Any failure, including a build with no
            // lobby, gives null, and the join or host goes on without a relay.
            JsonNode answer = await LobbyAsync(HttpMethod.Get, "/punch");
            return await CoopPunch.StartAsync(answer["address"]?.ToString());
        }
        catch (Exception) { return null; }
    }

    /// <summary>True for the ranges VPN services commonly hand out.</summary>
    private static bool IsVpnRange(IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        // && binds tighter than ||. This matches a first byte of 25 or 26, or a first byte of 100
        // with a second byte from 64 to 127 (top two bits 01). Callers pass IPv4 addresses only,
        // so there are always four bytes.
        return b[0] == 25 || b[0] == 26 || b[0] == 100 && (b[1] & 192) == 64;
    }

    /// <summary>This machine's IPv4 addresses on VPN networks: those on an
    /// adapter named after a VPN, and those in a VPN range. At most four.</summary>
    private static List<string> VpnAddresses()
    {
        var addresses = new List<string>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                // An adapter named after a VPN has all its IPv4 addresses taken. On other adapters
                // only addresses in a VPN range count.
                bool named = VpnAdapterWords.Any(word => adapter.Description.Contains(word, StringComparison.OrdinalIgnoreCase)
                    || adapter.Name.Contains(word, StringComparison.OrdinalIgnoreCase));
                foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address)
                        && (named || IsVpnRange(address.Address)))
                        addresses.Add(address.Address.ToString());
            }
        }
        catch (NetworkInformationException) { }
        // Distinct runs before Take, so duplicates don't use up the four places.
        return addresses.Distinct().Take(4).ToList();
    }

    /// <summary>The first of the host's VPN addresses whose gate answers, when
    /// this machine is on a VPN as well. Null when none answers.</summary>
    private static async Task<string> FirstVpnGateAsync(JsonNode details)
    {
        // Each of these checks returns null, and the caller then tries the relay.
        if (details?["vpn"] is not JsonArray gates || gates.Count == 0)
            return null;
        // Without a VPN address here, the host's VPN addresses aren't tried.
        if (VpnAddresses().Count == 0)
            return null;
        if (!int.TryParse(details?["vpn_port"]?.ToString(), out int port) || port <= 0)
            return null;
        // Every address that parses is pinged at once. Text that isn't an IP address is skipped.
        var tries = gates
            .Select(node => node?.ToString())
            .Where(text => IPAddress.TryParse(text, out _))
            .Select(text => PingGateAsync(text, port))
            .ToList();
        while (tries.Count > 0)
        {
            // Results are taken in the order they finish, so the fastest gate to answer wins.
            // Example: if the second address answers in 40 ms while the first is still connecting,
            // the second is returned and the first ping runs out on its own deadline.
            Task<string> first = await Task.WhenAny(tries);
            tries.Remove(first);
            // Result doesn't block here because WhenAny returned a finished task, and
            // PingGateAsync catches its own errors.
            if (first.Result != null) return first.Result;
        }
        return null;
    }

    private static async Task<string> PingGateAsync(string address, int port)
    {
        try
        {
            // IPv4 only, matching the addresses VpnAddresses collects.
            using var client = new TcpClient(AddressFamily.InterNetwork);
            using var timeout = new CancellationTokenSource(VpnPingWait);
            await client.ConnectAsync(address, port, timeout.Token);
            NetworkStream stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HOA1 PING\n"), timeout.Token);
            // The reply gets its own deadline of the same length, separate from the connect.
            string answer = await CoopGate.ReadLineAsync(stream, VpnPingWait);
            // Anything but the exact PONG line counts as no answer. A winner comes back as
            // address:port, the form DialHostAsync splits.
            return answer == "HOA1 PONG" ? $"{address}:{port}" : null;
        }
        catch (Exception) { return null; }
    }

    private static string LocalAddress()
    {
        // A connected UDP socket reveals which address the system routes with,
        // without sending a packet.
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends nothing; the address (SOLMEZO_ROUTE_ADDRESS when set)
            // only picks the route for the local address.
            socket.Connect(Environment.GetEnvironmentVariable("SOLMEZO_ROUTE_ADDRESS") is { Length: > 0 } route ? route : "1.1.1.1", 53);
            // Empty when the system has no route at all.
            return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
        }
        catch (SocketException) { return ""; }
    }

    // ------------------------------------------------------------- lobby calls

    /// <summary>The listing as the remembered lines, refreshed in the background
    /// when it's older than a few seconds. Only one refresh runs at a time, so
    /// the refreshes never stack.</summary>
    private string Lobbies()
    {
        bool refresh;
        lock (m_lock)
        {
            // m_refreshingList and the age check sit under one lock, so two requests at the same moment
            // start only one refresh.
            refresh = !m_refreshingList && DateTime.UtcNow - m_listAt > ListMaxAge;
            if (refresh) m_refreshingList = true;
        }
        // Not awaited. This request answers with the current list, and a later request sees the
        // refreshed one.
        if (refresh) RefreshListAsync();

        var text = new StringBuilder();
        lock (m_lock)
        {
            // The front end sees loading only before any refresh has finished and while there is
            // no error.
            if (m_listAt == DateTime.MinValue && m_listError.Length == 0)
                text.Append(Line("loading"));
            // An error line comes before the last good list, which stays on show.
            if (m_listError.Length > 0) text.Append(Line("error", m_listError));
            foreach (var lobby in m_list)
                text.Append(Line("lobby", lobby["id"], lobby["name"], lobby["host"], lobby["host_class"],
                    lobby["classes"], lobby["difficulty"], lobby["players"], lobby["max"], lobby["locked"], lobby["mastery_limit"],
                    lobby["members"], lobby["same_class"], lobby["min_mythic"], lobby["pause"], lobby["xp"], lobby["playing"], lobby["lan"]));
        }
        return text.ToString();
    }

    private async Task RefreshListAsync()
    {
        try
        {
            // The version goes in the query string, escaped.
            JsonNode answer = await LobbyAsync(HttpMethod.Get, "/lobbies?version=" + Uri.EscapeDataString(Version));
            var list = new List<Dictionary<string, string>>();
            foreach (var node in answer["lobbies"]?.AsArray() ?? new JsonArray())
            {
                // Each member becomes name:class:mastery, and members are joined with ';'. Two
                // members give "A:Mage:3;B:Rogue:0".
                string members = string.Join(';', (node["members"]?.AsArray() ?? new JsonArray())
                    .Select(m => $"{m?["name"]}:{m?["class"]}:{m?["mastery"]}"));
                list.Add(new Dictionary<string, string>
                {
                    ["id"] = node["id"]?.ToString() ?? "", ["name"] = node["name"]?.ToString() ?? "",
                    ["host"] = node["host"]?.ToString() ?? "", ["host_class"] = node["host_class"]?.ToString() ?? "",
                    ["classes"] = string.Join(",", (node["classes"]?.AsArray() ?? new JsonArray()).Select(c => c?.ToString())),
                    ["difficulty"] = node["difficulty"]?.ToString() ?? "", ["players"] = node["players"]?.ToString() ?? "1",
                    ["max"] = node["max"]?.ToString() ?? "4",
                    ["locked"] = node["locked"]?.GetValue<bool>() == true ? "1" : "0",
                    ["mastery_limit"] = node["mastery_limit"]?.ToString() ?? "0", ["members"] = members,
                    ["same_class"] = node["same_class"]?.GetValue<bool>() == true ? "1" : "0",
                    ["min_mythic"] = node["min_mythic"]?.ToString() ?? "0",
                    ["pause"] = node["pause"]?.GetValue<bool>() == false ? "0" : "1",
                    ["xp"] = node["xp"]?.GetValue<bool>() == false ? "0" : "1",
                    ["playing"] = node["playing"]?.ToString() ?? "",
                    ["lan"] = node["lan"]?.GetValue<bool>() == true ? "1" : "0",
                });
            }
            // The list is swapped in whole, and clearing the error marks the refresh as good.
            lock (m_lock) { m_list = list; m_listError = ""; m_listAt = DateTime.UtcNow; }
        }
        catch (Exception error) { lock (m_lock) { m_listError = error.Message; m_listAt = DateTime.UtcNow; } }
        finally { lock (m_lock) m_refreshingList = false; }
    }

    private async Task RequireRegularAccountAsync(Dictionary<string, string> form, string doing)
    {
        if (Environment.GetEnvironmentVariable("SOLMEZO_COOP_ALLOW_GM") == "1") return;
        // The check is on the account named in the front end's form, not on the character.
        if (await m_accounts.IsGameMasterAsync(form.GetValueOrDefault("account", "")))
            throw new CoopError($"{doing} only works on a regular account. This account is a game master account.");
    }

    // ---------------------------------------------------------- joining a game

    private Task<string> AskAsync(string who, Dictionary<string, string> form)
    {
        if (m_joins.TryGetValue(who, out var existing))
        {
            // A join that may still have a character at the host can't be replaced.
            if (existing.State == "accepted" || existing.State == "joined" || existing.State == "returning"
                || existing.State == "transferring")
                throw new CoopError("You're still in a co-op game. Leave it first.");
            // A join already home but with ledger entries still unapplied blocks a new one until
            // the spool is empty.
            if (existing.State == "home" && m_transfer.ReadSpool(who).Length > 0)
                throw new CoopError("Your last co-op rewards are still being saved. Try again in a moment.");
            // Any earlier ask for this player is withdrawn, at the lobby too when it was waiting.
            CancelAsk(who);
        }
        var join = new JoinState
        {
            Who = who,
            OwnAccount = form.GetValueOrDefault("account", ""),
            OwnName = form.GetValueOrDefault("name", ""),
        };
        // Stored before the lobby is contacted, so a cancel that arrives first still finds the
        // join.
        m_joins[who] = join;
        // Not awaited. The front end gets asking at once and polls /join for progress.
        SendAskAsync(join, form);
        return Task.FromResult(JoinStatus(who));
    }

    private async Task SendAskAsync(JoinState join, Dictionary<string, string> form)
    {
        // Everything the host sees about the player, taken straight from the front end's form.
        var body = new JsonObject
        {
            ["id"] = form.GetValueOrDefault("id", ""), ["code"] = form.GetValueOrDefault("code", ""),
            ["password"] = form.GetValueOrDefault("password", ""),
            ["name"] = form.GetValueOrDefault("name", ""), ["class"] = form.GetValueOrDefault("class", ""),
            ["race"] = form.GetValueOrDefault("race", ""), ["mastery"] = form.GetValueOrDefault("mastery", "0"),
            ["best"] = form.GetValueOrDefault("best", "0"), ["version"] = Version, ["protocol"] = CoopProtocol,
        };
        try
        {
            await RequireRegularAccountAsync(form, "Joining a co-op game");
            // Started before asking so the host receives the guest's relay end point with the
            // request.
            CoopPunch punch = await StartPunchAsync();
            // A cancel made while the relay was starting closes the relay, and the ask is never
            // sent.
            if (join.Cancelled) { punch?.Dispose(); return; }
            join.Punch = punch;
            body["punch"] = punch?.PublicEndPoint?.ToString() ?? "";
            JsonNode answer = await LobbyAsync(HttpMethod.Post, "/ask", body);
            // Recorded before the check below so a cancelled ask can still be closed at the lobby.
            join.Ask = answer["ask"]?.ToString();
            if (join.Cancelled)
            {
                join.EndNetwork();
                await CancelAtLobbyAsync(join);
                return;
            }
            // The lobby's seconds become the countdown shown to the player, 30 when absent.
            join.Seconds = answer["seconds"]?.ToString() ?? "30";
            join.Lobby = answer["lobby"]?["name"]?.ToString() ?? "";
            join.AskedAt = DateTime.UtcNow;
            join.State = "waiting";
            // Not awaited. The poll carries the join from here.
            PollAskAsync(join);
        }
        catch (Exception error) { FailJoin(join, JoinFailureText(error), "error"); }
    }

    /// <summary>Closes an ask at the lobby so the host isn't asked about a player
    /// who's gone. Best effort.</summary>
    private async Task CancelAtLobbyAsync(JoinState join)
    {
        // Nothing to close when the lobby never took the ask.
        if (join.Ask == null) return;
        try { await LobbyAsync(HttpMethod.Post, "/ask/cancel", new JsonObject { ["ask"] = join.Ask }); }
        catch (Exception) { }
    }

    /// <summary>A plain sentence about why joining failed.</summary>
    private static string JoinFailureText(Exception error) =>
        error switch
        {
            OperationCanceledException => "Couldn't reach the host. Try again.",
            IOException or SocketException => "Lost connection to the host. Try again.",
            _ => error.Message,
        };

    /// <summary>Ends a join that didn't work, in one place: the reason is written
    /// to the record first, so whoever looks at the log sees why a join ended
    /// rather than just that it did.</summary>
    private static void FailJoin(JoinState join, string message, string state = "error")
    {
        Log("Co-op: joining ended (" + state + "): " + message);
        // The relay is closed before the state changes, so a join the front end sees as ended
        // holds no network.
        join.EndNetwork();
        join.Message = message;
        join.State = state;
    }

    private async Task PollAskAsync(JoinState join)
    {
        // The wait the player sees runs from when the lobby took the ask, so the
        // request dies on this side's clock as well as the lobby's. And a lobby
        // that goes quiet under the whole wait ends the join with that said.
        DateTime lastHeard = DateTime.UtcNow;
        // Example: if the lobby gives 45 seconds, this side gives up after 75.
        TimeSpan answerWait = TimeSpan.FromSeconds(int.TryParse(join.Seconds, out int s) ? s : 30) + AskGrace;
        while (join.State == "waiting" && !join.Cancelled && !m_stop.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            // Rechecked after the delay, since a cancel or another path may have moved the join on
            // meanwhile.
            if (join.State != "waiting" || join.Cancelled) return;
            // lastHeard moves only on a successful reply, so 60 seconds of failed polls end the
            // join.
            if (DateTime.UtcNow - lastHeard > LobbyQuietLimit)
            {
                FailJoin(join, "Can't connect to the co-op service. Try again later.");
                return;
            }
            if (DateTime.UtcNow - join.AskedAt > answerWait)
            {
                FailJoin(join, "The host didn't respond.", "ended");
                CancelAtLobbyAsync(join);   // so the host can't accept a join that's already over
                return;
            }
            JsonNode answer;
            try { answer = await LobbyAsync(HttpMethod.Post, "/ask/state", new JsonObject { ["ask"] = join.Ask }); lastHeard = DateTime.UtcNow; }
            catch (LobbyRefusal refusal) when (refusal.Status == 404)
            {
                FailJoin(join, "The join request expired. Ask again.", "ended"); break;
            }
            catch (Exception) { continue; }   // try again on the next round
            // A reply without a state is treated as gone.
            string state = answer["state"]?.ToString() ?? "gone";
            // AcceptedAsync is awaited, so polling ends only once the character has been sent or
            // the join has failed.
            if (state == "accepted") { await AcceptedAsync(join, answer["join"]); return; }
            if (state != "waiting")
            {
                // A declined ask shows the host's reason, which may be empty. expired and gone
                // have fixed text, and any other state has none.
                FailJoin(join, state switch
                {
                    "declined" => answer["reason"]?.ToString() ?? "",
                    "expired" => "The host didn't respond.",
                    "gone" => "The host closed the lobby.",
                    _ => "",
                }, state == "declined" ? "declined" : "ended");
                return;
            }
        }
    }

    private async Task AcceptedAsync(JoinState join, JsonNode details)
    {
        // A cancel that came with the acceptance stops here. The lobby has already recorded the
        // acceptance.
        if (join.Cancelled) { join.EndNetwork(); return; }
        try
        {
            string address = details?["address"]?.ToString() ?? "";
            // IPv6 addresses are bracketed so DialHostAsync can split at the last colon. "fe80::1"
            // with port 3725 becomes "[fe80::1]:3725".
            if (address.Contains(':')) address = "[" + address + "]";
            join.Address = address + ":" + details?["port"]?.ToString();
            join.Token = details?["token"]?.ToString() ?? "";
            join.User = details?["user"]?.ToString() ?? "";
            join.Password = details?["password"]?.ToString() ?? "";
            join.State = "transferring";    // nothing else may start a join now
            // Routes are tried in this order: a VPN gate that answers, then the relay unless the
            // host is VPN only. When no relay applies, the host's listed address is kept.
            string vpnGate = await FirstVpnGateAsync(details);
            if (vpnGate != null)
            {
                join.Address = vpnGate;
                join.EndNetwork();                       // the relay isn't needed on a network the host can reach directly
            }
            else
            {
                if (details?["vpn_only"]?.ToString() == "true")
                {
                    FailJoin(join, "Couldn't connect to the host: they can only be reached over their VPN. Join the same VPN network as the host, such as Radmin VPN, ZeroTier or Hamachi, and try again.");
                    return;
                }
                // OpenTunnelAsync returns true both when a relay connected and when there was none
                // to open.
                if (!await OpenTunnelAsync(join, details))
                {
                    FailJoin(join, HostUnreachable);
                    return;
                }
            }
            // Awaited so that upload errors land in the catch below.
            await BringCharacterAsync(join);
        }
        catch (Exception error) { FailJoin(join, JoinFailureText(error), "error"); }
    }

    /// <summary>Opens the relay to the host when both sides have one and the
    /// host sent a session for it. True when there's nothing to open, or it
    /// connected within fifteen seconds.</summary>
    private static async Task<bool> OpenTunnelAsync(JoinState join, JsonNode details)
    {
        string session = details?["session"]?.ToString() ?? "";
        // There is nothing to open when this side has no relay, the host's end point doesn't parse
        // or the session isn't hex. The listed address stays, and any local relay is closed.
        if (join.Punch == null || !CoopPunch.TryParseEndPoint(details?["punch"]?.ToString(), out IPEndPoint peer)
            || !ulong.TryParse(session, NumberStyles.HexNumber, null, out ulong id))
        {
            join.EndNetwork();
            return true;
        }
        CoopLink link = join.Punch.Open(id, peer);
        // Gives up after fifteen seconds, or as soon as the link reports it couldn't connect.
        if (await Task.WhenAny(link.Connected, Task.Delay(TimeSpan.FromSeconds(15))) != link.Connected
            || !link.Connected.Result)
        {
            link.Close();
            return false;
        }
        // From here the join talks to the host through the tunnel's local address.
        join.Tunnel = new CoopTunnel(link);
        join.Address = join.Tunnel.Address;
        return true;
    }

    private string JoinStatus(string who)
    {
        if (!m_joins.TryGetValue(who, out var join)) return Line("state", "none");
        return join.State switch
        {
            "asking" => Line("state", "asking"),
            "accepted" => Line("state", "accepted", join.Address, join.Token, join.User, join.Password, join.OwnName),
            "waiting" => Line("state", "waiting", join.Lobby, join.Seconds),
            "transferring" => Line("state", "transferring", join.Lobby),
            "returning" => Line("state", "returning"),
            "joined" => Line("state", "joined", join.Address, join.Token, join.User, join.Password,
                join.EnterOnLogin ? "1" : "0", join.OwnName),
            _ => Line("state", join.State, CoopText.Localize(join.Message)),
        };
    }

    private string CancelAsk(string who)
    {
        if (!m_joins.TryGetValue(who, out var join)) return Line("state", "none");
        // Set first so any task still working on this join stops at its next check.
        join.Cancelled = true;
        // Once the character is at the host, cancelling means bringing it back.
        if (join.State == "accepted" || join.State == "joined") return Leave(who);
        // Mid-transfer or mid-return the join stays. BringCharacterAsync checks Cancelled after
        // the upload and returns the character.
        if (join.State == "returning" || join.State == "transferring") return JoinStatus(who);
        m_joins.TryRemove(who, out _);
        join.EndNetwork();
        // Only a waiting ask exists at the lobby. An asking one is stopped by SendAskAsync's own
        // checks.
        if (join.State == "waiting")
        {
            join.State = "cancelled";
            CancelAtLobbyAsync(join);
        }
        return Line("state", "none");
    }

    private string Rejoin(string who)
    {
        if (!m_joins.TryGetValue(who, out var join) || join.State != "joined" && join.State != "accepted")
            return Line("state", "none");
        // The clock starts at the first try of a run of tries.
        if (join.RejoinTries == 0) join.RejoinSince = DateTime.UtcNow;
        join.EnterOnLogin = true;
        join.RejoinTries++;
        // Example: a first call answers rejoin 1 0, and a third call twenty seconds later answers
        // rejoin 3 20.
        return Line("state", "rejoin", join.RejoinTries.ToString(),
            ((int)(DateTime.UtcNow - join.RejoinSince).TotalSeconds).ToString());
    }

    private string Entered(string who)
    {
        if (m_joins.TryGetValue(who, out var join))
        {
            // A successful entry resets the count, so the next run of tries starts a new clock.
            join.EnterOnLogin = false;
            join.RejoinTries = 0;
        }
        return JoinStatus(who);
    }

    private string MarkJoined(string who)
    {
        // Only an accepted join can become joined. The state is saved so a restart knows the
        // player was in the game.
        if (m_joins.TryGetValue(who, out var join) && join.State == "accepted")
        {
            join.State = "joined";
            SaveJoin(join);
        }
        return JoinStatus(who);
    }

    /// <summary>Exports the player's character and uploads it to the host's
    /// gate, then starts carrying the ledger back home.</summary>
    private async Task BringCharacterAsync(JoinState join)
    {
        try
        {
            // The export returns the character's guid and data. A set guid is what Leave and
            // LeaveAllAsync treat as a character being away.
            var (guid, original) = await m_transfer.ExportAsync(join.OwnName);
            join.OwnGuid = guid;
            using (TcpClient client = await DialHostAsync(join, "UPLOAD"))
            {
                NetworkStream stream = client.GetStream();
                using var timeout = new CancellationTokenSource(CoopWire.TransferTimeout);
                // Three blobs in this order: character name, character dump, account data.
                await CoopWire.WriteBlobAsync(stream, Encoding.UTF8.GetBytes(original.Name), timeout.Token);
                await CoopWire.WriteBlobAsync(stream, original.Dump, timeout.Token);
                await CoopWire.WriteBlobAsync(stream, original.Account, timeout.Token);
                string reply = await CoopGate.ReadLineAsync(stream, CoopWire.TransferTimeout) ?? "";
                // "HOA1 FAIL " is ten characters, so Substring(10) gives the host's reason alone.
                // Any other reply gets a general message.
                if (!reply.StartsWith("HOA1 DONE"))
                    throw new InvalidOperationException(reply.StartsWith("HOA1 FAIL ")
                        ? reply.Substring(10) : "The host couldn't take your character.");
            }
            // Direct is what lets ResumeSavedJoins continue this join after a restart. A relayed
            // join doesn't carry on.
            join.Direct = join.Tunnel == null;
            join.LastContact = DateTime.UtcNow;
            join.State = "accepted";
            // Saved before the ledger starts, so from now on a restart brings the character back
            // or carries on.
            SaveJoin(join);
            // A cancel that arrived during the upload sends the character straight back.
            if (join.Cancelled)
            {
                join.State = "returning";
                await ReturnCharacterAsync(join);
                return;
            }
            StartLedgerLoop(join);
        }
        catch (Exception error)
        {
            try
            {
                // Only an accepted join has a token. Telling the host lets it free the place.
                if (join.Token.Length > 0) await TellHostLeavingAsync(join);
            }
            catch (Exception) { }
            FailJoin(join, JoinFailureText(error), "error");
        }
    }

    /// <summary>Connects to the host's gate and names the join and what this
    /// connection is for.</summary>
    private static async Task<TcpClient> DialHostAsync(JoinState join, string request)
    {
        // The last colon splits off the port even for bracketed IPv6. "[fe80::1]:3725" gives host
        // fe80::1 and port 3725.
        int colon = join.Address.LastIndexOf(':');
        string host = join.Address.Substring(0, colon).Trim('[', ']');
        int port = int.Parse(join.Address.Substring(colon + 1));
        var client = new TcpClient(host.Contains(':') ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
        try
        {
            // The connect and the first line share a ten-second deadline.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await client.ConnectAsync(host, port, timeout.Token);
            // The first line is always HOA1, the token and the request word, such as UPLOAD,
            // LEDGER, ANSWERS or LEAVE.
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"HOA1 {join.Token} {request}\n"), timeout.Token);
            return client;
        }
        catch (Exception error) when (error is OperationCanceledException or SocketException or IOException)
        {
            client.Dispose();
            throw new CoopError(HostUnreachable);
        }
        catch (Exception)
        {
            client.Dispose();
            throw;
        }
    }

    private void StartLedgerLoop(JoinState join)
    {
        // A fresh source per loop. ReturnCharacterAsync and EndJoinAsync cancel it.
        join.LedgerStop = new CancellationTokenSource();
        LedgerLoopAsync(join, join.LedgerStop.Token);
    }

    private async Task LedgerLoopAsync(JoinState join, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                // Delay throws when cancelled, and the filter below turns that into a clean exit.
                await Task.Delay(LedgerInterval, cancel);
                // A closed relay, or three minutes without an answered pull, ends the join without
                // another try.
                if (join.Tunnel?.IsClosed == true || DateTime.UtcNow - join.LastContact > HostSilenceLimit)
                {
                    await EndJoinAsync(join, "silent");
                    break;
                }
                // Renewed every round while the character is away.
                m_transfer.MarkAway(join.OwnAccount);
                string ended = await CarryLedgerAsync(join);
                if (ended != null)
                {
                    await EndJoinAsync(join, ended);
                    break;
                }
                // A good round clears the remembered problem, so the same error is logged again if
                // it returns.
                join.LedgerProblem = null;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
            catch (Exception error)
            {
                // Failures repeat every second, so a message is logged only when it differs from
                // the last one.
                if (error.Message != join.LedgerProblem) Log("Co-op ledger: " + error.Message);
                join.LedgerProblem = error.Message;
            }
        }
    }

    private static string LedgerGame(JoinState join) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(join.Token))).Substring(0, 32);

    private static long SeqOf(string line)
    {
        int tab = line.IndexOf('\t');
        // A line without a leading number and a tab gives -1, which is never above LedgerSeq, so
        // such lines drop out of the spool.
        return tab > 0 && long.TryParse(line.Substring(0, tab), out long seq) ? seq : -1;
    }

    /// <summary>Pulls the ledger entries the host has after the last one
    /// applied, applies them here and sends the answers back. Returns the
    /// reason the join ended, or null while it goes on.</summary>
    private async Task<string> CarryLedgerAsync(JoinState join)
    {
        string ledger;
        using (TcpClient client = await DialHostAsync(join, "LEDGER"))
        {
            NetworkStream stream = client.GetStream();
            // Tells the gate the highest entry already applied, so it sends only later ones.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(join.LedgerSeq + "\n"));
            string reply = await CoopGate.ReadLineAsync(stream) ?? "";
            if (reply.StartsWith("HOA1 END"))
            {
                join.LastContact = DateTime.UtcNow;
                // Nine characters are "HOA1 END " ahead of the reason, so "HOA1 END left" gives
                // "left" and a bare "HOA1 END" gives "ended".
                return reply.Length > 9 ? reply.Substring(9).Trim() : "ended";
            }
            if (reply == "HOA1 NO")
            {
                // Only consecutive refusals count, since a round that gets DATA resets them.
                if (++join.Refusals >= RefusalsBeforeEnd) return "gone";
                throw new InvalidOperationException("the host's gate doesn't know this game any more");
            }
            if (reply != "HOA1 DATA")
                throw new InvalidOperationException("the host's gate answered \"" + reply + "\"");
            using var timeout = new CancellationTokenSource(CoopWire.TransferTimeout);
            ledger = Encoding.UTF8.GetString(await CoopWire.ReadBlobAsync(stream, timeout.Token));
        }
        join.Refusals = 0;
        join.LastContact = DateTime.UtcNow;
        // No new entries means nothing to apply and no answers to send.
        if (ledger.Length == 0) return null;
        // Pulled entries are saved before they are applied, so they are kept even if applying
        // fails.
        m_transfer.SaveSpool(join.Who, ledger);
        string answers = await ApplySpoolAsync(join);
        // A failure to send the answers is logged, and the join goes on.
        try
        {
            using TcpClient client = await DialHostAsync(join, "ANSWERS");
            NetworkStream stream = client.GetStream();
            using var timeout = new CancellationTokenSource(CoopWire.TransferTimeout);
            await CoopWire.WriteBlobAsync(stream, Encoding.UTF8.GetBytes(answers), timeout.Token);
            // The gate's reply line is read but not checked.
            await CoopGate.ReadLineAsync(stream);
        }
        catch (Exception error) { Log("Co-op ledger: answers didn't reach the host: " + error.Message); }
        return null;
    }

    /// <summary>Applies the saved ledger to the player's own game and keeps
    /// only the entries that still wait.</summary>
    private async Task<string> ApplySpoolAsync(JoinState join)
    {
        string spool = m_transfer.ReadSpool(join.Who);
        if (spool.Length == 0) return "";
        // The ledger game id ties these entries to this token's game.
        string answers = await m_transfer.ApplyLedgerAsync(join.OwnAccount, LedgerGame(join), join.OwnName, spool);
        // Each answer line is a sequence number, a tab and a status.
        foreach (string line in answers.Split('\n'))
        {
            string[] fields = line.Split('\t');
            if (fields.Length >= 2 && long.TryParse(fields[0], out long seq))
            {
                // The first retry stops the advance, and that entry and every later one stay.
                // Example: answers 3 ok, 4 retry, 5 ok leave LedgerSeq at 3 and keep entries 4 and
                // 5.
                if (fields[1] == "retry") break;
                join.LedgerSeq = Math.Max(join.LedgerSeq, seq);
            }
        }
        // Each kept line gets its newline back. The empty piece after the last newline has no
        // number and drops out.
        string rest = string.Concat(spool.Split('\n').Where(line => SeqOf(line) > join.LedgerSeq).Select(line => line + "\n"));
        if (rest.Length == 0) m_transfer.ClearSpool(join.Who);
        else m_transfer.SaveSpool(join.Who, rest);
        // Keeps the saved LedgerSeq current while the join is live.
        if (join.State != "home") SaveJoin(join);
        return answers;
    }

    private static async Task<bool> TellHostLeavingAsync(JoinState join)
    {
        using TcpClient client = await DialHostAsync(join, "LEAVE");
        string reply = await CoopGate.ReadLineAsync(client.GetStream(), LeaveWait) ?? "";
        if (reply != "HOA1 DONE") Log("Co-op: the host didn't confirm the leave: " + reply);
        // Any HOA1 reply counts as told, even one other than DONE. Only no reply, or no
        // connection, doesn't.
        return reply.StartsWith("HOA1 ");
    }

    private static string ReasonText(string reason) =>
        reason switch
        {
            "left" => "",
            "removed" => "You were removed from the party.",
            "ended" => "The host ended the game. Your progress is saved.",
            "failed" => "The host couldn't take your character.",
            _ => "Lost the connection to the host. Your progress up to the last few seconds is saved.",
        };

    private async Task EndJoinAsync(JoinState join, string reason)
    {
        // Only the first caller goes on. ReturnCharacterAsync sets the same flag.
        if (Interlocked.Exchange(ref join.Ending, 1) == 1) return;
        join.LedgerStop?.Cancel();
        // Entries already pulled are applied once more. If that fails, the spool waits for
        // SpoolLoopAsync.
        try { await ApplySpoolAsync(join); }
        catch (Exception error) { Log("Co-op ledger: rewards wait for your game's server: " + error.Message); }
        FinishHome(join, ReasonText(reason));
    }

    private void FinishHome(JoinState join, string message)
    {
        Log("Co-op: back home from the host's game" + (message.Length > 0 ? ": " + message : ""));
        // The away mark set by the ledger loop is cleared now that the character is back.
        m_transfer.ClearAway(join.OwnAccount);
        join.EndNetwork();
        // A removal marked by MarkRemoved wins over the reason given.
        join.Message = join.Removed ? ReasonText("removed") : message;
        join.State = "home";
        // With nothing left to apply, the saved join is deleted. Otherwise it is written as home,
        // so the spool is finished later by SpoolLoopAsync or after a restart.
        if (m_transfer.ReadSpool(join.Who).Length == 0)
        {
            m_transfer.DeleteJoin(join.Who);
            return;
        }
        // WriteJoin is used here because SaveJoin refuses home joins and ending ones.
        WriteJoin(join);
    }

    private void SaveJoin(JoinState join)
    {
        // Once a join is ending or home, only FinishHome writes, so a late save from another task
        // can't bring back an older state.
        if (join.Ending == 0 && join.State != "home") WriteJoin(join);
    }

    private void WriteJoin(JoinState join)
    {
        try
        {
            // The token and password are saved with the rest so a resumed join can still dial the
            // host and log in.
            m_transfer.SaveJoin(join.Who, new JsonObject
            {
                ["who"] = join.Who, ["state"] = join.State, ["address"] = join.Address, ["token"] = join.Token,
                ["user"] = join.User, ["password"] = join.Password, ["account"] = join.OwnAccount,
                ["name"] = join.OwnName, ["guid"] = join.OwnGuid, ["seq"] = join.LedgerSeq,
                ["direct"] = join.Direct, ["removed"] = join.Removed, ["message"] = join.Message,
            }.ToJsonString());
        }
        catch (Exception error) { Log("Co-op: couldn't save the join: " + error.Message); }
    }

    /// <summary>Picks up the joins saved by an earlier run: a direct join that
    /// was in a game carries on, every other one brings its character home.</summary>
    private void ResumeSavedJoins()
    {
        foreach (string text in m_transfer.SavedJoins())
        {
            JsonNode saved;
            try { saved = JsonNode.Parse(text); }
            catch (Exception) { continue; }
            var join = new JoinState
            {
                Who = saved?["who"]?.ToString() ?? "",
                State = saved?["state"]?.ToString() ?? "home",
                Address = saved?["address"]?.ToString() ?? "",
                Token = saved?["token"]?.ToString() ?? "",
                User = saved?["user"]?.ToString() ?? "",
                Password = saved?["password"]?.ToString() ?? "",
                OwnAccount = saved?["account"]?.ToString() ?? "",
                OwnName = saved?["name"]?.ToString() ?? "",
                OwnGuid = saved?["guid"]?.ToString(),
                LedgerSeq = long.TryParse(saved?["seq"]?.ToString(), out long seq) ? seq : 0,
                Direct = saved?["direct"]?.ToString() == "true",
                Removed = saved?["removed"]?.ToString() == "true",
                Message = saved?["message"]?.ToString() ?? "",
            };
            // A record without a player or a token is skipped.
            if (join.Who.Length == 0 || join.Token.Length == 0) continue;
            m_joins[join.Who] = join;
            // A home join is kept only for its spool, which SpoolLoopAsync applies.
            if (join.State == "home") continue;
            // Only a direct join goes back to pulling the ledger. LastContact restarts so the
            // silence limit counts from now.
            if ((join.State == "joined" || join.State == "accepted") && join.Direct)
            {
                join.State = "joined";
                join.LastContact = DateTime.UtcNow;
                StartLedgerLoop(join);
                continue;
            }
            // Every other saved state, such as a relayed join or one already returning, brings its
            // character home.
            join.State = "returning";
            ReturnCharacterAsync(join);
        }
    }

    private async Task SpoolLoopAsync()
    {
        while (!m_stop.IsCancellationRequested)
        {
            try { await Task.Delay(SpoolRetry, m_stop.Token); }
            catch (OperationCanceledException) { break; }
            // A snapshot, since joins can change while the loop awaits.
            foreach (JoinState join in m_joins.Values.Where(j => j.State == "home").ToList())
            {
                if (m_transfer.ReadSpool(join.Who).Length == 0) continue;
                try
                {
                    await ApplySpoolAsync(join);
                    // The saved record goes once the spool is empty. The join itself stays in
                    // m_joins as home.
                    if (m_transfer.ReadSpool(join.Who).Length == 0) m_transfer.DeleteJoin(join.Who);
                }
                catch (Exception) { }
            }
        }
    }

    // ------------------------------------------------------------ guests leaving

    private async Task GuestLeftAsync(HostState host, string token)
    {
        Member member;
        lock (m_lock)
        {
            // Removal happens under the lock, so a second leave for the same token finds nothing
            // and stops.
            member = host.Members.FirstOrDefault(m => m.Token == token);
            if (member != null) host.Members.Remove(member);
        }
        if (member == null) return;
        host.Gate.Retire(token, "left");
        m_transfer.ForgetJoining(member.GuestUser);
        // The guest is logged out of the host's game before their connections are cut.
        await m_transfer.LogOutGuestAsync(member.GuestUser);
        host.Gate.CutLinks(token);
        // Updates the lobby's member list without waiting.
        HeartbeatQuietlyAsync(host);
    }

    private void DismissGuest(HostState host, Member member, string reason)
    {
        // The gate may be missing when the host failed while opening.
        host.Gate?.Retire(member.Token, reason);
        m_transfer.ForgetJoining(member.GuestUser);
        // Not awaited, so callers go on while the logout and cut finish.
        LogOutThenCutAsync(host, member);
    }

    private async Task LogOutThenCutAsync(HostState host, Member member)
    {
        await m_transfer.LogOutGuestAsync(member.GuestUser);
        host.Gate?.CutLinks(member.Token);
    }

    /// <summary>Ends every guest's part in the game and waits, up to a limit,
    /// for them to pull what's left of their ledgers.</summary>
    private async Task LetGuestsCollectAsync(HostState host)
    {
        List<Member> guests;
        // The host's own entry has no token and is left out.
        lock (m_lock) guests = host.Members.Where(m => m.Token != null).ToList();
        if (guests.Count == 0 || host.Gate == null) return;
        foreach (Member guest in guests)
        {
            // Every guest is retired with ended before any of them is logged out.
            host.Gate.Retire(guest.Token, "ended");
            m_transfer.ForgetJoining(guest.GuestUser);
        }
        // The logouts run together.
        await Task.WhenAll(guests.Select(guest => LogOutThenCutAsync(host, guest)));
        // Then waits up to DrainCap for these tokens to finish at the gate, giving guests time to
        // pull their last entries.
        await host.Gate.WaitDrainedAsync(guests.Select(guest => guest.Token), DrainCap);
    }

    private bool DropSilentGuests(HostState host)
    {
        DateTime now = DateTime.UtcNow;
        List<Member> silent;
        lock (m_lock)
        {
            if (host.Gate == null) return false;
            // Two rules: not uploaded within 90 seconds of acceptance, or uploaded and not seen at
            // the gate for two minutes.
            silent = host.Members.Where(m => m.Token != null &&
                (!m.Uploaded && now - m.AcceptedAt > AdmissionLimit
                 || m.Uploaded && host.Gate.SinceSeen(m.Token) > GuestSilenceLimit)).ToList();
            // Members are removed under the same lock that chose them. The dismissals, which start
            // awaited work, run outside it.
            host.Members.RemoveAll(silent.Contains);
        }
        foreach (Member member in silent) DismissGuest(host, member, "silent");
        return silent.Count > 0;
    }

    private bool DropRemovedGuests(HostState host)
    {
        // Taking empties the store of removed guests, so each removal is handled once.
        List<string> removed = m_transfer.TakeRemovedGuests();
        if (removed.Count == 0) return false;
        List<Member> gone;
        lock (m_lock)
        {
            gone = host.Members.Where(m => m.GuestUser != null && removed.Contains(m.GuestUser)).ToList();
            host.Members.RemoveAll(gone.Contains);
        }
        foreach (Member member in gone) DismissGuest(host, member, "removed");
        return gone.Count > 0;
    }

    private string MarkRemoved()
    {
        // A snapshot, since Leave changes the joins.
        foreach (var pair in m_joins.ToArray())
            if (pair.Value.State == "joined" || pair.Value.State == "accepted")
            {
                // Set before Leave so FinishHome shows the removal sentence.
                pair.Value.Removed = true;
                Leave(pair.Key);
            }
        return Line("state", "removed");
    }

    private string Leave(string who)
    {
        // A join that never exported a character has nothing at the host. It is dropped and
        // reported home at once.
        if (!m_joins.TryGetValue(who, out var join) || join.OwnGuid == null)
        {
            m_joins.TryRemove(who, out _);
            return Line("state", "home", "");
        }
        // A join already returning or home isn't started again.
        if (join.State != "returning" && join.State != "home")
        {
            join.State = "returning";
            // Saved as returning before the return starts, so a restart also finishes it.
            SaveJoin(join);
            ReturnCharacterAsync(join);
        }
        return JoinStatus(who);
    }

    public async Task LeaveAllAsync()
    {
        var returning = new List<Task>();
        foreach (var pair in m_joins.ToArray())
        {
            JoinState join = pair.Value;
            // Joins without a character are only cancelled.
            if (join.OwnGuid == null) CancelAsk(pair.Key);
            else if (join.State != "returning" && join.State != "home")
            {
                join.State = "returning";
                SaveJoin(join);
                // All returns run together and are awaited below.
                returning.Add(ReturnCharacterAsync(join));
            }
        }
        await Task.WhenAll(returning);
        // Home joins are dropped from memory. One whose spool wasn't finished keeps its saved
        // record, which the next run loads.
        foreach (var pair in m_joins.ToArray())
            if (pair.Value.State == "home") m_joins.TryRemove(pair.Key, out _);
    }

    public async Task EndAllAsync()
    {
        // Leaving starts before the host closes, so both go on at the same time.
        Task leaving = LeaveAllAsync();
        await CloseCurrentHost();
        await leaving;
    }

    private Task CloseCurrentHost()
    {
        lock (m_lock)
        {
            // m_closing keeps the close task so every caller awaits the same one. With no host,
            // the previous close is returned.
            if (m_host != null) m_closing = CloseHostAsync(m_host);
            m_host = null;
            return m_closing;
        }
    }

    /// <summary>Tells the host the player is leaving, pulls the last of the
    /// ledger and brings the player home.</summary>
    private async Task ReturnCharacterAsync(JoinState join)
    {
        join.LedgerStop?.Cancel();
        bool told = false;
        // A failure to reach the host is logged and the return carries on with a single pull.
        try { told = await TellHostLeavingAsync(join); }
        catch (Exception error) { Log("Co-op: couldn't tell the host about the leave: " + error.Message); }
        string ended = null;
        // Example: when told, the pull repeats until the host sends END or 30 seconds pass. When
        // not told, the deadline is now and the loop makes one pull.
        DateTime until = DateTime.UtcNow + (told ? FinalPullWait : TimeSpan.Zero);
        // Set after telling the host and before the last pulls, so EndJoinAsync does nothing from
        // here and SaveJoin stops writing.
        Interlocked.Exchange(ref join.Ending, 1);
        while (true)
        {
            try { ended = await CarryLedgerAsync(join); }
            catch (Exception error)
            {
                Log("Co-op ledger: last carry failed: " + error.Message);
                // Without the host's confirmation, one failed pull ends the loop. With it, pulls
                // go on until the deadline.
                if (!told) break;
            }
            if (ended != null || DateTime.UtcNow >= until) break;
            await Task.Delay(LedgerInterval);
        }
        try { await ApplySpoolAsync(join); }
        catch (Exception error) { Log("Co-op ledger: rewards wait for your game's server: " + error.Message); }
        // No end reason from the host counts as silent, which shows the lost-connection sentence.
        FinishHome(join, ReasonText(ended ?? "silent"));
    }

    // ------------------------------------------------------------ hosting a game

    private async Task<string> ReceiveGuestAsync(HostState host, string token, CoopCharacter character)
    {
        Member member;
        lock (m_lock) member = host.Members.FirstOrDefault(m => m.Token == token);
        if (member == null) throw new InvalidOperationException("That join has ended.");
        try
        {
            // A missing member means the join ended before the character arrived; the gate passes
            // that message back to the guest.
            string name = await m_transfer.ImportAsync(member.GuestUser, character, null);
            lock (m_lock)
            {
                // The imported name replaces the name from the request in the member list.
                member.CharacterName = name;
                member.Name = name;
                member.Uploaded = true;
            }
            return name;
        }
        catch (Exception)
        {
            // A failed import drops the member, logs them out and updates the listing before the
            // error goes back to the gate.
            lock (m_lock) host.Members.Remove(member);
            DismissGuest(host, member, "failed");
            HeartbeatQuietlyAsync(host);
            throw;
        }
    }

    private string StartHosting(Dictionary<string, string> form)
    {
        RequireLobby();
        // The whole form is kept as the settings, including the password that RegisterAsync sends.
        var host = new HostState { Settings = form };
        // The host's own member entry, without a token, so the lobby's member list shows the host.
        host.Members.Add(new Member
        {
            Name = form.GetValueOrDefault("host_name", ""),
            Class = form.GetValueOrDefault("host_class", ""),
            Mastery = form.GetValueOrDefault("mastery", "0"),
        });
        Task closing;
        lock (m_lock)
        {
            // A running host is closed first, and the new host's opening waits on that close.
            if (m_host != null) m_closing = CloseHostAsync(m_host);
            closing = m_closing;
            m_host = host;
        }
        // Not awaited. The front end polls /host to see starting turn into hosting or error.
        host.Opening = OpenHostAsync(host, closing);
        return HostStatus();
    }

    private async Task OpenHostAsync(HostState host, Task closing)
    {
        // A failed close doesn't stop the new host.
        try { await closing; }
        catch (Exception) { }
        try { await OpenHostStepsAsync(host); }
        catch (Exception error) { Fail(host, error.Message); }
    }

    private async Task OpenHostStepsAsync(HostState host)
    {
        try { await RequireRegularAccountAsync(host.Settings, "Hosting"); }
        catch (Exception error)
        {
            Fail(host, error.Message);
            return;
        }
        // Checked after each long step, since a close may arrive while the host is opening.
        if (host.Stop.IsCancellationRequested) return;
        // Leftovers from an earlier host session are cleared before any guest is let in.
        m_transfer.ClearGuestLedgers();
        m_transfer.TakeRemovedGuests();
        await m_transfer.RemoveAllGuestsAsync();
        m_transfer.ClearJoining();
        m_transfer.NoteSameClass(host.Settings.GetValueOrDefault("same_class", "0") == "1");
        m_transfer.NoteHostSettings(host.Settings.GetValueOrDefault("pause", "1") != "0",
            host.Settings.GetValueOrDefault("xp", "1") != "0");

        int port = Port("SOLMEZO_COOP_GATE_PORT", DefaultGatePort);
        try
        {
            // The gate calls back into this agent for uploads and leaves, and into CoopTransfer
            // for ledgers, answers and whether a guest's account is offline.
            host.Gate = new CoopGate
            {
                Upload = (token, character) => ReceiveGuestAsync(host, token, character),
                Ledger = m_transfer.ReadLedger,
                Answers = m_transfer.AppendAnswers,
                Leave = token => GuestLeftAsync(host, token),
                IsOffline = user => !m_transfer.IsGuestOnline(user),
            };
            host.Gate.Start(port);
        }
        catch (SocketException)
        {
            Fail(host, $"Port {port} is already in use, so you can't host.");
            return;
        }
        // Setting SOLMEZO_COOP_SKIP_UPNP to 1 skips asking CoopPorts to open the gate port.
        if (Environment.GetEnvironmentVariable("SOLMEZO_COOP_SKIP_UPNP") != "1")
        {
            host.Ports = new CoopPorts();
            await host.Ports.OpenAsync(port);
        }
        host.Punch = await StartPunchAsync();
        if (host.Stop.IsCancellationRequested) return;
        try
        {
            await RegisterAsync(host);
            if (host.Stop.IsCancellationRequested) return;
            // The state turns hosting only after registration, and Answer and Describe wait for
            // it.
            host.State = "hosting";
            // The first heartbeat is awaited, so a lobby error here fails the host.
            await HeartbeatAsync(host);
            // Not awaited. It runs until host.Stop or m_stop is cancelled.
            HostLoopAsync(host);
        }
        catch (LobbyRefusal refusal) when (refusal.Status == 409 && refusal.Message == "unreachable")
        {
            Fail(host, $"Other players can't reach you on TCP port {port}. Forward that port on your router to this PC and allow the launcher through Windows Firewall, then host again. If your internet provider shares your address, hosting won't work. You can still join other games.");
        }
        catch (Exception error) { Fail(host, error.Message); }
    }

    /// <summary>Lists the game at the lobby, or lists it again under the same
    /// id and code when it was listed before.</summary>
    private async Task RegisterAsync(HostState host)
    {
        Dictionary<string, string> settings = host.Settings;
        int port = host.Gate.Port;
        var body = new JsonObject
        {
            ["port"] = port,
            ["address"] = settings.GetValueOrDefault("address", "").Trim(),
            ["local"] = LocalAddress(),
            ["vpn"] = new JsonArray(VpnAddresses().Select(address => (JsonNode)address).ToArray()),
            ["punch"] = host.Punch?.PublicEndPoint?.ToString() ?? "",
            ["name"] = settings.GetValueOrDefault("name", ""),
            ["host_name"] = settings.GetValueOrDefault("host_name", ""),
            ["host_class"] = settings.GetValueOrDefault("host_class", ""),
            ["password"] = settings.GetValueOrDefault("password", ""),
            ["listed"] = settings.GetValueOrDefault("listed", "1") == "1",
            ["difficulty"] = settings.GetValueOrDefault("difficulty", "Normal"),
            ["max"] = int.TryParse(settings.GetValueOrDefault("max"), out int max) ? max : 4,
            ["mastery_limit"] = int.TryParse(settings.GetValueOrDefault("mastery_limit"), out int masteryLimit) ? masteryLimit : 0,
            ["same_class"] = settings.GetValueOrDefault("same_class", "0") == "1",
            ["pause"] = settings.GetValueOrDefault("pause", "1") != "0",
            ["xp"] = settings.GetValueOrDefault("xp", "1") != "0",
            ["min_mythic"] = int.TryParse(settings.GetValueOrDefault("min_mythic"), out int minMythic) ? minMythic : 0,
            ["version"] = Version,
            ["protocol"] = CoopProtocol,
        };
        // A re-registration, after the lobby forgot the game, asks for the same id, secret and
        // code.
        if (host.Id != null)
        {
            body["resume_id"] = host.Id;
            body["resume_secret"] = host.Secret;
            body["resume_code"] = host.Code;
        }
        JsonNode answer = await LobbyAsync(HttpMethod.Post, "/host", body);
        host.Id = answer["id"]?.ToString();
        host.Secret = answer["secret"]?.ToString();
        host.Code = answer["code"]?.ToString() ?? "";
        host.Mode = answer["mode"]?.ToString() ?? "";
        // The relay is released only at the first registration. A later one keeps it, so guests on
        // relays stay connected.
        if (host.Mode != "punch" && host.State != "hosting")
        {
            host.Punch?.Dispose();
            host.Punch = null;
        }
        host.Message = host.Mode switch
        {
            "lan" => $"Only players on your own network can join. To let others join, forward TCP port {port} on your router to this PC, or enter a public address when you host.",
            "vpn" => $"Only players on your VPN can join. To let others join, forward TCP port {port} on your router to this PC.",
            _ => "",
        };
    }

    private void Fail(HostState host, string message)
    {
        Log("Co-op: hosting failed: " + message);
        host.State = "error";
        host.Message = message;
        // Partial setup is taken down. The ports are closed without waiting.
        host.Gate?.Dispose();
        host.Punch?.Dispose();
        host.Ports?.CloseAsync();
    }

    private async Task HostLoopAsync(HostState host)
    {
        DateTime lastBeat = DateTime.UtcNow;
        DateTime lastHeard = DateTime.UtcNow;
        while (!host.Stop.IsCancellationRequested && !m_stop.IsCancellationRequested)
        {
            // Delay throws TaskCanceledException when the host is stopped, which ends the loop.
            try { await Task.Delay(PollInterval, host.Stop.Token); }
            catch (TaskCanceledException) { break; }
            // The single | makes both checks run every round.
            bool changed = DropSilentGuests(host) | DropRemovedGuests(host);
            try
            {
                JsonNode answer = await LobbyAsync(HttpMethod.Post, "/requests",
                    new JsonObject { ["id"] = host.Id, ["secret"] = host.Secret });
                lastHeard = DateTime.UtcNow;
                host.Warning = "";
                var requests = (answer["requests"]?.AsArray() ?? new JsonArray())
                    .Select(r => new Request
                    {
                        Ask = r?["ask"]?.ToString(),
                        Name = r?["name"]?.ToString(),
                        Class = r?["class"]?.ToString(),
                        Race = r?["race"]?.ToString(),
                        Mastery = r?["mastery"]?.ToString(),
                        Best = r?["best"]?.ToString(),
                        Seconds = r?["seconds"]?.ToString(),
                        Punch = r?["punch"]?.ToString() ?? "",
                    })
                    .ToList();
                // Answered is read under the lock that Answer adds to it under.
                lock (m_lock)
                {
                    // Answered asks are taken out so a request the lobby still lists isn't offered
                    // again.
                    requests.RemoveAll(r => host.Answered.Contains(r.Ask));
                    host.Requests = requests;
                }
                // With auto set, every request still open is accepted.
                if (host.Settings.GetValueOrDefault("auto") == "1")
                    foreach (Request request in requests) Answer(request.Ask, true);
                // A heartbeat goes out when members changed, when thirty seconds have passed, or
                // when the game's settings differ from those last sent.
                if (changed || DateTime.UtcNow - lastBeat > HeartbeatInterval || SettingsText() != host.SentSettings)
                {
                    await HeartbeatAsync(host);
                    lastBeat = DateTime.UtcNow;
                }
            }
            catch (LobbyRefusal refusal) when (refusal.Status == 404)
            {
                // A 404 means the lobby forgot this listing. It is registered again with the same
                // id and code.
                try
                {
                    await RegisterAsync(host);
                    await HeartbeatAsync(host);
                    lastHeard = lastBeat = DateTime.UtcNow;
                    host.Warning = "";
                    Log("Co-op: the lobby forgot this game; listed it again");
                }
                catch (Exception error) { Log("Co-op: listing the game again failed: " + error.Message); }
            }
            catch (Exception) { }
            // A warning appears only after 60 quiet seconds. It clears on the next good reply.
            if (DateTime.UtcNow - lastHeard > LobbyQuietLimit)
                host.Warning = "Can't reach the co-op service. Players in your game keep playing, but new players can't find or join it until it's back.";
        }
    }

    private string SettingsText() =>
        string.Join("|", m_transfer.ReadHostSettings().OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value));

    private async Task HeartbeatQuietlyAsync(HostState host)
    {
        try { await HeartbeatAsync(host); }
        catch (Exception) { }
    }

    private Task HeartbeatAsync(HostState host)
    {
        var members = new JsonArray();
        // Members are copied under the lock, and the send happens outside it.
        lock (m_lock)
            foreach (Member member in host.Members)
                members.Add(new JsonObject
                {
                    ["name"] = member.Name, ["class"] = member.Class,
                    ["mastery"] = int.TryParse(member.Mastery, out int mastery) ? mastery : 0,
                });
        Dictionary<string, string> settings = m_transfer.ReadHostSettings();
        // Recorded before the send, so HostLoopAsync compares against what was last attempted.
        host.SentSettings = SettingsText();
        return LobbyAsync(HttpMethod.Post, "/heartbeat", new JsonObject
        {
            ["id"] = host.Id, ["secret"] = host.Secret, ["members"] = members,
            ["pause"] = settings.GetValueOrDefault("pause", "1") != "0",
            ["xp"] = settings.GetValueOrDefault("xp", "1") != "0",
            ["playing"] = settings.GetValueOrDefault("playing", ""),
            ["punch"] = host.Punch?.PublicEndPoint?.ToString() ?? "",
        });
    }

    private string Answer(string ask, bool accept)
    {
        HostState host;
        Request request;
        lock (m_lock)
        {
            host = m_host;
            request = host?.Requests.FirstOrDefault(r => r.Ask == ask);
            // Add fails for an ask already answered, so a double click or a race with auto-accept
            // answers once. Either way the error reads as expired.
            if (host == null || host.State != "hosting" || request == null || !host.Answered.Add(ask))
                throw new CoopError("Join request expired.");
            host.Requests.Remove(request);
        }
        // The lobby is told in the background, and the front end gets the host status right away.
        AnswerInBackgroundAsync(host, request, accept);
        return HostStatus();
    }

    private async Task AnswerInBackgroundAsync(HostState host, Request request, bool accept)
    {
        try
        {
            await AnswerAsync(host, request, accept);
            // A success clears any earlier failure notice.
            host.Notice = "";
        }
        catch (Exception error)
        {
            host.Notice = error.Message;
            Log("Co-op: answering " + request.Name + " failed: " + error.Message);
        }
    }

    /// <summary>Sends the host's answer to the lobby. Accepting makes an account
    /// for the guest, lets their token through the gate and, when both sides
    /// have a relay, opens one for them.</summary>
    private async Task AnswerAsync(HostState host, Request request, bool accept)
    {
        var body = new JsonObject
        {
            ["id"] = host.Id, ["secret"] = host.Secret, ["ask"] = request.Ask, ["accept"] = accept,
        };
        Member member = null;
        if (accept)
        {
            // Accepting makes a fresh login in the host's game for the guest.
            CoopLogin login = await m_accounts.CreateAsync();
            // 16 random bytes give a 32-character hex token.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // The gate knows the token before the lobby passes it on, so the guest's first
            // connection is let in.
            host.Gate.Allow(token, login.User);
            body["token"] = token;
            body["user"] = login.User;
            body["password"] = login.Password;
            // A relay is opened only when this host has one and the guest's end point parses.
            if (host.Punch != null && CoopPunch.TryParseEndPoint(request.Punch, out IPEndPoint peer))
            {
                ulong session = CoopPunch.NewSession();
                CoopLink link = host.Punch.Open(session, peer);
                int gatePort = host.Gate.Port;
                // Streams the guest opens over the relay are joined to the gate's local port.
                link.StreamOpened = id => CoopLinkStream.ToGate(link, id, gatePort);
                // X16 gives sixteen hex digits, which OpenTunnelAsync parses back as hex.
                body["session"] = session.ToString("X16");
            }
            member = new Member
            {
                Name = request.Name, Class = request.Class, Mastery = request.Mastery,
                Token = token, GuestUser = login.User,
            };
            lock (m_lock) host.Members.Add(member);
            // Notes the guest's new login and the name they asked with, before the character
            // arrives.
            m_transfer.NoteJoining(login.User, request.Name);
        }
        try { await LobbyAsync(HttpMethod.Post, "/answer", body); }
        catch (Exception) when (member != null)
        {
            lock (m_lock) host.Members.Remove(member);
            DismissGuest(host, member, "failed");
            throw;
        }
        // After an accept, the lobby's member list is updated.
        if (accept) await HeartbeatQuietlyAsync(host);
    }

    private string HostStatus()
    {
        lock (m_lock)
        {
            if (m_host == null) return Line("state", "off");
            var text = new StringBuilder();
            string message = m_host.Warning.Length > 0 ? m_host.Warning
                : m_host.Notice.Length > 0 ? m_host.Notice : m_host.Message;
            text.Append(Line("state", m_host.State, CoopText.Localize(message)));
            text.Append(Line("game", m_host.Settings.GetValueOrDefault("name", ""), m_host.Code,
                m_host.Settings.GetValueOrDefault("max", "4"), m_host.Settings.GetValueOrDefault("difficulty", "Normal")));
            foreach (Member member in m_host.Members)
                text.Append(Line("member", member.Name, member.Class, member.Mastery));
            foreach (Request request in m_host.Requests)
                text.Append(Line("request", request.Ask, request.Name, request.Class, request.Race,
                    request.Mastery, request.Best, request.Seconds));
            return text.ToString();
        }
    }

    private string StopHosting()
    {
        // Not awaited. The status answers off at once while the close runs.
        CloseCurrentHost();
        return Line("state", "off");
    }

    private async Task CloseHostAsync(HostState host)
    {
        // Cancelling first stops the opening steps and the host loop.
        host.Stop.Cancel();
        // The close waits for opening to finish, so it never takes down a gate that is still being
        // built.
        try { await host.Opening; }
        catch (Exception) { }
        // Host-only settings are reset before guests collect.
        m_transfer.NoteSameClass(false);
        m_transfer.ClearHostSettings();
        // Guests get their chance at the last ledger entries before the gate closes.
        try { await LetGuestsCollectAsync(host); }
        catch (Exception error) { Log("Co-op: letting guests collect failed: " + error.Message); }
        host.Gate?.Dispose();
        host.Punch?.Dispose();
        try
        {
            if (host.Ports != null) await host.Ports.CloseAsync();
        }
        catch (Exception) { }
        // Only a game that was listed is closed at the lobby. Failures are ignored.
        if (host.Id != null)
        {
            try { await LobbyAsync(HttpMethod.Post, "/close", new JsonObject { ["id"] = host.Id, ["secret"] = host.Secret }); }
            catch (Exception) { }
        }
    }
}

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalteNor.Launcher;

/// <summary>
/// Listens on the host's port and carries everything that follows for
/// a co-op character, so the player's session only ever joins the local service.
/// </summary>
internal sealed class CoopGate : IDisposable
{
    private static readonly TimeSpan LineTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BlockTime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A retired token may still collect its ledger and leave for
    /// this long before the gate forgets it.
    /// </summary>
    public static readonly TimeSpan CollectWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How often the gate checks whether departing players' sessions have
    /// drained, and how long a refused peer is read out before its connection
    /// is dropped.
    /// </summary>
    private static readonly TimeSpan DrainPoll = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DrainWait = TimeSpan.FromSeconds(1);

    private const int LoginPort = 3724;
    private const int WorldPort = 8085;
    private const int LineLimit = 128;
    private const int MaxFailures = 10;

    /// <summary>
    /// Every token this gate has been told of, and what is still due it.
    /// A retired token stays here for its collect window.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pass> m_passes = new();

    private sealed class Pass
    {
        public string User;
        public bool Retired => Reason != null;
        public DateTime RetiredAt;
        public string Reason;       // why the ledger had to go
        public DateTime Seen = DateTime.UtcNow;     // the player's program is there
        public CancellationTokenSource Links = new();
        public bool Drained;        // its character has saved and signed off
    }

    /// <summary>Whether a user's character is no longer signed in.</summary>
    public Func<string, bool> IsOffline { get; set; }
    private readonly ConcurrentDictionary<IPAddress, (int Count, DateTime Since)>
        m_failures = new();
    private readonly CancellationTokenSource m_stop = new();
    private TcpListener m_listener;

    public int Port { get; private set; }

    /// <summary>Writes a finished character into the host's roster.</summary>
    public Func<string, CoopCharacter, Task<string>> Upload { get; set; }

    /// <summary>Everything recorded against a token's user since the offset.</summary>
    public Func<string, long, string> Ledger { get; set; }

    /// <summary>Records the answers a user's program has sent.</summary>
    public Action<string, string> Answers { get; set; }

    /// <summary>Settles a character leaving the guild before Hordes forgets him.</summary>
    public Func<string, Task> Leave { get; set; }

    public void Start(int port)
    {
        // IPv6Any with DualMode accepts both IPv6 and IPv4 peers on one socket; IPv4 peers then
        // appear as IPv4-mapped IPv6 addresses, which IsTunnel unwraps.
        m_listener = new TcpListener(IPAddress.IPv6Any, port);
        m_listener.Server.DualMode = true;
        m_listener.Start();
        Port = port;
        _ = AcceptLoopAsync();
    }

    /// <summary>
    /// Registers a token before its player is handed it. The gate must know a
    /// token was issued or it would refuse the first attempt as unknown.
    /// </summary>
    public void Allow(string token, string user) =>
        m_passes[token] = new Pass { User = user };

    /// <summary>
    /// Stops a token from opening a session while keeping it for its player to
    /// collect.
    /// </summary>
    public void Retire(string token, string reason)
    {
        // Retiring twice keeps the first time and reason, so a later call cannot extend the
        // collect window or replace the reason reported at END.
        if (m_passes.TryGetValue(token, out var pass) && !pass.Retired)
        {
            pass.RetiredAt = DateTime.UtcNow;
            pass.Reason = reason;
        }
    }

    /// <summary>
    /// Cuts the front door's links to a departing character's session
    /// without touching the ledger held for his save. Refusing admission is not
    /// enough: a session already joined rides its link end to end.
    /// </summary>
    public void CutLinks(string token)
    {
        // Only a retired pass has its links cut; an active token's sessions are left alone.
        if (m_passes.TryGetValue(token, out var pass) && pass.Retired)
            pass.Links.Cancel();
    }

    /// <summary>How long since a token was last seen from its player's program.</summary>
    public TimeSpan SinceSeen(string token)
    {
        // A retired or unknown token reports TimeSpan.MaxValue, so any "seen within" test on it
        // fails.
        if (!m_passes.TryGetValue(token, out var pass) || pass.Retired)
            return TimeSpan.MaxValue;
        return DateTime.UtcNow - pass.Seen;
    }

    /// <summary>
    /// Waits until every known departing character has drained its ledger,
    /// or for the cap, whichever comes first.
    /// </summary>
    public async Task WaitDrainedAsync(IEnumerable<string> tokens, TimeSpan cap)
    {
        var waiting = tokens.ToList();
        var until = DateTime.UtcNow + cap;
        // A token the gate no longer holds is not waited on; it counts as drained.
        while (DateTime.UtcNow < until && waiting.Any(token =>
            m_passes.TryGetValue(token, out var pass) && !pass.Drained))
            await Task.Delay(DrainPoll);
    }

    public void Dispose()
    {
        // Cancelling m_stop first makes the accept loop break instead of treating the listener's
        // stop as a socket error to retry.
        m_stop.Cancel();
        m_listener?.Stop();

        // Cancelling every pass's links ends all running relays, since each relay's token is
        // linked to both m_stop and its pass.
        foreach (var pass in m_passes.Values)
            pass.Links.Cancel();
    }

    private Pass Find(string token)
    {
        if (!m_passes.TryGetValue(token, out var pass))
            return null;

        // a retired token is forgotten once its collect window has passed
        if (pass.Retired && DateTime.UtcNow - pass.RetiredAt > CollectWindow)
        {
            m_passes.TryRemove(token, out _);
            return null;
        }
        return pass;
    }

    /// <summary>
    /// A token is exactly 32 hex characters; anything else is never looked up and counts as a
    /// failure.
    /// </summary>
    private static bool LooksLikeToken(string text) =>
        text.Length == 32 && text.All(Uri.IsHexDigit);

    private async Task AcceptLoopAsync()
    {
        while (!m_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await m_listener.AcceptTcpClientAsync(m_stop.Token);
            }
            catch (Exception) when (m_stop.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException)
            {
                continue;
            }
            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            var from = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            // A blocked peer is dropped without any reply.
            if (IsBlocked(from))
                return;

            var stream = client.GetStream();
            var line = await ReadGateLineAsync(stream);

            // The ping is answered before any token check and never counts as a failure.
            if (line == "HOA1 PING")
            {
                await WriteAsync(stream, "HOA1 PONG\n");
                return;
            }

            // A null line, from timeout, a read error or a line over the limit, becomes an empty
            // split and so is malformed.
            var parts = line?.Split(' ') ?? Array.Empty<string>();
            var wellformed = parts.Length == 3 && parts[0] == "HOA1" && LooksLikeToken(parts[1]);
            var pass = wellformed ? Find(parts[1]) : null;
            if (pass == null)
            {
                // Only malformed lines count toward a block; a well-formed but unknown or expired
                // token is refused without a count.
                if (!wellformed)
                    NoteFailure(from);
                await WriteAsync(stream, "HOA1 NO\n");
                await CloseGentlyAsync(client);
                return;
            }
            var user = pass.User;
            // a collect or a leave is not login traffic and is allowed through a
            // pass that has stopped opening sessions - that is the whole point
            var request = parts[2];
            // Seen is kept only for an active pass, so a retired player's traffic does not refresh
            // it.
            if (!pass.Retired)
                pass.Seen = DateTime.UtcNow;

            // A retired pass cannot upload; its UPLOAD falls through to the port switch and is
            // refused.
            if (request == "UPLOAD" && !pass.Retired)
            {
                await ServeUploadAsync(stream, parts[1]);
                return;
            }
            if (request == "LEAVE")
            {
                await ServeLeaveAsync(stream, parts[1]);
                return;
            }
            if (request == "LEDGER")
            {
                await ServeLedgerAsync(stream, pass);
                return;
            }
            if (request == "ANSWERS")
            {
                await ServeAnswersAsync(stream, user);
                return;
            }

            // A retired pass never gets a relay, whatever it asks for; unknown requests also map
            // to 0 and are refused.
            var port = pass.Retired ? 0 : (request switch { "LOGIN" => LoginPort, "WORLD" => WorldPort, _ => 0 });
            if (port == 0)
            {
                await WriteAsync(stream, "HOA1 NO\n");
                return;
            }

            using var server = new TcpClient();
            try
            {
                await server.ConnectAsync(IPAddress.Loopback, port);
            }
            catch (SocketException)
            {
                await WriteAsync(stream, "HOA1 DOWN\n");
                return;
            }
            // OK goes out only after the local service accepted, so the player starts its protocol
            // on a live link.
            await WriteAsync(stream, "HOA1 OK\n");

            var other = server.GetStream();
            // The relay stops on gate shutdown or on CutLinks for this pass, either way.
            using var done = CancellationTokenSource.CreateLinkedTokenSource(
                m_stop.Token, pass.Links.Token);
            var up = PumpAsync(stream, other, done.Token);
            var down = PumpAsync(other, stream, done.Token);

            // When one direction ends, the other is cancelled too so neither half of the relay
            // outlives the connection.
            await Task.WhenAny(up, down);
            done.Cancel();
        }
    }

    private async Task ServeUploadAsync(NetworkStream stream, string token)
    {
        try
        {
            using var timeout = new CancellationTokenSource(CoopWire.TransferTimeout);
            var character = new CoopCharacter
            {
                Name = Encoding.UTF8.GetString(await CoopWire.ReadBlobAsync(stream, timeout.Token)),
                Dump = await CoopWire.ReadBlobAsync(stream, timeout.Token),
                Account = await CoopWire.ReadBlobAsync(stream, timeout.Token),
            };
            // The token, not the user, is passed to Upload.
            var answer = await Upload(token, character);
            await WriteAsync(stream, $"HOA1 DONE {answer}\n");
        }
        catch (OperationCanceledException)
        {
            // A cancellation here means the 60-second transfer ceiling passed.
            await WriteAsync(stream, "HOA1 FAIL Couldn't reach the host. Try again.\n");
        }
        catch (Exception e)
        {
            await WriteAsync(stream, $"HOA1 FAIL {e.Message.Replace('\n', ' ')}\n");
        }
    }

    private async Task ServeLedgerAsync(NetworkStream stream, Pass pass)
    {
        try
        {
            // A missing or unparsable offset reads the ledger from the start.
            var offset = long.TryParse(await ReadGateLineAsync(stream), out var parsed) ? parsed : 0;
            // With no IsOffline set, a retired user is treated as offline.
            var retiredAndOffline = pass.Retired && (IsOffline?.Invoke(pass.User) ?? true);
            var lines = Ledger(pass.User, offset);
            // END is sent, and the pass marked drained, only when retired, offline and nothing is
            // left past the offset; otherwise an empty DATA blob is sent.
            if (lines.Length == 0 && retiredAndOffline)
            {
                // A retired character has nothing left to write once he is
                // offline and his ledger reads back empty.
                pass.Drained = true;
                await WriteAsync(stream, $"HOA1 END {pass.Reason}\n");
                return;
            }
            await WriteAsync(stream, "HOA1 DATA\n");
            using var timeout = new CancellationTokenSource(CoopWire.TransferTimeout);
            await CoopWire.WriteBlobAsync(stream, Encoding.UTF8.GetBytes(lines), timeout.Token);
        }
        catch (Exception e)
        {
            await WriteAsync(stream, $"HOA1 FAIL {e.Message.Replace('\n', ' ')}\n");
        }
    }

    private async Task ServeLeaveAsync(NetworkStream stream, string token)
    {
        try
        {
            await Leave(token);
            await WriteAsync(stream, "HOA1 DONE\n");
        }
        catch (Exception e)
        {
            await WriteAsync(stream, $"HOA1 FAIL {e.Message.Replace('\n', ' ')}\n");
        }
    }

    private async Task ServeAnswersAsync(NetworkStream stream, string user)
    {
        try
        {
            using var timeout = new CancellationTokenSource(CoopWire.TransferTimeout);
            Answers(user, Encoding.UTF8.GetString(await CoopWire.ReadBlobAsync(stream, timeout.Token)));
            await WriteAsync(stream, "HOA1 DONE\n");
        }
        catch (Exception e)
        {
            await WriteAsync(stream, $"HOA1 FAIL {e.Message.Replace('\n', ' ')}\n");
        }
    }

    /// <summary>Reads one line of the gate protocol.</summary>
    public static Task<string> ReadLineAsync(NetworkStream stream) =>
        ReadGateLineAsync(stream);

    public static Task<string> ReadLineAsync(NetworkStream stream, TimeSpan wait) =>
        ReadGateLineAsync(stream, wait);

    private static async Task PumpAsync(NetworkStream from, NetworkStream to, CancellationToken cancel)
    {
        // Example: 16384 bytes per read, so a 40000-byte burst is relayed in at least three
        // writes.
        var buffer = new byte[16384];
        try
        {
            while (true)
            {
                var read = await from.ReadAsync(buffer, cancel);
                if (read == 0)
                    break;
                await to.WriteAsync(buffer.AsMemory(0, read), cancel);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads to a newline with a deadline of its own, so a peer that connects
    /// and says nothing cannot hold a task open.
    /// </summary>
    private static async Task<string> ReadGateLineAsync(
        NetworkStream stream, TimeSpan? wait = null)
    {
        using var timeout = new CancellationTokenSource(wait ?? LineTimeout);
        try
        {
            var line = new StringBuilder();
            var one = new byte[1];
            // Bytes are taken one at a time so nothing past the newline is consumed from the
            // stream; later blob reads start exactly after it.
            while (line.Length < LineLimit)
            {
                // End of stream returns what was read so far, and a CR before the newline is
                // dropped.
                if (await stream.ReadAsync(one, timeout.Token) == 0 || one[0] == '\n')
                    return line.ToString().TrimEnd('\r');
                // Each byte becomes one char, so non-ASCII input is not decoded as UTF-8.
                line.Append((char)one[0]);
            }
        }
        catch (Exception) { }
        // Timeout, error or reaching 128 characters without a newline all yield null.
        return null;
    }

    /// <summary>
    /// Ends a refused attempt cleanly. Closing with unread bytes from the peer
    /// would reset the connection and could lose the refusal, so the gate sends
    /// its FIN and reads out what the peer still sends, for a bounded time.
    /// </summary>
    private static async Task CloseGentlyAsync(TcpClient client)
    {
        try
        {
            // Shutting down sending only leaves the receive side open for the read-out below.
            client.Client.Shutdown(SocketShutdown.Send);

            using var timeout = new CancellationTokenSource(DrainWait);
            var drain = new byte[256];

            while (await client.GetStream().ReadAsync(drain, timeout.Token) > 0) { }
        }
        catch (Exception) { }
    }

    private static async Task WriteAsync(NetworkStream stream, string text)
    {
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        }
        catch (Exception) { }
    }

    private static bool IsTunnel(IPAddress from) =>
        IPAddress.IsLoopback(from.IsIPv4MappedToIPv6 ? from.MapToIPv4() : from);

    /// <summary>
    /// Example: after 10 malformed lines within a minute of the first, the address is refused until
    /// a minute after that first failure.
    /// </summary>
    private bool IsBlocked(IPAddress from) =>
        !IsTunnel(from)
        && m_failures.TryGetValue(from, out var record)
        && record.Count >= MaxFailures
        && DateTime.UtcNow - record.Since < BlockTime;

    private void NoteFailure(IPAddress from)
    {
        // Loopback peers are never counted or blocked.
        if (IsTunnel(from))
            return;
        // Stale records are swept on every failure, which keeps the table from growing with
        // one-time addresses.
        foreach (var entry in m_failures.Where(entry => DateTime.UtcNow - entry.Value.Since > BlockTime).ToList())
            m_failures.TryRemove(entry.Key, out _);

        m_failures.AddOrUpdate(from,
            _ => (1, DateTime.UtcNow),
            (_, old) => DateTime.UtcNow - old.Since > BlockTime
                ? (1, DateTime.UtcNow) : (old.Count + 1, old.Since));
    }
}

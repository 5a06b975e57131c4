// Stand-in for the public co-op lobby service the launcher's CoopAgent talks to (its LobbyUrl, or
// SOLMEZO_LOBBY_URL), and for the UDP reflector that service names for hole punching. A small web
// service on 127.0.0.1 that keeps lobbies, codes, passwords, join requests and answers in memory:
//   GET  /lobbies?version=   the listed games of that version
//   GET  /punch              where the reflector listens
//   POST /host               list a game (or list it again under its id, secret and code)
//   POST /heartbeat          the host's party and settings; POST /requests: the waiting asks
//   POST /answer             the host accepts (with the join details) or declines an ask
//   POST /close              the host ends the game
//   POST /ask, /ask/state, /ask/cancel   a guest asks to join, follows the answer, gives up
// Refusals are {"error": text}, with the texts the launcher translates.
// The reflector answers "HOA1 WHOAMI <nonce>" with "HOA1 YOU <ip> <port> <nonce>" from the same
// address, on the same port number over UDP.
// Usage: Lobby [port]   (default: the port of SOLMEZO_LOBBY_URL, else 3790)
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// Runs one HTTP listener and one UDP reflector on the same loopback port, handling each HTTP
// request on its own task and turning a Refusal into its status with an error object. All lobby,
// ask and decline state sits in three dictionaries behind one lock, and every route except POST
// /host takes that lock and runs Sweep first. Hosting probes the host's gate over TCP outside the
// lock, and a listed lobby is kept only when the given id and secret both match it. A guest's ask
// starts as waiting and becomes accepted, declined, expired or gone. The guest reads it through
// /ask/state until Sweep removes it, ten ask-waits (600 seconds) after it was made.
int port = args.Length > 0 ? int.Parse(args[0])
    : Uri.TryCreate(Environment.GetEnvironmentVariable("SOLMEZO_LOBBY_URL"), UriKind.Absolute, out Uri url) ? url.Port : 3790;
var lobbies = new Dictionary<string, Lobby>();
var asks = new Dictionary<string, Ask>();
// When a declined player may ask the same game again, by game, address and character name.
var declined = new Dictionary<string, DateTime>();
object gate = new();
var askWait = TimeSpan.FromSeconds(60);
var declineWait = TimeSpan.FromSeconds(30);
// A game neither heartbeating nor polling for this long is taken off the list.
var lobbyQuiet = TimeSpan.FromSeconds(120);

var reflector = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
_ = Task.Run(ReflectAsync);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Lobby stand-in on http://127.0.0.1:{port}, reflector on udp 127.0.0.1:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        int status = 200;
        JsonNode reply;
        try { reply = await AnswerAsync(context.Request); }
        catch (Refusal refusal) { status = refusal.Status; reply = new JsonObject { ["error"] = refusal.Message }; }
        catch (Exception e) { status = 400; reply = new JsonObject { ["error"] = "Invalid request." }; Console.WriteLine(e.Message); }
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {status}");
        byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    });
}

async Task ReflectAsync()
{
    while (true)
    {
        UdpReceiveResult packet = await reflector.ReceiveAsync();
        string[] words = Encoding.ASCII.GetString(packet.Buffer).Trim().Split(' ');
        if (words is not ["HOA1", "WHOAMI", _]) continue;
        byte[] answer = Encoding.ASCII.GetBytes($"HOA1 YOU {packet.RemoteEndPoint.Address} {packet.RemoteEndPoint.Port} {words[2]}");
        await reflector.SendAsync(answer, packet.RemoteEndPoint);
    }
}

async Task<JsonNode> AnswerAsync(HttpListenerRequest request)
{
    string from = request.RemoteEndPoint.Address.ToString();
    JsonNode body = request.HttpMethod == "POST"
        ? JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync()) : null;
    string route = request.HttpMethod + " " + request.Url!.AbsolutePath;
    if (route == "POST /host") return await HostAsync(body, from);
    lock (gate)
    {
        Sweep();
        return route switch
        {
            "GET /lobbies" => List(request.QueryString["version"]),
            "GET /punch" => new JsonObject { ["address"] = $"127.0.0.1:{port}" },
            "POST /heartbeat" => Heartbeat(body),
            "POST /requests" => Requests(body),
            "POST /answer" => Decide(body),
            "POST /close" => Close(body),
            "POST /ask" => NewAsk(body, from),
            "POST /ask/state" => AskState(body),
            "POST /ask/cancel" => CancelAsk(body),
            _ => throw new Refusal(404, "Not found."),
        };
    }
}

// Lists a game once the host's gate is seen to answer: directly, at the public address the host
// gave, or else through the relay, the VPN or the host's own network, in that order.
async Task<JsonNode> HostAsync(JsonNode body, string from)
{
    int gatePort = Num(body["port"]);
    string address = from, local = Text(body["local"]), punch = Text(body["punch"]);
    int publicPort = gatePort;
    string given = Text(body["address"]);
    if (given.Length > 0)
    {
        int colon = given.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(given[(colon + 1)..], out publicPort) || publicPort is <= 0 or > 65535)
            throw new Refusal(400, "That public address isn't valid. Enter it as address:port, for example example.com:3725.");
        address = given[..colon].Trim('[', ']');
        try { await Dns.GetHostAddressesAsync(address); }
        catch (SocketException) { throw new Refusal(400, "That public address can't be found."); }
        if (!await GateAnswersAsync(address, publicPort))
            throw new Refusal(400, $"Other players can't reach {address}:{publicPort}. Check that it forwards TCP to port {gatePort} on this PC.");
    }
    var vpn = body["vpn"]?.AsArray() ?? new JsonArray();
    string mode = given.Length > 0 || await GateAnswersAsync(address, publicPort) ? ""
        : punch.Length > 0 ? "punch" : vpn.Count > 0 ? "vpn" : local.Length > 0 ? "lan" : null;
    if (mode == null) throw new Refusal(409, "unreachable");
    lock (gate)
    {
        string id = Text(body["resume_id"]);
        if (!lobbies.TryGetValue(id, out Lobby lobby) || lobby.Secret != Text(body["resume_secret"]))
        {
            lobby = new Lobby
            {
                Id = id.Length > 0 ? id : Random(8), Secret = Text(body["resume_secret"]) is { Length: > 0 } secret ? secret : Random(16),
                Code = Text(body["resume_code"]) is { Length: > 0 } code ? code : Random(6),
            };
            lobbies[lobby.Id] = lobby;
        }
        lobby.From = from; lobby.Address = address; lobby.Port = publicPort; lobby.GatePort = gatePort;
        lobby.Local = local; lobby.Vpn = vpn.DeepClone().AsArray(); lobby.Punch = punch; lobby.Mode = mode;
        lobby.Name = Text(body["name"]); lobby.Host = Text(body["host_name"]); lobby.HostClass = Text(body["host_class"]);
        lobby.Password = Text(body["password"]); lobby.Listed = Text(body["listed"]) != "false";
        lobby.Difficulty = Text(body["difficulty"]); lobby.Max = Num(body["max"]);
        lobby.MasteryLimit = Num(body["mastery_limit"]); lobby.MinMythic = Num(body["min_mythic"]);
        lobby.SameClass = Text(body["same_class"]) == "true"; lobby.Pause = Text(body["pause"]) != "false";
        lobby.Xp = Text(body["xp"]) != "false"; lobby.Version = Text(body["version"]); lobby.Protocol = Text(body["protocol"]);
        if (lobby.Members.Count == 0)
            lobby.Members.Add(new JsonObject { ["name"] = lobby.Host, ["class"] = lobby.HostClass, ["mastery"] = 0 });
        lobby.Seen = DateTime.UtcNow;
        return new JsonObject { ["id"] = lobby.Id, ["secret"] = lobby.Secret, ["code"] = lobby.Code, ["mode"] = mode };
    }
}

// The same check a guest makes of a VPN address: the gate answers a ping.
static async Task<bool> GateAnswersAsync(string host, int port)
{
    try
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await client.ConnectAsync(host, port, timeout.Token);
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HOA1 PING\n"), timeout.Token);
        var answer = new byte[16];
        int read = await client.GetStream().ReadAsync(answer, timeout.Token);
        return Encoding.ASCII.GetString(answer, 0, read).Trim() == "HOA1 PONG";
    }
    catch (Exception) { return false; }
}

JsonNode List(string version)
{
    var list = new JsonArray();
    foreach (Lobby lobby in lobbies.Values.Where(l => l.Listed && (version == null || l.Version == version)))
        list.Add(new JsonObject
        {
            ["id"] = lobby.Id, ["name"] = lobby.Name, ["host"] = lobby.Host, ["host_class"] = lobby.HostClass,
            ["classes"] = new JsonArray(lobby.Classes().Select(c => (JsonNode)c).ToArray()),
            ["difficulty"] = lobby.Difficulty, ["players"] = lobby.Members.Count, ["max"] = lobby.Max,
            ["locked"] = lobby.Password.Length > 0, ["mastery_limit"] = lobby.MasteryLimit,
            ["members"] = lobby.Members.DeepClone(), ["same_class"] = lobby.SameClass, ["min_mythic"] = lobby.MinMythic,
            ["pause"] = lobby.Pause, ["xp"] = lobby.Xp, ["playing"] = lobby.Playing, ["lan"] = lobby.Mode == "lan",
        });
    return new JsonObject { ["lobbies"] = list };
}

Lobby Owned(JsonNode body)
{
    if (!lobbies.TryGetValue(Text(body["id"]), out Lobby lobby))
        throw new Refusal(404, "Your lobby expired. Host again to list it.");
    if (lobby.Secret != Text(body["secret"])) throw new Refusal(403, "The co-op service refused the request.");
    lobby.Seen = DateTime.UtcNow;
    return lobby;
}

JsonNode Heartbeat(JsonNode body)
{
    Lobby lobby = Owned(body);
    lobby.Members = body["members"]?.DeepClone().AsArray() ?? lobby.Members;
    lobby.Pause = Text(body["pause"]) != "false";
    lobby.Xp = Text(body["xp"]) != "false";
    lobby.Playing = Text(body["playing"]);
    lobby.Punch = Text(body["punch"]);
    return new JsonObject();
}

JsonNode Requests(JsonNode body)
{
    Lobby lobby = Owned(body);
    var list = new JsonArray();
    foreach (Ask ask in asks.Values.Where(a => a.Lobby == lobby.Id && a.State == "waiting"))
        list.Add(new JsonObject
        {
            ["ask"] = ask.Id, ["name"] = ask.Name, ["class"] = ask.Class, ["race"] = ask.Race,
            ["mastery"] = ask.Mastery, ["best"] = ask.Best, ["punch"] = ask.Punch,
            ["seconds"] = Math.Max(0, (int)(ask.At + askWait - DateTime.UtcNow).TotalSeconds),
        });
    return new JsonObject { ["requests"] = list };
}

JsonNode Decide(JsonNode body)
{
    Lobby lobby = Owned(body);
    if (!asks.TryGetValue(Text(body["ask"]), out Ask ask) || ask.Lobby != lobby.Id || ask.State != "waiting")
        throw new Refusal(404, "Join request expired.");
    if (Text(body["accept"]) != "true")
    {
        ask.State = "declined";
        ask.Reason = $"The host declined your request. You can ask again in {(int)declineWait.TotalSeconds} seconds.";
        declined[ask.Key] = DateTime.UtcNow + declineWait;
        return new JsonObject();
    }
    ask.State = "accepted";
    // A guest on the host's own network is sent to the host's address there.
    ask.Join = new JsonObject
    {
        ["address"] = lobby.Mode == "lan" ? lobby.Local : lobby.Address, ["port"] = lobby.Mode == "lan" ? lobby.GatePort : lobby.Port,
        ["token"] = Text(body["token"]), ["user"] = Text(body["user"]), ["password"] = Text(body["password"]),
        ["vpn"] = lobby.Vpn.DeepClone(), ["vpn_port"] = lobby.GatePort, ["vpn_only"] = lobby.Mode == "vpn",
        ["punch"] = lobby.Punch, ["session"] = Text(body["session"]),
    };
    return new JsonObject();
}

JsonNode Close(JsonNode body)
{
    Lobby lobby = Owned(body);
    lobbies.Remove(lobby.Id);
    foreach (Ask ask in asks.Values.Where(a => a.Lobby == lobby.Id && a.State == "waiting")) ask.State = "gone";
    return new JsonObject();
}

JsonNode NewAsk(JsonNode body, string from)
{
    string id = Text(body["id"]), code = Text(body["code"]).Trim().ToUpperInvariant();
    Lobby lobby = id.Length > 0 ? lobbies.GetValueOrDefault(id) : lobbies.Values.FirstOrDefault(l => l.Code == code);
    if (lobby == null) throw new Refusal(404, id.Length > 0 ? "The host closed the lobby." : "No game found with that code.");
    if (Text(body["version"]) != lobby.Version || Text(body["protocol"]) != lobby.Protocol)
        throw new Refusal(409, "Version mismatch: that game runs a different version of DalteNor.");
    if (lobby.Password.Length > 0 && Text(body["password"]) != lobby.Password) throw new Refusal(403, "Incorrect password.");
    if (lobby.Mode == "lan" && from != lobby.From) throw new Refusal(403, "That game only takes players on the host's network.");
    var ask = new Ask
    {
        Id = Random(12), Lobby = lobby.Id, From = from, Name = Text(body["name"]), Class = Text(body["class"]),
        Race = Text(body["race"]), Mastery = Text(body["mastery"]), Best = Text(body["best"]), Punch = Text(body["punch"]),
    };
    if (declined.TryGetValue(ask.Key, out DateTime until) && until > DateTime.UtcNow)
        throw new Refusal(429, $"The host declined your request. You can ask again in {(int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds)} seconds.");
    if (asks.Values.Any(a => a.State == "waiting" && a.From == from && a.Name == ask.Name))
        throw new Refusal(409, "You already have a pending join request.");
    int waiting = asks.Values.Count(a => a.Lobby == lobby.Id && a.State == "waiting");
    if (lobby.Members.Count >= lobby.Max) throw new Refusal(409, "Game is full.");
    if (lobby.Members.Count + waiting >= lobby.Max) throw new Refusal(409, "Every open slot has a pending join request. Try again shortly.");
    if (!lobby.SameClass && lobby.Classes().Contains(ask.Class)) throw new Refusal(409, "Party already has that class.");
    if (lobby.MasteryLimit > 0 && Num(body["mastery"]) > lobby.MasteryLimit)
        throw new Refusal(409, $"Requires Mastery {lobby.MasteryLimit} or lower.");
    if (lobby.MinMythic > 0 && Num(body["best"]) < lobby.MinMythic)
        throw new Refusal(409, $"Requires Mythic {lobby.MinMythic} cleared.");
    asks[ask.Id] = ask;
    return new JsonObject
    {
        ["ask"] = ask.Id, ["seconds"] = (int)askWait.TotalSeconds, ["lobby"] = new JsonObject { ["name"] = lobby.Name },
    };
}

JsonNode AskState(JsonNode body)
{
    if (!asks.TryGetValue(Text(body["ask"]), out Ask ask)) throw new Refusal(404, "Join request expired.");
    var state = new JsonObject { ["state"] = ask.State };
    if (ask.Join != null) state["join"] = ask.Join.DeepClone();
    if (ask.Reason != null) state["reason"] = ask.Reason;
    return state;
}

JsonNode CancelAsk(JsonNode body)
{
    asks.Remove(Text(body["ask"]));
    return new JsonObject();
}

// Takes quiet games off the list and ends the asks nobody answered in time; answered asks are
// kept a while for their guests to read.
void Sweep()
{
    DateTime now = DateTime.UtcNow;
    foreach (Lobby lobby in lobbies.Values.Where(l => now - l.Seen > lobbyQuiet).ToList()) lobbies.Remove(lobby.Id);
    foreach (Ask ask in asks.Values.ToList())
    {
        if (ask.State == "waiting" && !lobbies.ContainsKey(ask.Lobby)) ask.State = "gone";
        else if (ask.State == "waiting" && now - ask.At > askWait) ask.State = "expired";
        if (now - ask.At > askWait * 10) asks.Remove(ask.Id);
    }
}

static string Text(JsonNode node) => node?.ToString() ?? "";

static int Num(JsonNode node) => int.TryParse(Text(node), out int value) ? value : 0;

static string Random(int letters) =>
    new(Enumerable.Range(0, letters).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());

sealed class Lobby
{
    public string Id, Secret, Code, From, Address, Local, Punch, Mode, Name, Host, HostClass, Password;
    public string Difficulty, Version, Protocol, Playing = "";
    public int Port, GatePort, Max, MasteryLimit, MinMythic;
    public bool Listed, SameClass, Pause, Xp;
    public JsonArray Vpn = new(), Members = new();
    public DateTime Seen;

    public IEnumerable<string> Classes() => Members.Select(m => m?["class"]?.ToString() ?? "").Where(c => c.Length > 0).Distinct();
}

sealed class Ask
{
    public string Id, Lobby, From, Name, Class, Race, Mastery, Best, Punch, State = "waiting", Reason;
    public JsonObject Join;
    public DateTime At = DateTime.UtcNow;
    public string Key => Lobby + "|" + From + "|" + Name;
}

sealed class Refusal(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

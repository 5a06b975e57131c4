// Stand-in for the game's stats service (the launcher's StatsUrl): a small web service on
// 127.0.0.1 that keeps what the launcher sends in a folder and answers from it.
//   POST /run            a run record, gzip-compressed JSON (RunRecords); stored as sent
//   GET  /board?install= the board as '~'-separated lines (Leaderboard): season~<n>, then
//                        cutoff~(solo|group)~<class or size>~<level>~<ms> from the stored runs
//   POST /report         a log zip (LogBundle); stored, and answered with a reference made from it
// Usage: Stats [port] [data folder]   (defaults: 5380, ./stats-data)
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

int port = args.Length > 0 ? int.Parse(args[0]) : 5380;
string data = Path.GetFullPath(args.Length > 1 ? args[1] : "stats-data");
string runs = Path.Combine(data, "runs"), reports = Path.Combine(data, "reports");
Directory.CreateDirectory(runs);
Directory.CreateDirectory(reports);

const int Season = 1;
// How many places each chart has; the last of them is the cutoff.
const int ChartSize = 10;
// A clear as RunRecords reads it, as it stands in a stored record's lines ("<second> clear: <body>").
var clear = new Regex(@"clears level (\d+) at run minute [\d.]+ in (\d+) ms \(.*class (\d+)\): coop (\d+), gm (\d+), board (-?\d+), gear (\d+)(?:, modified (\d+))?(?:, hardcore (\d+))?(?:, party (\S+))?$");

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stats stand-in on http://127.0.0.1:{port}, keeping its data in {data}");

while (true)
{
    var context = await listener.GetContextAsync();
    try { Answer(context); }
    catch (Exception e) { Console.WriteLine(e.Message); Reply(context, 500, e.Message); }
}

void Answer(HttpListenerContext context)
{
    var request = context.Request;
    string route = request.HttpMethod + " " + request.Url!.AbsolutePath;
    Console.WriteLine(route);
    byte[] body = ReadBody(request);
    switch (route)
    {
        case "POST /run":
            // A record that isn't gzip JSON is refused, as the launcher expects of an answer.
            try { using var _ = JsonDocument.Parse(Unzip(body)); }
            catch (Exception e) when (e is InvalidDataException or JsonException) { Reply(context, 400, "not a gzip JSON run"); return; }
            File.WriteAllBytes(Path.Combine(runs, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Hash(body)[..8]}.json.gz"), body);
            Reply(context, 200, "ok");
            return;
        case "GET /board":
            Reply(context, 200, Board());
            return;
        case "POST /report":
            string reference = Hash(body)[..10];
            File.WriteAllBytes(Path.Combine(reports, reference + ".zip"), body);
            Reply(context, 200, reference);
            return;
    }
    Reply(context, 404, "not found");
}

// Each stored run's best clean geared clear goes on its chart: solo by class, group by size.
string Board()
{
    var charts = new Dictionary<string, List<(int Level, int Ms)>>();
    foreach (string file in Directory.GetFiles(runs, "*.json.gz"))
    {
        using var record = JsonDocument.Parse(Unzip(File.ReadAllBytes(file)));
        var best = new Dictionary<string, (int Level, int Ms)>();
        if (!record.RootElement.TryGetProperty("lines", out var lines))
            continue;
        foreach (var line in lines.EnumerateArray())
        {
            var m = clear.Match(line.GetString() ?? "");
            if (!m.Success || m.Groups[5].Value != "0" || m.Groups[7].Value != "1" || m.Groups[8].Value == "1" || m.Groups[9].Success)
                continue;
            string chart = m.Groups[4].Value == "0"
                ? "solo~" + m.Groups[3].Value
                : "group~" + m.Groups[10].Value.Split(';').Count(p => p.Split(':').Length == 6);
            var score = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            if (!best.TryGetValue(chart, out var had) || Better(score, had))
                best[chart] = score;
        }
        foreach (var (chart, score) in best)
            (charts.TryGetValue(chart, out var list) ? list : charts[chart] = new()).Add(score);
    }
    var text = new StringBuilder($"season~{Season}\n");
    foreach (var (chart, scores) in charts.OrderBy(c => c.Key, StringComparer.Ordinal))
    {
        var last = scores.OrderByDescending(s => s.Level).ThenBy(s => s.Ms).Take(ChartSize).Last();
        text.Append($"cutoff~{chart}~{last.Level}~{last.Ms}\n");
    }
    return text.ToString();
}

static bool Better((int Level, int Ms) a, (int Level, int Ms) b) => a.Level > b.Level || a.Level == b.Level && a.Ms < b.Ms;

static byte[] ReadBody(HttpListenerRequest request)
{
    using var copy = new MemoryStream();
    request.InputStream.CopyTo(copy);
    return copy.ToArray();
}

static byte[] Unzip(byte[] gz)
{
    using var source = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
    using var copy = new MemoryStream();
    source.CopyTo(copy);
    return copy.ToArray();
}

static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

static void Reply(HttpListenerContext context, int status, string text)
{
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    context.Response.StatusCode = status;
    context.Response.ContentType = "text/plain; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

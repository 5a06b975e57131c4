using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace DalteNor.Launcher;

/// <summary>
/// Runs are sent one file per request.
/// A run only moves out of the outbox once the server has answered, so a dropout never loses one.
/// </summary>
internal static class RunUpload
{
    /// <summary>
    /// The stats address comes from assembly metadata; a trailing slash is trimmed so appending
    /// "/run" or "/board" never yields a double slash. With no such entry it is empty and uploads
    /// are switched off.
    /// </summary>
    private static readonly string StatsUrl = (typeof(RunUpload).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "StatsUrl")?.Value ?? "").TrimEnd('/');

    public static bool IsConfigured => StatsUrl.Length > 0;

    private static readonly TimeSpan RunTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan BoardTimeout = TimeSpan.FromSeconds(30);
    private static readonly HttpClient Client = CreateClient();

    /// <summary>
    /// Connects preferring IPv4, so small uploads and board checks don't time out on networks
    /// whose IPv6 path is broken.
    /// </summary>
    private static HttpClient CreateClient()
    {
        HttpClient client = new(new SocketsHttpHandler
        {
            ConnectCallback = CoopAgent.ConnectPreferringIPv4Async,
            AutomaticDecompression = DecompressionMethods.GZip,
        });
        // Each request carries its own cancellation timeout instead, since runs, board fetches and
        // reports need different limits on one shared client.
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalteNorLauncher");
        return client;
    }
    private static readonly TimeSpan ReportTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Sends every waiting run, stopping at the first one to try later so it is retried. Returns how many were accepted.</summary>
    public static async Task<int> SendRunsAsync(GameFolder folder)
    {
        if (!IsConfigured)
            return 0;

        int sent = 0;
        foreach (string file in RunRecords.Pending(RunRecords.Outbox(folder)))
        {
            // The outbox file is sent as stored and labelled gzip, so it must already be
            // gzip-compressed JSON; nothing here compresses it.
            ByteArrayContent body = new(await File.ReadAllBytesAsync(file));
            body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            body.Headers.ContentEncoding.Add("gzip");

            (Delivery delivery, string trouble) =
                await PostAsync("/run", body, RunTimeout);
            if (delivery == Delivery.TryLater)
            {
                LauncherLog.Write(folder, "Run upload: " + trouble);
                // Stopping rather than skipping keeps the remaining runs for the next call, since
                // the server or network is likely still unreachable.
                break;
            }
            // A refused run is deleted too: the server answered, so resending it would be refused
            // again.
            File.Delete(file);
            if (delivery == Delivery.Accepted)
                sent++;
        }
        return sent;
    }

    /// <summary>
    /// The board's JSON, preferring the live server and falling back to the mirror when there is one.
    /// Throws only when neither source answers.
    /// </summary>
    public static async Task<string> GetBoardAsync(string installId)
    {
        string live = StatsUrl + "/board?install=" + Uri.EscapeDataString(installId);
        string mirror = Mirror.BoardUrl;
        Exception? firstProblem = null;
        foreach (string url in mirror.Length > 0 ? new[] { live, mirror } : new[] { live })
        {
            try { return await FetchBoardAsync(url); }
            catch (Exception ex) when (Web.IsProblem(ex))
            {
                // The live server's failure is the one reported, since the mirror is only a
                // fallback.
                firstProblem ??= ex;
            }
        }
        // The loop always tries at least the live address, so reaching here means every attempt
        // threw and firstProblem is set.
        throw firstProblem!;
    }

    private static async Task<string> FetchBoardAsync(string url)
    {
        using CancellationTokenSource timeout = new(BoardTimeout);
        using HttpResponseMessage response = await Client.GetAsync(url, timeout.Token);
        response.EnsureSuccessStatusCode();
        // The same timeout covers reading the body, so a stalled download also fails after 30
        // seconds.
        return await response.Content.ReadAsStringAsync(timeout.Token);
    }

    /// <summary>Sends a report zip and returns the report's id.</summary>
    public static async Task<string> SendReportAsync(string zip)
    {
        ByteArrayContent body = new(await File.ReadAllBytesAsync(zip));
        body.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        using CancellationTokenSource timeout = new(ReportTimeout);
        using HttpResponseMessage response = await Client.PostAsync(StatsUrl + "/report", body, timeout.Token);
        response.EnsureSuccessStatusCode();
        // The server's reply body is the report id; surrounding whitespace or a trailing newline
        // is dropped.
        return (await response.Content.ReadAsStringAsync(timeout.Token)).Trim();
    }

    private enum Delivery { Accepted, Refused, TryLater }

    /// <summary>
    /// Only a dropped connection or an outage means "try again later"; an answer the server gave —
    /// even a failure one — means trying again would change nothing, so it shouldn't keep resending.
    /// </summary>
    private static async Task<(Delivery Delivery, string Trouble)> PostAsync(string path, HttpContent body, TimeSpan limit)
    {
        try
        {
            using CancellationTokenSource timeout = new(limit);
            using HttpResponseMessage response = await Client.PostAsync(StatsUrl + path, body, timeout.Token);
            // A 5xx or an unexpected status still counts as an answer here; Judge decides whether
            // it is worth retrying.
            return (Judge((int)response.StatusCode), "the stats server answered " + (int)response.StatusCode);
        }
        catch (Exception ex) when (Web.IsProblem(ex))
        {
            return (Delivery.TryLater, ex.InnerException is null ? ex.Message : ex.Message + " (" + ex.InnerException.Message + ")");
        }
    }

    private static Delivery Judge(int status)
    {
        if (status is >= 200 and < 300)
            return Delivery.Accepted;
        // 408 and 429 are client-range codes that still mean "later", so they are kept out of
        // Refused. For example 404 is Refused, 429 and 503 are TryLater.
        if (status is >= 400 and < 500 && status != (int)HttpStatusCode.RequestTimeout && status != (int)HttpStatusCode.TooManyRequests)
            return Delivery.Refused;
        return Delivery.TryLater;
    }
}

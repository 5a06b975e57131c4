using System.Net;
using System.Net.Http.Headers;

namespace DalteNor.Launcher;

// One HttpClient for the whole launcher: it pools connections and holds no per-request timeout,
// so a long download can never be aborted by it; the stall limit below does the dropped-link part.
internal static class Web
{
    public static readonly HttpClient Client = CreateClient();

    private const int BufferSize = 80 * 1024;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(30);
    /// <summary>
    /// After the third dropped attempt the error is passed up as an HttpRequestException, so the
    /// caller can try another source.
    /// </summary>
    private const int AttemptsPerSource = 3;           // a dropped link gets retried in place before falling back

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalteNorLauncher");
        return client;
    }

    /// Fetches into `partial`, continuing an earlier attempt with an HTTP Range request when
    /// the file is there, and retrying a dropped link a few times. `partial` is kept when the
    /// download fails and left for the next attempt; reports bytes written so far, counting
    /// what was there before.
    public static async Task DownloadAsync(string url, string partial, Action<long> report, CancellationToken cancel)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadOnceAsync(url, partial, report, cancel);
                return;
            }
            catch (Exception e) when (IsDropped(e, cancel))
            {
                if (attempt >= AttemptsPerSource)
                    throw AsDownloadProblem(e);                // the caller moves on to the next source
                // The delay honours cancellation, so cancelling during the back-off stops at once
                // instead of waiting it out.
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), cancel);   // 2s, 4s: a flapping link gets a breath
            }
        }
    }

    /// Is this a link falling over (so retrying here, or on another source, is right) rather
    /// than an answer the caller has to hear? A server error, a stalled stream, a timeout
    /// and a broken connection count as falling over.
    private static bool IsDropped(Exception e, CancellationToken cancel)
    {
        // A user cancellation and a local disk failure are never retried. Retrying a full disk or
        // a locked file would fail the same way.
        if (cancel.IsCancellationRequested || e is LocalFileException) return false;
        if (e is HttpRequestException http) return IsRetryableStatus(http.StatusCode);
        return e is IOException or OperationCanceledException or TimeoutException;
    }

    /// <summary>
    /// No status code means the connection itself failed. 5xx, 408 and 429 are worth retrying;
    /// other 4xx answers won't change on a retry.
    /// </summary>
    private static bool IsRetryableStatus(HttpStatusCode? status) =>
        status is null or >= HttpStatusCode.InternalServerError
               or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

    private static HttpRequestException AsDownloadProblem(Exception e) => e switch
    {
        HttpRequestException http => http,
        OperationCanceledException => new HttpRequestException(
            Loc.T("No data arrived for {0:0} seconds", StallLimit.TotalSeconds), e),
        _ => new HttpRequestException(e.Message, e),
    };

    /// The disk is the user's machine, not the link: anything that goes wrong with it is
    /// marked, so fetching code can let it alone instead of switching to the next source.
    private static async Task<T> OnDisk<T>(string path, Func<Task<T>> work)
    {
        try { return await work(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new LocalFileException(path, e); }
    }

    private static Task OnDisk(string path, Func<Task> work) =>
        OnDisk(path, async () => { await work(); return true; });

    private static void DeleteMismatchedPartial(string partial)
    {
        try { File.Delete(partial); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new LocalFileException(partial, e); }
    }

    private sealed class LocalFileException : InvalidOperationException
    {
        public LocalFileException(string path, Exception cause)
            : base(Loc.T("Couldn't write {0} ({1}).", Path.GetFileName(path),
                cause.Message.TrimEnd('.')), cause) { }
    }

    private static async Task DownloadOnceAsync(string url, string partial, Action<long> report, CancellationToken cancel)
    {
        // The current partial length is re-read on every attempt, so a retry continues from what
        // the previous attempt wrote.
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // The stall check measures from the last buffer read, not from the whole transfer.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);
        // The stall clock also covers waiting for response headers, not only the body.
        stall.CancelAfter(StallLimit);
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        // A range the server can't satisfy: the partial is either the whole file or doesn't match it.
        if (have > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Without a declared total, or with one equal to the partial, the partial is taken
            // as the whole file.
            if (response.Content.Headers.ContentRange?.Length is not { } size || size == have)
            { report(have); return; }
            // The partial is deleted before throwing, so the next attempt downloads from the
            // start.
            DeleteMismatchedPartial(partial);
            throw new HttpRequestException(Loc.T("The partly downloaded file didn't match and was started over"));
        }
        response.EnsureSuccessStatusCode();

        // A server that ignores the Range header answers 200 with the whole body. The file is then
        // recreated instead of appended to, and progress restarts at zero.
        bool resumed = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        long received = resumed ? have : 0;
        using (var source = await response.Content.ReadAsStreamAsync(stall.Token))
        using (var file = await OnDisk(partial, () => Task.FromResult(new FileStream(
            partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write,
            FileShare.None, BufferSize, useAsync: true))))
        {
            var buffer = new byte[BufferSize];
            int read;
            var lastReport = DateTime.MinValue;
            report(received);
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, stall.Token)) > 0)
            {
                stall.CancelAfter(StallLimit);   // data is arriving: the stall clock starts over
                // Writes use the caller's token rather than the stall token, so a slow disk is
                // never mistaken for a stalled link.
                await OnDisk(partial, () => file.WriteAsync(buffer, 0, read, cancel));
                received += read;
                // Progress is reported at most every 100 ms, plus once at the start and once at
                // the end, so the UI is not flooded per buffer.
                if (DateTime.UtcNow - lastReport >= ProgressInterval)
                {
                    lastReport = DateTime.UtcNow;
                    report(received);
                }
            }
            await OnDisk(partial, () => file.FlushAsync(cancel));
            report(received);
        }
    }

    /// A plain sentence for what went wrong, instead of a raw exception message.
    public static string Describe(Exception e) => e switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } => Loc.T("No release is published yet."),
        HttpRequestException { StatusCode: { } status } => Loc.T("GitHub answered with an error ({0}). Try again in a moment.", (int)status),
        HttpRequestException or TaskCanceledException => Loc.T("Couldn't reach GitHub. Check your connection and try again."),
        _ => Loc.T("The release information couldn't be read. Try again in a moment."),
    };

    /// True when the problem was the connection rather than something wrong locally.
    public static bool IsProblem(Exception e) => e is HttpRequestException or TaskCanceledException;
}

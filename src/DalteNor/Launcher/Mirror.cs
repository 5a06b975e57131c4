using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNor.Launcher;

/// <summary>
/// Files are hosted on GitHub; players who can't reach GitHub's download servers need to use a file
/// mirror instead. The mirror holds the same files under keys taken from their GitHub addresses, so
/// anything written against GitHub works unchanged — we only have to know where to look.
/// </summary>
internal static class Mirror
{
    /// <summary>
    /// Set by the first GitHub failure and never cleared, so the mirror stays first for the rest of
    /// the run. It is written from whichever thread ran the download, without a lock.
    /// </summary>
    private static bool s_primaryFailed;

    // Set when the launcher is built, as the assembly metadata "MirrorUrl". Left empty, GitHub is the
    // only place we look.
    private static readonly string BaseUrl = (typeof(Mirror).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "MirrorUrl")?.Value ?? "")
        .TrimEnd('/');

    // Time zone ids (Windows and IANA) used in China, where GitHub is often slow or unreachable. Not proof
    // of where the player is, but a good hint for which source to try first.
    private static readonly string[] ChinaTimeZones =
    [
        "China Standard Time",      // Windows
        "Asia/Shanghai", "Asia/Urumqi", "Asia/Chongqing", "Asia/Harbin",
        "PRC",
    ];

    /// <summary>
    /// Read once at start-up; a time zone changed while the launcher runs makes no difference until
    /// it is restarted.
    /// </summary>
    private static readonly bool InChina = ChinaTimeZones.Contains(TimeZoneInfo.Local.Id);

    /// <summary>
    /// True once the mirror looks better to use than GitHub on this computer
    /// </summary>
    private static bool PreferMirror => InChina || s_primaryFailed;

    private static string ReleasesUrl => $"https://github.com/{UpdateCheck.Repository}/releases/";

    /// <summary>
    /// Where the leaderboard is read from on the mirror; empty when no mirror is configured.
    /// </summary>
    public static string BoardUrl => BaseUrl.Length > 0 ? BaseUrl + "/board/board.txt" : "";

    /// <summary>
    /// Where a GitHub address is stored on the mirror.
    ///
    /// Release downloads keep their path after "download/" ("download/alpha/&lt;file&gt;" → "alpha/&lt;file&gt;"),
    /// the latest release's go under "latest/", and anything else under "third-party/&lt;file name&gt;".
    /// </summary>
    public static string KeyFor(string url)
    {
        // Both prefixes end in "/" and the latest one is checked first, because a latest address
        // also starts with "releases/" but not with "releases/download/".
        string release = ReleasesUrl + "download/";
        string latest = ReleasesUrl + "latest/download/";
        if (url.StartsWith(latest, StringComparison.Ordinal))
            return "latest/" + url.Substring(latest.Length);
        if (url.StartsWith(release, StringComparison.Ordinal))
            return url.Substring(release.Length);
        // Only the file name is kept, so two third-party addresses ending in the same file name
        // share one mirror key.
        return "third-party/" + Path.GetFileName(new Uri(url).AbsolutePath);
    }

    /// <summary>
    /// Everywhere <paramref name="url"/> can be fetched from, best place first: GitHub's, then the mirror.
    ///
    /// The mirror leads only where GitHub is known to be slow or unreachable — in China (judged by
    /// <see cref="InChina"/>) and, once a GitHub download has failed, everywhere else.
    /// </summary>
    private static IEnumerable<string> Sources(string url)
    {
        if (BaseUrl.Length == 0)                    // no mirror configured
            return new[] { url };

        string mirror = BaseUrl + "/" + KeyFor(url);
        return PreferMirror ? new[] { mirror, url } : new[] { url, mirror };
    }

    /// <summary>
    /// Fetches <c>url</c> with <paramref name="fetch"/>, trying the mirror if necessary.
    ///
    /// A failure to reach that server is given to the next source. Anything else failing still fails as before:
    /// such as a hash check failing, that should stop what we're doing and not get overwritten by another download
    /// </summary>
    public static async Task<T> TryEachAsync<T>(string url, CancellationToken cancel, Func<string, Task<T>> fetch)
    {
        Exception? firstProblem = null;
        foreach (var source in Sources(url))
        {
            try
            {
                // The first source that succeeds ends the loop, so later sources are never
                // contacted.
                return await fetch(source);
            }
            catch (Exception e) when (Web.IsProblem(e) && !cancel.IsCancellationRequested)
            {
                // The first failure is the one rethrown. When the mirror leads, that is the
                // mirror's error, not GitHub's.
                firstProblem ??= e;
                // Only the GitHub address counts as the primary failing. A mirror failure never
                // changes the order.
                if (source == url)                  // GitHub failed: prefer the mirror for the rest of this run
                    s_primaryFailed = true;
            }
        }
        // Reached only after every source failed with a network problem, so firstProblem is set.
        // Sources always yields at least one address.
        throw firstProblem!;
    }

    public static Task TryEachAsync(string url, CancellationToken cancel, Func<string, Task> fetch) =>
        TryEachAsync(url, cancel, async s => { await fetch(s); return true; });
}

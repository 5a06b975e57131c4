/*
 * Writes damaged manifest caches into the launcher data folder. It checks that LoadCached treats
 * each one as nothing cached and returns null instead of throwing.
 */
using DalteNor.Launcher;
using Xunit;

namespace ElvoBex.Tests;

public class UpdateCheckTests
{
    [Fact]
    public void ADamagedCachedManifestReadsAsNothingCached()
    {
        var folder = GameFolder.Find();
        var cache = Path.Combine(folder.LauncherData, "manifest.json");
        Directory.CreateDirectory(folder.LauncherData);
        try
        {
            // A missing key, a wrong cast, a malformed number and malformed JSON.
            foreach (var damaged in new[]
            {
                "{}",
                "{\"version\": 5}",
                "{\"version\": \"1.2\", \"packages\": [{\"name\": \"a\", \"url\": \"u\", \"sha256\": \"s\", \"size\": \"big\"}]}",
                "{\"version\": ",
            })
            {
                File.WriteAllText(cache, damaged);
                // A new UpdateCheck reads the file just written for each case.
                Assert.Null(new UpdateCheck(folder).LoadCached());
            }
        }
        finally
        {
            // The cache file is removed whether or not the asserts pass.
            File.Delete(cache);
        }
    }
}

/*
 * Tests UpdateService against a manifest and a download file written into WebDir, which the tests
 * expect to be served under Site. The first test shows that CheckAsync returns null when there is
 * no manifest, when the version is not newer and when the manifest is malformed, and returns the
 * full record for a valid newer version. The second shows that staging with a wrong hash returns
 * false and leaves the executable unchanged. Each test deletes its files in finally.
 */
using System.Net.Http;

namespace SolveRen.Tests;

/// <summary>更新通道（web 替身）：检查更新与下载校验的拒绝。</summary>
public class UpdateTests
{
    private const string Site = "https://launcher-updates.example/";
    private static string Manifest => Path.Combine(TestHost.WebDir, "version.json");

    [Fact]
    public async Task Update_check_returns_info_only_for_a_valid_manifest_of_a_newer_version()
    {
        try
        {
            // With no manifest, the check must return null.
            File.Delete(Manifest);
            Assert.Null(await UpdateService.CheckAsync());
            // Covers the same version, a two-part version, an older version, truncated JSON, a
            // non-numeric version and an empty object.
            foreach (var bad in new[] { """{"version":"1.0.0"}""", """{"version":"1.0"}""", """{"version":"0.9.9"}""", """{"version":"1.2""", """{"version":"v1.x"}""", "{}" })
            {
                File.WriteAllText(Manifest, bad);
                Assert.Null(await UpdateService.CheckAsync());
            }
            File.WriteAllText(Manifest, $$"""{"version":"1.0.1","downloadUrl":"{{Site}}SolveRen-1.0.1.exe","sha256":"AB12"}""");
            // Record equality checks the version, the download URL, Site as the third value and
            // the hash all at once.
            Assert.Equal(new UpdateInfo("1.0.1", Site + "SolveRen-1.0.1.exe", Site, "AB12"), await UpdateService.CheckAsync());
        }
        finally { File.Delete(Manifest); }
    }

    [Fact]
    public async Task Staging_refuses_a_download_with_a_wrong_sha256_and_keeps_the_exe()
    {
        // A byte snapshot of the assembly that holds UpdateService, so any overwrite shows up.
        var exe = typeof(UpdateService).Assembly.Location;
        var before = File.ReadAllBytes(exe);
        var download = Path.Combine(TestHost.WebDir, "SolveRen-1.0.1.exe");
        try
        {
            File.WriteAllBytes(download, [1, 2, 3]);
            using (var http = new HttpClient())   // 替身确实送得出这个文件，拒绝只能来自校验
                Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(Site + "SolveRen-1.0.1.exe"));
            // The three bytes are served, but the hash given does not match them, so staging must
            // return false.
            Assert.False(await UpdateService.TryStageUpdateAsync(new UpdateInfo("1.0.1", Site + "SolveRen-1.0.1.exe", Site, new string('0', 64))));
            Assert.Equal(before, File.ReadAllBytes(exe));
            // Staging must not leave a .new file beside the executable.
            Assert.False(File.Exists(exe + ".new"));
        }
        finally { File.Delete(download); }
    }
}

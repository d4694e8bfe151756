/*
 * Tests the pan uploader against a local stub server that stores uploads under a temporary folder,
 * so uploaded files can be read back from disk. Authorize performs an authorization-code exchange
 * with the stub to obtain working tokens. The tests cover an upload spanning several blocks, a
 * refresh after the access token is refused, and retries running out when called through
 * BackupManager.
 */
using System.Net.Http;
using System.Text.Json;
using Core.Backup;
using Core.Configuration;
using Core.Domain;
using Core.Infrastructure;

namespace Tests.Core;

public class BaiduPanUploaderTests
{
    /// <summary>
    /// Asks the stub for a code and then swaps it for access and refresh tokens, using the same
    /// client key and secret that Uploader passes. The calls block through
    /// GetAwaiter().GetResult(). It is internal, so other test classes in the assembly can call it.
    /// </summary>
    internal static (string Access, string Refresh) Authorize(string url)
    {
        using var http = new HttpClient();
        string Get(string path) => http.GetStringAsync(url + path).GetAwaiter().GetResult();
        var code = JsonDocument.Parse(Get("/oauth/2.0/authorize?client_id=test-app-key&response_type=code&redirect_uri=oob")).RootElement.GetProperty("code").GetString();
        var tokens = JsonDocument.Parse(Get($"/oauth/2.0/token?grant_type=authorization_code&code={code}&client_id=test-app-key&client_secret=test-secret-key&redirect_uri=oob")).RootElement;
        return (tokens.GetProperty("access_token").GetString()!, tokens.GetProperty("refresh_token").GetString()!);
    }

    private static BaiduPanUploader Uploader(string url, string access, string refresh)
        => new(new BaiduPanConfig(access, refresh, "test-app-key", "test-secret-key"), "/apps/dbm", url, url, url);

    [Fact]
    public void Upload_SeveralBlocks_ArrivesByteForByteInTargetFolder()
    {
        using var temp = new TempDir();
        using var pan = new StubServer("baidu_pan.py", "--root", temp.File("pan"));
        var (access, refresh) = Authorize(pan.Url);
        // Just over 9 MiB with an odd 123-byte tail, so the size is not a whole number of MiB and,
        // as the test name says, the upload spans several blocks.
        var data = new byte[9 * 1024 * 1024 + 123];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(temp.File("db.bak.gz"), data);

        // The last argument is a remote subfolder placed under the root, which the assertion below
        // reads back from disk.
        var result = Uploader(pan.Url, access, refresh).UploadWithRetry(temp.File("db.bak.gz"), 1, "2024/03");

        // Expects success on the first of one allowed attempt, not exhausted, and no failure
        // reason.
        Assert.Equal(new UploadResult(TaskResult.Success, 1, false, null), result);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(temp.Path, "pan", "apps", "dbm", "2024", "03", "db.bak.gz")));
    }

    [Fact]
    public void RefusedToken_IsRefreshed_ThenUploadAndMkdirSucceed()
    {
        using var temp = new TempDir();
        using var pan = new StubServer("baidu_pan.py", "--root", temp.File("pan"));
        var (_, refresh) = Authorize(pan.Url);
        File.WriteAllText(temp.File("a.txt"), "hello");
        // Starts with an access token the stub doesn't know and a valid refresh token, so a
        // successful upload shows that the uploader refreshed. EnsureRemoteDirectory must then
        // succeed as well.
        var uploader = Uploader(pan.Url, "stale-token", refresh);

        var result = uploader.UploadWithRetry(temp.File("a.txt"), 1);
        uploader.EnsureRemoteDirectory("empty/dir");

        Assert.Equal(TaskResult.Success, result.Result);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(temp.Path, "pan", "apps", "dbm", "a.txt")));
        Assert.True(Directory.Exists(Path.Combine(temp.Path, "pan", "apps", "dbm", "empty", "dir")));
    }

    [Fact]
    public void UnreachableServer_ExhaustsRetries_WithFailure_ThroughBackupManager()
    {
        using var temp = new TempDir();
        File.WriteAllText(temp.File("a.txt"), "hello");
        var manager = new BackupManager(new LocalStore(temp.File("db.sqlite")));
        // Before any uploader is attached, BackupManager's upload already returns Failure.
        Assert.Equal(TaskResult.Failure, manager.UploadWithRetry(temp.File("a.txt"), 2).Result);
        // Points the uploader at a local port with nothing listening and uses dummy tokens.
        manager.UseBaiduPanUploader(Uploader("http://127.0.0.1:9", "t", "r"));

        var result = manager.UploadWithRetry(temp.File("a.txt"), 2);

        Assert.Equal(TaskResult.Failure, result.Result);
        // With a limit of 2, both attempts are used and the result is marked Exhausted.
        Assert.Equal(2, result.Attempts);
        Assert.True(result.Exhausted);
        Assert.False(string.IsNullOrEmpty(result.FailureReason));
    }
}

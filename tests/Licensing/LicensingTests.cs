/*
 * Tests the licensing client against the vendor Python server. It covers HttpLicenseGate status
 * checks, the WriteGuard and UpdatePromptPolicy rules, and the update check and download. The gate
 * reports every failure as Unlicensed: a rejected key, a missing key or an unreachable server.
 * HttpUpdateService instead throws UpdateApiException when the server cannot be reached. Rewrite
 * sits between the update service and the server to alter replies.
 */
using System.Net.Http;
using System.Text;
using Licensing.Access;
using Licensing.Http;
using Licensing.Models;
using Licensing.Update;

namespace Tests.Licensing;

public class LicensingTests
{
    /// <summary>
    /// The default key KEY-1 is one the vendor server rejects, as the first test expects; passing
    /// null builds a config with no key.
    /// </summary>
    private static LicensingClientConfig Config(string url, string? key = "KEY-1") => new(url, "DBM", "YOUR_API_KEY", key);

    [Fact]
    public async Task Gate_IsUnlicensed_WithServersReason_AndWithoutKey_NeverSavesKey()
    {
        using var temp = new TempDir();
        using var vendor = new StubServer("vendor_server.py", "--packages", temp.Path);
        var saved = new List<string>();

        // saved.Add is the callback that receives keys, so an empty list at the end shows no key
        // was saved.
        using var gate = new HttpLicenseGate(Config(vendor.Url), temp.File("state"), saved.Add);
        var checkedStatus = await gate.CheckAsync(CancellationToken.None);
        // Registering a rejected key leaves the gate Unlicensed, and Current then holds that same
        // status object.
        var registered = await gate.RegisterAsync("KEY-2", CancellationToken.None);
        using var noKey = new HttpLicenseGate(Config(vendor.Url, null), temp.File("state"), saved.Add);
        // Port 9 on loopback has no listener here, so the check reaches no server.
        using var offline = new HttpLicenseGate(Config("http://127.0.0.1:9"), temp.File("state"), saved.Add);

        // The reason text comes from the server with the key inserted; 0 and null fill the
        // remaining status fields.
        Assert.Equal(new LicenseStatus(LicenseStatusKind.Unlicensed, "授权码 KEY-1 无效或未激活", 0, null), checkedStatus);
        Assert.Equal(LicenseStatusKind.Unlicensed, registered.Kind);
        Assert.Same(registered, gate.Current);
        Assert.Equal(LicenseStatusKind.Unlicensed, (await noKey.CheckAsync(CancellationToken.None)).Kind);
        Assert.Equal(LicenseStatusKind.Unlicensed, (await offline.CheckAsync(CancellationToken.None)).Kind);
        Assert.Empty(saved);
        // None of these calls created the state file.
        Assert.False(File.Exists(temp.File("state")));
    }

    [Fact]
    public void WriteGuard_AndPromptPolicy_Rules()
    {
        Assert.True(WriteGuard.IsWriteAllowed(LicenseStatusKind.Licensed));
        Assert.True(WriteGuard.IsWriteAllowed(LicenseStatusKind.Grace));
        Assert.False(WriteGuard.IsWriteAllowed(LicenseStatusKind.Unlicensed));
        // default(LicenseStatusKind) is refused like Unlicensed.
        Assert.False(WriteGuard.IsWriteAllowed(default), "a status not yet known allows no write");

        // Mandatory is shown whatever the versions and flag. For Optional, equal second and third
        // versions with a false flag give None, while a true flag or a differing version shows the
        // prompt. UpToDate never prompts.
        Assert.Equal(UpdatePromptDecision.Mandatory, UpdatePromptPolicy.Decide(UpdateKind.Mandatory, "2.0.0", "2.0.0", false));
        Assert.Equal(UpdatePromptDecision.Optional, UpdatePromptPolicy.Decide(UpdateKind.Optional, "2.0.0", "2.0.0", true));
        Assert.Equal(UpdatePromptDecision.None, UpdatePromptPolicy.Decide(UpdateKind.Optional, "2.0.0", "2.0.0", false));
        Assert.Equal(UpdatePromptDecision.Optional, UpdatePromptPolicy.Decide(UpdateKind.Optional, "2.1.0", "2.0.0", false));
        Assert.Equal(UpdatePromptDecision.None, UpdatePromptPolicy.Decide(UpdateKind.UpToDate, "1.0.0", null, true));
    }

    [Fact]
    public async Task UpdateCheck_VerifiesSignature_DownloadVerifiesHash()
    {
        using var temp = new TempDir();
        File.WriteAllBytes(temp.File("2.1.0.zip"), Encoding.UTF8.GetBytes("package bytes"));
        File.WriteAllText(temp.File("2.1.0.notes.txt"), "修复若干问题");
        using var vendor = new StubServer("vendor_server.py", "--packages", temp.Path);

        // Checking from 1.0.0 against a folder holding 2.1.0.zip and its notes gives an optional
        // update with a valid signature.
        var good = await new HttpUpdateService(Config(vendor.Url)).CheckForUpdateAsync("1.0.0", CancellationToken.None);
        // The reply is altered after signing, so the signature fails and the result falls back to
        // UpToDate instead of offering the changed package.
        var tampered = await new HttpUpdateService(Config(vendor.Url), new Rewrite("2.1.0.zip", "2.0.9.zip")).CheckForUpdateAsync("1.0.0", CancellationToken.None);
        var downloaded = await new HttpUpdateDownloader().DownloadAsync(good, null, CancellationToken.None);
        // The same update with a hash of 64 zeros, which the downloaded bytes cannot match.
        var mismatch = await new HttpUpdateDownloader().DownloadAsync(good with { Sha256 = new string('0', 64) }, null, CancellationToken.None);

        Assert.Equal((UpdateKind.Optional, "2.1.0", "修复若干问题", true), (good.Kind, good.LatestVersion, good.ReleaseNotes, good.SignatureValid));
        Assert.Equal((UpdateKind.UpToDate, false), (tampered.Kind, tampered.SignatureValid));
        Assert.True(downloaded.Success);
        Assert.Equal("package bytes", File.ReadAllText(downloaded.LocalPath!));
        Assert.False(mismatch.Success);
        Assert.Contains("SHA-256", mismatch.FailureReason);
        // Unlike the license gate, the update check throws when nothing answers.
        await Assert.ThrowsAsync<UpdateApiException>(() => new HttpUpdateService(Config("http://127.0.0.1:9")).CheckForUpdateAsync("1.0.0", CancellationToken.None));
    }

    /// <summary>Alters the reply body on its way back, as a man in the middle would.</summary>
    private sealed class Rewrite : DelegatingHandler
    {
        private readonly string _from;
        private readonly string _to;

        /// <summary>
        /// The inner HttpClientHandler sends the real request; this handler only changes the reply.
        /// </summary>
        public Rewrite(string from, string to) : base(new HttpClientHandler())
        {
            _from = from;
            _to = to;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Reads the whole body as text so that a plain string replace can alter it.
            var body = await response.Content.ReadAsStringAsync();
            // The new content is always labeled UTF-8 JSON, whatever the original headers said.
            response.Content = new StringContent(body.Replace(_from, _to), Encoding.UTF8, "application/json");
            return response;
        }
    }
}

/*
 * Checks the encrypted configuration file and the two small protected files used by the service.
 * ConfigManager pairs an AesConfigCipher with a path and a passphrase. Save writes ciphertext, and
 * Load with the same passphrase returns an equal config. A wrong passphrase or an altered file
 * makes Load throw CryptographicException.
 */
using System.Security.Cryptography;
using Core.Configuration;
using Core.Security;

namespace Tests.Core;

public class SecurityTests
{
    /// <summary>
    /// A full AppConfig with one mirror target and RAID monitoring disabled; the values only need
    /// to survive a round trip.
    /// </summary>
    private static AppConfig Config(string hash) => new(
        new AuthConfig(hash, 3),
        new[] { new MirrorTarget("M1", "Server=db1", 60, "Sales") },
        Array.Empty<BackupJob>(),
        new FileSyncConfig("/src", "/dst", 60, true, "/apps/sync"),
        new BaiduPanConfig("at", "rt", "ak", "sk"),
        new DingTalkConfig("https://hook", "secret", 3, 600),
        new RetentionConfig(30, 90, false),
        RaidMonitorConfig.CreateDisabled());

    [Fact]
    public void ConfigManager_SavesEncrypted_LoadsWithPassphrase_FailsWithWrongOne()
    {
        using var temp = new TempDir();
        var path = temp.File("config.enc");
        var config = Config("hash");

        new ConfigManager(new AesConfigCipher(), path, "口令123").Save(config);
        var loaded = new ConfigManager(new AesConfigCipher(), path, "口令123").Load();

        // The file text must not show a plaintext value from the config.
        Assert.DoesNotContain("/apps/sync", File.ReadAllText(path));
        Assert.Equal("/apps/sync", loaded.FileSync.BaiduTargetDir);
        Assert.Equal("Sales", Assert.Single(loaded.MirrorTargets).MonitoredDatabases);
        Assert.Equal(config.DingTalk, loaded.DingTalk);
        Assert.Throws<CryptographicException>(() => new ConfigManager(new AesConfigCipher(), path, "wrong").Load());
        // Inserting four characters at offset 10 corrupts the stored text while the passphrase
        // stays right.
        File.WriteAllText(path, File.ReadAllText(path).Insert(10, "AAAA"));
        Assert.Throws<CryptographicException>(() => new ConfigManager(new AesConfigCipher(), path, "口令123").Load());
    }

    [Fact]
    public void ProtectedFiles_RoundTrip_AndDelete()
    {
        using var temp = new TempDir();
        var passPath = temp.File("service.pass");
        var credPath = temp.File("install.cred");

        ServicePassphraseProtector.Save(passPath, "口令123");
        // The password holds a newline, so the round trip also checks that the stored form does
        // not split on line breaks.
        ServiceInstallCredentials.Save(credPath, @".\backup", "p@ss\nword");

        Assert.DoesNotContain("口令123", File.ReadAllText(passPath));
        Assert.Equal("口令123", ServicePassphraseProtector.Load(passPath));
        Assert.Equal((@".\backup", "p@ss\nword"), ServiceInstallCredentials.Load(credPath));
        ServicePassphraseProtector.Delete(passPath);
        ServiceInstallCredentials.Delete(credPath);
        // A second Delete of an already removed file must not throw.
        ServiceInstallCredentials.Delete(credPath);
        // Loading after Delete gives null instead of throwing.
        Assert.Null(ServicePassphraseProtector.Load(passPath));
        Assert.False(File.Exists(credPath));
    }
}

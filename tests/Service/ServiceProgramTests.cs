/*
 * Runs the built DataBackupMonitor.exe under mono as a separate process and checks it end to end.
 * ServiceProgramTests also holds helpers that FileSyncTests imports: a minimal AppConfig, a
 * process launcher that adds environment variables, and a 20-second WaitFor. ServiceCommandTests
 * drives the service-control flags against the sc.exe in stubs.
 */
using System.Diagnostics;
using Core.Configuration;
using Core.Infrastructure;
using Core.Security;

namespace Tests.Service;

public class ServiceProgramTests
{
    /// <summary>
    /// The service executable is expected beside the test assembly.
    /// </summary>
    internal static string ServiceExe => Path.Combine(AppContext.BaseDirectory, "DataBackupMonitor.exe");

    /// <summary>
    /// No mirror targets or backup jobs, with empty auth and DingTalk values; baidu, when given,
    /// replaces the empty Baidu settings.
    /// </summary>
    internal static AppConfig Config(string source, string backup, bool watch = false, int stability = 0, string excludes = "", BaiduPanConfig? baidu = null) => new(
        new AuthConfig(string.Empty, 5),
        Array.Empty<MirrorTarget>(),
        Array.Empty<BackupJob>(),
        new FileSyncConfig(source, backup, 1, watch, "/apps/dbm", ExcludeGlobs: excludes, StabilitySeconds: stability),
        baidu ?? new BaiduPanConfig(string.Empty, string.Empty, string.Empty, string.Empty),
        new DingTalkConfig(string.Empty, string.Empty, 1, 0),
        new RetentionConfig(30, 90, false));

    internal static Process Run(string args, IDictionary<string, string> env)
    {
        // The path is quoted so that a space in the build folder does not split the argument.
        var psi = new ProcessStartInfo("mono", $"\"{ServiceExe}\" {args}") { UseShellExecute = false };
        foreach (var pair in env)
        {
            // The given variables are added to the inherited environment or override it.
            psi.EnvironmentVariables[pair.Key] = pair.Value;
        }

        return Process.Start(psi)!;
    }

    /// <summary>
    /// Polls the condition for up to 20 seconds, then fails the test naming what was awaited.
    /// </summary>
    internal static void WaitFor(Func<bool> condition, string what)
        => Assert.True(SpinWait.SpinUntil(condition, 20000), "timed out waiting for " + what);

    [Fact]
    public void Start_WithDbmVariables_SyncsFolderIntoBackupFolderAndBaidu()
    {
        using var temp = new TempDir();
        using var pan = new StubServer("baidu_pan.py", "--root", temp.File("pan"));
        Directory.CreateDirectory(temp.File("src/sub"));
        Directory.CreateDirectory(temp.File("src/empty"));
        File.WriteAllText(temp.File("src/sub/报表.txt"), "数据");
        // Gets tokens from the pan server through the Baidu uploader tests' helper, so uploads are
        // accepted.
        var (access, refresh) = Tests.Core.BaiduPanUploaderTests.Authorize(pan.Url);
        new ConfigManager(new AesConfigCipher(), temp.File("config.enc"), "口令")
            .Save(Config(temp.File("src"), temp.File("backup"), baidu: new BaiduPanConfig(access, refresh, "test-app-key", "test-secret-key")));

        // The DBM_ variables point the process at the config, database, passphrase and pan server
        // used here; no arguments are passed.
        using var service = Run("", new Dictionary<string, string>
        {
            ["DBM_CONFIG_PATH"] = temp.File("config.enc"),
            ["DBM_DB_PATH"] = temp.File("db.sqlite"),
            ["DBM_STARTUP_PASSPHRASE"] = "口令",
            ["DBM_BAIDU_BASE_URL"] = pan.Url,
        });
        try
        {
            // A new LocalStore on each poll reads the database the service process is writing.
            WaitFor(() => new LocalStore(temp.File("db.sqlite")).GetFileSyncState(Path.Combine("sub", "报表.txt"))?.Status == global::Core.Domain.SyncStatus.Synced, "the synced state");
            Assert.Equal("数据", File.ReadAllText(temp.File("backup/sub/报表.txt")));
            // The pan copy lands under /apps/dbm, the Baidu target folder set in Config.
            Assert.Equal("数据", File.ReadAllText(temp.File("pan/apps/dbm/sub/报表.txt")));
            Assert.True(Directory.Exists(temp.File("backup/empty")));
            Assert.True(Directory.Exists(temp.File("pan/apps/dbm/empty")));
        }
        finally
        {
            // Killed in finally so that a failed assert does not leave the service running.
            service.Kill();
        }
    }
}

public class ServiceCommandTests
{
    [Fact]
    public void ServiceFlags_DriveScStandIn_WithExitCodes()
    {
        using var temp = new TempDir();
        // The stubs folder comes first on PATH so sc.exe resolves there; its state and the service
        // data stay in the temp folder.
        var env = new Dictionary<string, string>
        {
            ["PATH"] = Repo.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
            ["SC_STUB_DIR"] = temp.Path,
            ["DBM_DATA_DIR"] = temp.Path,
        };
        // This local function shadows the static Run, which is why the call inside names
        // ServiceProgramTests explicitly.
        int Run(string flag)
        {
            using var process = ServiceProgramTests.Run(flag, env);
            process.WaitForExit();
            return process.ExitCode;
        }

        // Select is lazy, so the flags run one by one, in order, while Assert.Equal enumerates
        // them. Repeating --start, --stop or --uninstall once already in that state gives exit
        // code 1.
        Assert.Equal(new[] { 0, 0, 1, 0, 1, 0, 1 }, new[] { "--install", "--start", "--start", "--stop", "--stop", "--uninstall", "--uninstall" }.Select(Run));
        // After uninstall the service's state file is gone.
        Assert.False(File.Exists(Path.Combine(temp.Path, "databackupmonitor.json")));
    }
}

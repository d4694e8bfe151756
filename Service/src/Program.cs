using Core.Abstractions;
using Core.Backup;
using Core.Configuration;
using Core.Infrastructure;
using Core.Notifications;
using Core.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Service;

/// <summary>
/// DataBackupMonitor.exe：以 Windows 服务（或控制台）运行文件同步引擎；
/// --install / --uninstall / --start / --stop 管理服务本身，成功退出码 0。
/// </summary>
public static class Program
{
    private static int Main(string[] args)
    {
        var flag = args.FirstOrDefault();
        if (flag is "--install" or "--uninstall" or "--start" or "--stop")
        {
            return RunServiceCommand(flag);
        }

        try
        {
            var config = LoadConfig();
            var store = new LocalStore(Environment.GetEnvironmentVariable("DBM_DB_PATH") is { Length: > 0 } db ? db : DataPaths.DatabaseFile);
            store.EnsureCreated();
            HostFileLog.Info("服务启动。");
            BuildHost(config, store, args).Run();
            return 0;
        }
        catch (Exception ex)
        {
            HostFileLog.Error("服务启动失败。", ex);
            return 1;
        }
    }

    /// <summary>
    /// DBM_CONFIG_PATH 下的加密配置，口令取 DBM_STARTUP_PASSPHRASE，否则取受保护的服务口令文件；
    /// 两者皆无时以最小配置空转。
    /// </summary>
    private static AppConfig LoadConfig()
    {
        var configPath = Environment.GetEnvironmentVariable("DBM_CONFIG_PATH") is { Length: > 0 } path ? path : DataPaths.ConfigFile;
        var passphrase = Environment.GetEnvironmentVariable("DBM_STARTUP_PASSPHRASE") is { Length: > 0 } env
            ? env
            : ServicePassphraseProtector.Load(DataPaths.ServicePassphraseFile);
        if (string.IsNullOrEmpty(passphrase))
        {
            HostFileLog.Info("未取得配置解密口令，以最小配置空转。");
            return new AppConfig(
                new AuthConfig(string.Empty, 5),
                Array.Empty<MirrorTarget>(),
                Array.Empty<BackupJob>(),
                new FileSyncConfig(string.Empty, string.Empty, 60, false, string.Empty),
                new BaiduPanConfig(string.Empty, string.Empty, string.Empty, string.Empty),
                new DingTalkConfig(string.Empty, string.Empty, 3, 600),
                new RetentionConfig(30, 90, false));
        }

        return new ConfigManager(new AesConfigCipher(), configPath, passphrase!).Load();
    }

    /// <summary>装配服务进程：文件同步引擎及其依赖。DBM_BAIDU_BASE_URL 可把百度接口指向其它地址（测试替身）。</summary>
    public static IHost BuildHost(AppConfig config, ILocalStore store, string[] args)
    {
        var baidu = Environment.GetEnvironmentVariable("DBM_BAIDU_BASE_URL");
        var uploader = string.IsNullOrEmpty(baidu)
            ? new BaiduPanUploader(config.BaiduPan, config.FileSync.BaiduTargetDir)
            : new BaiduPanUploader(config.BaiduPan, config.FileSync.BaiduTargetDir, baidu!, baidu!, baidu!);
        var backupServer = new BackupServerStore(config.FileSync.BackupServerDir);
        return Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = ScServiceInstaller.DefaultServiceName)
            .ConfigureServices(services => services
                .AddSingleton(config)
                .AddSingleton(store)
                .AddSingleton<IChangeDetector, ChangeDetector>()
                .AddSingleton<IBackupServerStore>(backupServer)
                .AddSingleton<IBaiduPanUploader>(uploader)
                .AddSingleton<IFileSyncEngine>(new FileSyncEngine(config.FileSync, backupServer,
                    string.IsNullOrWhiteSpace(config.BaiduPan.AccessToken) ? null : uploader, store))
                .AddSingleton<IEventPublisher>(new EventPublisher(store, config.DingTalk, new DingTalkNotifier(config.DingTalk)))
                .AddHostedService<FileSyncEngineService>())
            .Build();
    }

    private static int RunServiceCommand(string flag)
    {
        try
        {
            var installer = new ScServiceInstaller();
            switch (flag)
            {
                case "--install":
                    var credentials = ServiceInstallCredentials.Load(DataPaths.ServiceInstallCredentialsFile);
                    installer.Install(credentials?.Account, credentials?.Password);
                    break;
                case "--uninstall":
                    installer.Uninstall();
                    break;
                case "--start":
                    installer.Start();
                    break;
                default:
                    installer.Stop();
                    break;
            }

            return 0;
        }
        catch (Exception ex)
        {
            HostFileLog.Error($"服务命令 {flag} 失败。", ex);
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

/*
 * Builds the service container that the admin UI resolves its services from, with every
 * registration a singleton. It also supplies the default configuration and forwards the data file
 * locations from DataPaths. Services that need the user's passphrase are registered as Func
 * factories that take the passphrase, so they can only be built once it is known. The license gate
 * and the update service both read the licensing settings from LicensingConfigStore and fall back
 * to CreateDefault when Load returns null.
 */
using Core.Abstractions;
using Core.Configuration;
using Core.Infrastructure;
using Core.Security;
using Licensing.Abstractions;
using Licensing.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Ui;

/// <summary>
/// 管理端装配：Program 解析的全部服务，以及数据目录下各文件的位置。
/// </summary>
internal static class UiCompositionRoot
{
    public static IServiceProvider Build()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfigCipher, AesConfigCipher>();
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        services.AddSingleton(_ => new AuthDescriptorStore(DataPaths.AuthDescriptorFile));
        // The factory delegate is the singleton. Each call with a passphrase builds a new
        // ConfigManager for the same config file.
        services.AddSingleton<Func<string, IConfigManager>>(sp =>
            passphrase => new ConfigManager(sp.GetRequiredService<IConfigCipher>(), ResolveConfigFilePath(), passphrase));
        services.AddSingleton<Func<AuthConfig, IAuthGate>>(sp =>
            auth => new AuthGate(auth, sp.GetRequiredService<IPasswordHasher>()));
        // The local store is created, and EnsureCreated is called, only once: the first time the
        // store is resolved.
        services.AddSingleton<ILocalStore>(_ =>
        {
            var store = new LocalStore(ResolveDatabasePath());
            store.EnsureCreated();
            return store;
        });
        services.AddSingleton<IServiceInstaller>(_ => new ScServiceInstaller());
        services.AddSingleton(sp => new LicensingConfigStore(sp.GetRequiredService<IConfigCipher>(), DataPaths.LicensingConfigFile));
        services.AddSingleton<Func<string, ILicenseGate>>(sp => passphrase =>
        {
            var store = sp.GetRequiredService<LicensingConfigStore>();
            // If nothing can be loaded with this passphrase, for example on first run, the default
            // licensing settings are used.
            var config = store.Load(passphrase) ?? LicensingConfigStore.CreateDefault();
            // The license state file lives under the user's local application data folder, not
            // under DataPaths.
            var statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataBackupMonitor", "license.state");
            // The callback saves a newly accepted key. At save time it reloads the stored
            // settings, falling back to the settings captured when the gate was built, and
            // replaces only LicenseKey, so other stored fields are kept.
            return new HttpLicenseGate(config, statePath,
                key => store.Save((store.Load(passphrase) ?? config) with { LicenseKey = key }, passphrase));
        });
        // The licensing settings are read once, when the update service is created. A later change
        // takes effect only in a service built by a new factory call.
        services.AddSingleton<Func<string, IUpdateService>>(sp => passphrase =>
            new HttpUpdateService(sp.GetRequiredService<LicensingConfigStore>().Load(passphrase) ?? LicensingConfigStore.CreateDefault()));
        services.AddSingleton<IUpdateDownloader>(_ => new HttpUpdateDownloader());
        return services.BuildServiceProvider();
    }

    /// <summary>首次启动或配置文件缺失时的默认配置（各数值在主窗体输入框的范围内）。</summary>
    public static AppConfig CreateDefaultConfig(AuthConfig auth) => new(
        auth,
        Array.Empty<MirrorTarget>(),
        Array.Empty<BackupJob>(),
        new FileSyncConfig(string.Empty, string.Empty, 60, true, "/apps/DataBackupMonitor"),
        new BaiduPanConfig(string.Empty, string.Empty, string.Empty, string.Empty),
        new DingTalkConfig(string.Empty, string.Empty, 3, 600),
        new RetentionConfig(30, 90, false),
        RaidMonitorConfig.CreateDisabled());

    /// <summary>
    /// These resolvers only forward to DataPaths. Build itself uses the config file and database
    /// paths.
    /// </summary>
    public static string ResolveConfigFilePath() => DataPaths.ConfigFile;

    public static string ResolveDatabasePath() => DataPaths.DatabaseFile;

    public static string ResolveServicePassphrasePath() => DataPaths.ServicePassphraseFile;

    public static string ResolveServiceInstallCredPath() => DataPaths.ServiceInstallCredentialsFile;
}

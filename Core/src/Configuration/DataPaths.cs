namespace Core.Configuration;

/// <summary>
/// 管理端与服务共用的数据目录（CommonApplicationData\DataBackupMonitor，可由 DBM_DATA_DIR 改到别处）及其中的文件。
/// </summary>
public static class DataPaths
{
    public static string DataDirectory => Environment.GetEnvironmentVariable("DBM_DATA_DIR") is { Length: > 0 } dir
        ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DataBackupMonitor");

    public static string AuthDescriptorFile => Path.Combine(DataDirectory, "auth.json");

    public static string ConfigFile => Path.Combine(DataDirectory, "config.enc");

    public static string DatabaseFile => Path.Combine(DataDirectory, "monitor.db");

    public static string LicensingConfigFile => Path.Combine(DataDirectory, "licensing.enc");

    public static string ServicePassphraseFile => Path.Combine(DataDirectory, "service.key");

    public static string ServiceInstallCredentialsFile => Path.Combine(DataDirectory, "install.cred");
}

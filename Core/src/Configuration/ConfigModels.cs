using Core.Domain;

namespace Core.Configuration;

public sealed record AuthConfig(string PasswordHash, int MaxAttempts);

public sealed record MirrorTarget(
    string Name,
    string ConnectionString,
    int PollingIntervalSeconds,
    string MonitoredDatabases = "" // Comma separated list
);

/// <summary>
/// Optional parameters keep older positional callers valid: differential backups default off and
/// FullBackupDayOfMonth defaults to 1.
/// </summary>
public sealed record BackupJob(
    string Name,
    string ConnectionString,
    string Database,
    string Schedule,
    string LocalDir,
    int MaxUploadRetries,
    string BaiduTargetDir,
    bool EnableDifferential = false,
    int FullBackupDayOfMonth = 1,
    bool UseMonthlyFolders = false
);

/// <summary>
/// ReconcileIntervalSeconds defaults to 86400 seconds (24 × 3600), a one-day interval;
/// StabilitySeconds defaults to 10.
/// </summary>
public sealed record FileSyncConfig(
    string SourceDir,
    string BackupServerDir,
    int PollingIntervalSeconds,
    bool EnableFileSystemWatch,
    string BaiduTargetDir,
    int ReconcileIntervalSeconds = 86400,
    string ReconcileWindowStart = "",
    string ReconcileWindowEnd = "",
    string ExcludeGlobs = "",
    int StabilitySeconds = 10
);

public sealed record BaiduPanConfig(
    string AccessToken,
    string RefreshToken,
    string AppKey,
    string SecretKey
);

/// <summary>
/// An empty WebhookUrl turns DingTalk alerts off; repeats of one event inside
/// SuppressWindowSeconds are held back.
/// </summary>
public sealed record DingTalkConfig(
    string WebhookUrl,
    string Secret,
    int MaxRetries,
    int SuppressWindowSeconds
);

public sealed record RetentionConfig(
    int LocalBackupRetentionDays,
    int LogRetentionDays,
    bool DeleteLocalAfterUpload
);

/// <summary>
/// ToolPath is empty or null when the vendor tool is located automatically.
/// </summary>
public sealed record RaidMonitorConfig(
    bool Enabled,
    RaidProviderType Provider,
    string? ToolPath,
    int PollingIntervalSeconds
)
{
    public static RaidMonitorConfig CreateDisabled() => new(false, RaidProviderType.IntelRstNative, null, 6 * 3600);
}

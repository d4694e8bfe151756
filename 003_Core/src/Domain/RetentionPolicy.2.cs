namespace Core.Domain;

/// <summary>
/// Age limit in days for local backup files, passed to PurgeExpiredLocalBackups.
/// </summary>
public sealed record RetentionPolicy(int BackupRetentionDays);

/*
 * Contract for the backup steps: run a job, compress the resulting file, upload the archive with
 * retries to an optional remote subdirectory, and purge expired local backups under a retention
 * policy.
 */
using Core.Configuration;
using Core.Domain;

namespace Core.Abstractions;

public interface IBackupManager
{
    /// <summary>
    /// The backup type defaults to Full when the caller omits it.
    /// </summary>
    BackupResult RunBackup(BackupJob job, BackupType type = BackupType.Full);

    CompressResult Compress(string backupFilePath);

    UploadResult UploadWithRetry(string archivePath, int maxRetries, string? remoteSubDir = null);

    int PurgeExpiredLocalBackups(RetentionPolicy policy, DateTime now);
}

/*
 * Delegate for a routine that receives a job, a backup file path and a backup type, and returns
 * nothing.
 */
using Core.Configuration;
using Core.Domain;

namespace Core.Backup;

public delegate void BackupExecutor(BackupJob job, string backupFilePath, BackupType type);

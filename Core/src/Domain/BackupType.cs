/*
 * Backup kinds a backup run can take: Full or Differential.
 */
namespace Core.Domain;

public enum BackupType
{
    Full, Differential
}

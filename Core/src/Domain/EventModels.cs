/*
 * Lists monitoring event kinds; only mirror and RAID have recovery kinds.
 */
namespace Core.Domain;

public enum MonitoringEventType
{
    MirrorAlert,
    MirrorRecovery,
    BackupAlert,
    FileSyncAlert,
    RaidAlert,
    RaidRecovery
}

using Core.Domain;

namespace Core.Abstractions;

public interface ILocalStore
{
    void EnsureCreated();

    void WriteLog(LogEntry entry);

    void WriteEvent(MonitoringEvent evt);

    void WriteMirrorObservation(MirrorObservation observation);

    void WriteBackupRecord(BackupRecord record);

    void WriteNotifyResult(NotifyResult result);

    /// <summary>
    /// Null when no backup time is known for the job.
    /// </summary>
    DateTime? GetLastBackupTime(string jobName);

    /// <summary>
    /// Null when no state was ever recorded for the path.
    /// </summary>
    FileSyncState? GetFileSyncState(string relativePath);

    /// <summary>
    /// Paths with no stored state are left out of the map, so missing keys mean never recorded.
    /// </summary>
    IReadOnlyDictionary<string, FileSyncState> GetFileSyncStates(IReadOnlyCollection<string> relativePaths);

    void UpsertFileSyncState(FileSyncState state);

    IReadOnlyList<FileSyncState> GetPendingSyncStates();

    IReadOnlyList<LogEntry> GetRecentLogs(int maxCount);

    IReadOnlyList<MonitoringEvent> GetRecentEvents(int maxCount);

    /// <summary>
    /// Returns how many entries were removed; the caller supplies now so cutoffs stay consistent
    /// within one run.
    /// </summary>
    int PurgeExpiredLogs(TimeSpan retention, DateTime now);
}

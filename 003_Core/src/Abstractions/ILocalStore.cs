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
    /// Default returns null, meaning no backup time known, unless an implementation overrides it.
    /// </summary>
    DateTime? GetLastBackupTime(string jobName) => null;

    /// <summary>
    /// Default returns null, which also makes the batch lookup below return an empty map.
    /// </summary>
    FileSyncState? GetFileSyncState(string relativePath) => null;

    /// <summary>
    /// Default gathers states one path at a time; paths with no stored state are left out of the
    /// map, so missing keys mean never recorded.
    /// </summary>
    IReadOnlyDictionary<string, FileSyncState> GetFileSyncStates(IReadOnlyCollection<string> relativePaths)
    {
        // Ordinal comparison keeps keys case-sensitive, so paths differing only in case stay
        // separate entries.
        var result = new Dictionary<string, FileSyncState>(StringComparer.Ordinal);
        foreach (var relativePath in relativePaths)
        {
            var state = GetFileSyncState(relativePath);
            if (state is not null)
                result[relativePath] = state;
        }
        return result;
    }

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

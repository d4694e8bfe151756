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

/// <summary>
/// Timestamps and queue sizes are nullable because a state such as NotMirrored may report none of
/// them.
/// </summary>
public sealed record MirrorObservation(
    string DatabaseName,
    MirrorState State,
    DateTime? ConnectionTimeUtc,
    double? LogSendQueueKb,
    double? RedoQueueKb);

/// <summary>
/// Tags is optional and defaults to null, so readers must handle a missing dictionary.
/// </summary>
public sealed record MonitoringEvent(
    MonitoringEventType Type,
    string Subject,
    DateTime OccurredUtc,
    string Summary,
    IReadOnlyDictionary<string, string>? Tags = null);

/*
 * Immutable monitoring event holding its type, source, time, PayloadJson and DedupKey.
 */
namespace Core.Domain;

public sealed record MonitoringEvent(
    string Id,
    MonitoringEventType EventType,
    string Source,
    DateTime OccurredAt,
    string PayloadJson,
    string DedupKey);

/*
 * Immutable record of one notification send, tied to its event and attempt count.
 */
namespace Core.Domain;

public sealed record NotifyResult(
    string Id,
    string EventId,
    DateTime SentAt,
    TaskResult Result,
    int Attempts,
    string? FailureReason);

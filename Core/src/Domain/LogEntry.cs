/*
 * Immutable log record holding id, level, source, message and creation time.
 */
namespace Core.Domain;

public sealed record LogEntry(
    string Id,
    string Level,
    string Source,
    string Message,
    DateTime CreatedAt);

namespace Core.Domain;

/// <summary>
/// Level and Source are free strings, with no fixed set enforced here.
/// </summary>
public sealed record LogEntry(
    DateTime TimestampUtc,
    string Level,
    string Source,
    string Message);

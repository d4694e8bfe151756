namespace Core.Domain;

/// <summary>
/// Attempts counts every send try, including the final one.
/// </summary>
public sealed record NotifyResult(
    Guid EventId,
    bool Success,
    string? ResponseCode,
    string? ErrorMessage,
    int Attempts);

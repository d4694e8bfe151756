/*
 * Immutable authentication outcome, with FirstRun defaulting to false when it is not passed.
 */
namespace Core.Domain;

public sealed record AuthResult(
    bool Success,
    string? ErrorMessage,
    int RemainingAttempts,
    bool FirstRun = false);

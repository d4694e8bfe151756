namespace Core.Domain;

/// <summary>
/// root sync 的结果对象。
/// </summary>
public sealed record SyncOutcome(SyncStatus Status, string? FailureReason)
{
}

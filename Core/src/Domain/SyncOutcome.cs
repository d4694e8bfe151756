namespace Core.Domain;

/// <summary>
/// 单个文件同步的结果。
/// </summary>
public sealed record SyncOutcome(SyncStatus Status, string? FailureReason);

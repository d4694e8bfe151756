namespace Core.Domain;

/// <summary>
/// BaiduPan 阶段的结果。</summary>
public sealed record UploadResult(
    TaskResult Result,
    int Attempts,
    bool Exhausted,
    string? FailureReason);

namespace Core.Domain;

/// <summary>
/// 保留策略。</summary>
public sealed record RetentionPolicy(string DirectoryPath, int RetentionDays);

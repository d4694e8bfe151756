namespace Licensing.Models;

/// <summary>授权与更新客户端配置；LicenseKey 为空表示尚未注册。</summary>
public sealed record LicensingClientConfig(string ApiBaseUrl, string ProductCode, string ApiKey, string? LicenseKey);

public enum LicenseStatusKind { Unlicensed, Licensed, Grace }

/// <summary>ExpireDate 为 null 表示永久授权（或未知）。</summary>
public sealed record LicenseStatus(LicenseStatusKind Kind, string? Reason, int GraceDaysRemaining, DateTime? ExpireDate);

public enum UpdateKind { UpToDate, Optional, Mandatory }

/// <summary>一次更新检查的结果；Kind 只在签名校验通过时才可能不是 UpToDate。</summary>
public sealed record UpdateCheckResult(
    UpdateKind Kind,
    string CurrentVersion,
    string? LatestVersion,
    string? ReleaseNotes,
    bool SignatureValid,
    string? PackageUrl,
    string? Sha256);

public sealed record DownloadResult(bool Success, string? LocalPath, string? FailureReason);

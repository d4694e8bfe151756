/*
 * Contracts for the licensing client: license checks and registration, periodic rechecks, update
 * queries and verified package downloads.
 */
using Licensing.Models;

namespace Licensing.Abstractions;

public interface ILicenseGate : IDisposable
{
    /// <summary>最近一次校验的结果；尚未校验时为 null。</summary>
    LicenseStatus? Current { get; }

    /// <summary>
    /// Checks the saved license key with the authorization service; HttpLicenseGate also stores the
    /// result in Current.
    /// </summary>
    Task<LicenseStatus> CheckAsync(CancellationToken cancellationToken);

    /// <summary>向授权服务注册授权码；成功时保存授权码。</summary>
    Task<LicenseStatus> RegisterAsync(string licenseKey, CancellationToken cancellationToken);

    /// <summary>按间隔重新校验，每次结果交给 onStatus（可能在后台线程）。</summary>
    void StartPeriodicRecheck(TimeSpan interval, Action<LicenseStatus> onStatus);
}

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken);
}

public interface IUpdateDownloader
{
    /// <summary>下载并校验 SHA-256；失败以结果返回。</summary>
    Task<DownloadResult> DownloadAsync(UpdateCheckResult update, IProgress<double>? progress, CancellationToken cancellationToken);
}

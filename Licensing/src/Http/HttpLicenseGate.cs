/*
 * Decides the license state by asking the authorization service over HTTP, and falls back to a
 * grace period when the service cannot be reached. Each successful server answer writes its time
 * to a DPAPI-protected state file, and Offline reads that time back to count the days left.
 * Results are kept in Current and can be refreshed on a timer.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Abstractions;
using Licensing.Models;

namespace Licensing.Http;

/// <summary>
/// 授权闸门：无授权码为未授权；否则以授权服务答复为准（唯一的已授权来源）。
/// 服务器不可达时，若最近一次成功校验（本闸门记录，DPAPI 保护）在宽限期内则为宽限期，否则未授权。
/// </summary>
public sealed class HttpLicenseGate : ILicenseGate
{
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    private readonly LicensingClientConfig _config;
    private readonly string _stateFilePath;
    private readonly Action<string> _saveLicenseKey;
    private readonly HttpClient _http;
    private string? _licenseKey;
    private Timer? _timer;

    /// <param name="stateFilePath">记录最近一次成功校验时间的文件。</param>
    /// <param name="saveLicenseKey">注册成功后保存授权码（写入授权配置）。</param>
    public HttpLicenseGate(LicensingClientConfig config, string stateFilePath, Action<string> saveLicenseKey, HttpMessageHandler? handler = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _stateFilePath = stateFilePath;
        _saveLicenseKey = saveLicenseKey;
        _licenseKey = config.LicenseKey;
        _http = LicensingHttp.CreateClient(handler);
    }

    public LicenseStatus? Current { get; private set; }

    public async Task<LicenseStatus> CheckAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_licenseKey))
        {
            return Current = new LicenseStatus(LicenseStatusKind.Unlicensed, "尚未注册授权码", 0, null);
        }

        return Current = await AskServerAsync("/api/v1/license/check", _licenseKey!, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseStatus> RegisterAsync(string licenseKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            // A blank key is rejected locally and, unlike the other results, does not change
            // Current.
            return new LicenseStatus(LicenseStatusKind.Unlicensed, "授权码为空", 0, null);
        }

        // The key is trimmed before it is sent and before it is saved, so the stored key matches
        // what the server accepted.
        var status = await AskServerAsync("/api/v1/license/register", licenseKey.Trim(), cancellationToken).ConfigureAwait(false);
        if (status.Kind == LicenseStatusKind.Licensed)
        {
            _licenseKey = licenseKey.Trim();
            // The save callback runs only on a Licensed answer; a rejected or offline registration
            // leaves the previous key in use.
            _saveLicenseKey(_licenseKey);
        }

        return Current = status;
    }

    public void StartPeriodicRecheck(TimeSpan interval, Action<LicenseStatus> onStatus)
    {
        // Calling again replaces the earlier timer, so only one recheck schedule runs, and the
        // first run waits a full interval.
        _timer?.Dispose();
        _timer = new Timer(async _ =>
        {
            try
            {
                // This runs on a thread-pool timer thread, and any exception from the check
                // becomes an Unlicensed status rather than escaping the timer.
                onStatus(await CheckAsync(CancellationToken.None).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                onStatus(new LicenseStatus(LicenseStatusKind.Unlicensed, "授权校验失败：" + ex.Message, 0, null));
            }
        }, null, interval, interval);
    }

    private async Task<LicenseStatus> AskServerAsync(string path, string licenseKey, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        string body;
        try
        {
            using var request = LicensingHttp.Request(_config, HttpMethod.Post, path, new { productCode = _config.ProductCode, licenseKey });
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network failures and timeouts count as offline, which may give Grace, not as a
            // rejection.
            return Offline("无法连接授权服务器：" + ex.Message);
        }

        using (response)
        {
            // Server errors (5xx) are also treated as offline, while 4xx answers fall through and
            // become Unlicensed.
            if ((int)response.StatusCode >= 500)
            {
                return Offline($"授权服务器暂不可用（HTTP {(int)response.StatusCode}）");
            }

            JsonElement root;
            try
            {
                root = JsonDocument.Parse(body).RootElement;
            }
            catch (JsonException)
            {
                // An unparseable body leaves a default element whose ValueKind is Undefined, so
                // the checks below read it as not licensed and find no reason.
                root = default;
            }

            // Only a success status with a JSON object whose licensed property is literally true
            // counts; a string "true" or the number 1 does not.
            var licensed = response.IsSuccessStatusCode && root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("licensed", out var flag) && flag.ValueKind == JsonValueKind.True;
            if (!licensed)
            {
                return new LicenseStatus(LicenseStatusKind.Unlicensed, LicensingHttp.GetString(root, "reason") ?? $"授权服务拒绝（HTTP {(int)response.StatusCode}）", 0, null);
            }

            RecordSuccess(DateTime.UtcNow);
            // The expiry is optional: a missing date, or one not in yyyy-MM-dd form, gives null.
            var expire = DateTime.TryParseExact(LicensingHttp.GetString(root, "expireDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : (DateTime?)null;
            return new LicenseStatus(LicenseStatusKind.Licensed, null, 0, expire);
        }
    }

    private LicenseStatus Offline(string reason)
    {
        var last = LastSuccess();
        // For example, a last success 2.5 days ago leaves 4.5 days, reported as 5 days of grace;
        // no recorded success gives zero and so Unlicensed.
        var left = last is null ? TimeSpan.Zero : GracePeriod - (DateTime.UtcNow - last.Value);
        // A recorded time later than now, for example after a clock change, never grants grace.
        return left > TimeSpan.Zero && last <= DateTime.UtcNow
            ? new LicenseStatus(LicenseStatusKind.Grace, reason, (int)Math.Ceiling(left.TotalDays), null)
            : new LicenseStatus(LicenseStatusKind.Unlicensed, reason, 0, null);
    }

    private DateTime? LastSuccess()
    {
        try
        {
            // The state is bound to the current user and uses the product code as extra entropy,
            // so a file from another user or product fails to unprotect and counts as no success.
            var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_stateFilePath), Entropy, DataProtectionScope.CurrentUser));
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or FormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void RecordSuccess(DateTime nowUtc)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFilePath))!);
            var data = Encoding.UTF8.GetBytes(nowUtc.ToString("o", CultureInfo.InvariantCulture));
            File.WriteAllBytes(_stateFilePath, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // 记录失败只影响离线宽限期，不影响本次结果。
        }
    }

    private byte[] Entropy => Encoding.UTF8.GetBytes("license-state|" + _config.ProductCode);

    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
    }
}

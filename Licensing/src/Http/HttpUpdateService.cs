/*
 * Asks the authorization service for the latest version and checks an HMAC signature over the
 * answer's key fields. An update is reported only when that signature matches and the version is
 * newer than the current one.
 */
using System.Net.Http;
using System.Text.Json;
using Licensing.Abstractions;
using Licensing.Models;

namespace Licensing.Http;

/// <summary>
/// 向授权服务查询最新版本（GET /api/v1/update/check）；答复签名不符时 SignatureValid 为 false 且不提示更新。
/// </summary>
public sealed class HttpUpdateService : IUpdateService
{
    private readonly LicensingClientConfig _config;
    private readonly HttpClient _http;

    public HttpUpdateService(LicensingClientConfig config, HttpMessageHandler? handler = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _http = LicensingHttp.CreateClient(handler);
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken)
    {
        var path = $"/api/v1/update/check?productCode={Uri.EscapeDataString(_config.ProductCode)}&currentVersion={Uri.EscapeDataString(currentVersion)}";
        JsonElement root;
        try
        {
            using var request = LicensingHttp.Request(_config, HttpMethod.Get, path);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // This exception is not among the types caught below, so it reaches the caller
                // with its HTTP status message unchanged.
                throw new UpdateApiException($"更新服务器返回 HTTP {(int)response.StatusCode}。");
            }

            root = JsonDocument.Parse(body).RootElement;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            // Transport failures, timeouts and malformed JSON are all wrapped into
            // UpdateApiException, so callers handle one type.
            throw new UpdateApiException("无法连接更新服务器：" + ex.Message, ex);
        }

        var latest = LicensingHttp.GetString(root, "latestVersion");
        var url = LicensingHttp.GetString(root, "packageUrl");
        var sha256 = LicensingHttp.GetString(root, "sha256");
        var mandatory = root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;
        // The expected signature is rebuilt from the parsed fields, and any missing field counts
        // as empty text in the signed string.
        var expected = LicensingHttp.Sign(_config.ApiKey, _config.ProductCode, latest, mandatory, url, sha256);
        var signatureValid = string.Equals(expected, LicensingHttp.GetString(root, "signature"), StringComparison.OrdinalIgnoreCase);
        // Versions compare numerically, so 1.10 is newer than 1.9; an unparsable version on either
        // side means no update.
        var newer = Version.TryParse(latest, out var latestVersion) && Version.TryParse(currentVersion, out var current) && latestVersion > current;
        // An invalid signature forces UpToDate even for a newer version, and the result still
        // carries SignatureValid false, which the downloader checks.
        var kind = !signatureValid || !newer ? UpdateKind.UpToDate : mandatory ? UpdateKind.Mandatory : UpdateKind.Optional;
        return new UpdateCheckResult(kind, currentVersion, latest, LicensingHttp.GetString(root, "releaseNotes"), signatureValid, url, sha256);
    }
}

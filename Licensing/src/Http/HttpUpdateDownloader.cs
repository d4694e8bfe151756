/*
 * Downloads an update package to a uniquely named temp file, streaming it with optional progress.
 * It then hashes the file and keeps it only if the SHA-256 matches the value from the signed
 * update check.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Licensing.Abstractions;
using Licensing.Models;

namespace Licensing.Http;

/// <summary>把更新包下载到临时文件并校验 SHA-256；不一致时删除文件并给出原因。</summary>
public sealed class HttpUpdateDownloader : IUpdateDownloader
{
    private readonly HttpClient _http;

    public HttpUpdateDownloader(HttpMessageHandler? handler = null) => _http = LicensingHttp.CreateClient(handler);

    public async Task<DownloadResult> DownloadAsync(UpdateCheckResult update, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Nothing is downloaded unless the update check verified its signature and supplied both a
        // URL and a hash.
        if (!update.SignatureValid || string.IsNullOrWhiteSpace(update.PackageUrl) || string.IsNullOrWhiteSpace(update.Sha256))
        {
            return new DownloadResult(false, null, "更新信息未通过签名校验或缺少下载地址。");
        }

        // A fresh GUID in the name keeps repeated downloads of the same version from colliding.
        var path = Path.Combine(Path.GetTempPath(), $"DBM-Update-{update.LatestVersion}-{Guid.NewGuid():N}.zip");
        try
        {
            // Reading only the headers first lets the body be streamed to disk instead of being
            // buffered in memory.
            using (var response = await _http.GetAsync(update.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new DownloadResult(false, null, $"下载失败：HTTP {(int)response.StatusCode}。");
                }

                var total = response.Content.Headers.ContentLength;
                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var target = File.Create(path);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    done += read;
                    // Progress is reported only when Content-Length is known and positive; for
                    // example, 40960 of 81920 bytes reports 0.5.
                    if (total > 0)
                    {
                        progress?.Report((double)done / total.Value);
                    }
                }
            }

            // The write stream was closed when the block above ended, so the file is complete
            // before it is reopened for hashing.
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
            {
                var actual = string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2")));
                // The computed hash is lowercase hex; the expected value is trimmed and compared
                // ignoring case.
                if (string.Equals(actual, update.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return new DownloadResult(true, path, null);
                }
            }

            File.Delete(path);
            return new DownloadResult(false, null, "更新包 SHA-256 校验不一致。");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A partial file is removed on failure, and a delete error is ignored so the download
            // error is still returned.
            try { File.Delete(path); } catch (IOException) { }
            return new DownloadResult(false, null, "下载失败：" + ex.Message);
        }
    }
}

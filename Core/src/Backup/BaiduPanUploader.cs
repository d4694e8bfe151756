using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Core.Configuration;
using Core.Domain;
using Core.Resilience;

namespace Core.Backup;

/// <summary>
/// 百度网盘分片上传（precreate → 逐块上传 → create）。access token 被拒时用 refresh token 刷新一次；
/// 网络或接口失败按 maxRetries 重试，结果以 <see cref="UploadResult"/> 返回，不抛出。
/// </summary>
public sealed class BaiduPanUploader : IBaiduPanUploader
{
    private const int BlockSize = 4 * 1024 * 1024;
    /// <summary>百度网盘 access token 无效（-6）或过期（111）的错误码。</summary>
    private static readonly int[] TokenErrors = { -6, 111 };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly BaiduPanConfig _config;
    private readonly string _remoteRoot;
    private readonly string _oauthBase;
    private readonly string _apiBase;
    private readonly string _uploadBase;
    private readonly IRetryExecutor _retry;
    private string _accessToken;
    private string _refreshToken;

    /// <param name="remoteRoot">网盘目标目录；相对的 remoteSubDir 放在其下。</param>
    public BaiduPanUploader(
        BaiduPanConfig config,
        string remoteRoot,
        string oauthBase = "https://openapi.baidu.com",
        string apiBase = "https://pan.baidu.com",
        string uploadBase = "https://d.pcs.baidu.com",
        IRetryExecutor? retry = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _remoteRoot = "/" + (remoteRoot ?? string.Empty).Trim().Trim('/');
        _oauthBase = oauthBase.TrimEnd('/');
        _apiBase = apiBase.TrimEnd('/');
        _uploadBase = uploadBase.TrimEnd('/');
        _retry = retry ?? new RetryExecutor();
        _accessToken = config.AccessToken;
        _refreshToken = config.RefreshToken;
    }

    public UploadResult UploadWithRetry(string archivePath, int maxRetries, string? remoteSubDir = null)
    {
        string? lastError = null;
        var remotePath = RemotePath(remoteSubDir, Path.GetFileName(archivePath));
        var result = _retry.Execute(() =>
        {
            try
            {
                WithTokenRefresh(() => Upload(archivePath, remotePath));
                return true;
            }
            catch (Exception ex) when (ex is BaiduPanApiException or HttpRequestException or IOException or TaskCanceledException or JsonException)
            {
                lastError = ex.Message;
                return false;
            }
        }, maxRetries, new RetryBackoff(TimeSpan.FromSeconds(1)));

        return result.Success
            ? new UploadResult(TaskResult.Success, result.Attempts, false, null)
            : new UploadResult(TaskResult.Failure, result.Attempts, result.Exhausted, lastError);
    }

    public void EnsureRemoteDirectory(string relativePath)
    {
        var path = RemotePath(relativePath);
        WithTokenRefresh(() => Api("xpan/file", "create", new Dictionary<string, string>
        {
            ["path"] = path,
            ["size"] = "0",
            ["isdir"] = "1",
            ["rtype"] = "0",
        }));
    }

    private void Upload(string archivePath, string remotePath)
    {
        using var file = File.OpenRead(archivePath);
        var blockCount = (int)Math.Max(1, (file.Length + BlockSize - 1) / BlockSize);
        var blockList = JsonSerializer.Serialize(Enumerable.Range(0, blockCount).Select(i => Md5Hex(ReadBlock(file, i))).ToArray());
        var fields = new Dictionary<string, string>
        {
            ["path"] = remotePath,
            ["size"] = file.Length.ToString(),
            ["isdir"] = "0",
            ["autoinit"] = "1",
            ["rtype"] = "3",
            ["block_list"] = blockList,
        };
        var pre = Precreate(Api("xpan/file", "precreate", fields));

        foreach (var index in pre.BlocksToUpload)
        {
            var url = $"{_uploadBase}/rest/2.0/pcs/superfile2?method=upload&type=tmpfile&access_token={Uri.EscapeDataString(_accessToken)}"
                      + $"&path={Uri.EscapeDataString(remotePath)}&uploadid={Uri.EscapeDataString(pre.UploadId)}&partseq={index}";
            using var content = new MultipartFormDataContent { { new ByteArrayContent(ReadBlock(file, index)), "file", "blob" } };
            Check(Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = content }));
        }

        fields.Remove("autoinit");
        fields["uploadid"] = pre.UploadId;
        Api("xpan/file", "create", fields);
    }

    private static byte[] ReadBlock(FileStream file, int index)
    {
        file.Position = (long)index * BlockSize;
        var block = new byte[Math.Min(BlockSize, Math.Max(0, file.Length - file.Position))];
        for (int read = 0, n; read < block.Length; read += n)
        {
            n = file.Read(block, read, block.Length - read);
            if (n == 0)
            {
                throw new EndOfStreamException();
            }
        }

        return block;
    }

    private static PrecreateResult Precreate(JsonElement reply)
    {
        var uploadId = reply.TryGetProperty("uploadid", out var id) ? id.GetString() : null;
        if (string.IsNullOrEmpty(uploadId))
        {
            throw new BaiduPanApiException("预创建未返回 uploadid。");
        }

        var blocks = reply.TryGetProperty("block_list", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(b => b.GetInt32()).ToList()
            : new List<int>();
        return new PrecreateResult(uploadId!, blocks);
    }

    private JsonElement Api(string path, string method, Dictionary<string, string> form)
    {
        var url = $"{_apiBase}/rest/2.0/{path}?method={method}&access_token={Uri.EscapeDataString(_accessToken)}";
        return Check(Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) }));
    }

    private static JsonElement Send(HttpRequestMessage request)
    {
        using (request)
        using (var response = Http.SendAsync(request).GetAwaiter().GetResult())
        {
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode && !body.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                throw new BaiduPanApiException($"百度网盘接口返回 HTTP {(int)response.StatusCode}。");
            }

            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
    }

    /// <summary>errno 非 0 时抛出 <see cref="BaiduPanApiException"/>，errno 记在其 Data 中。</summary>
    private static JsonElement Check(JsonElement reply)
    {
        var errno = reply.TryGetProperty("errno", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
        if (errno == 0)
        {
            return reply;
        }

        var error = new BaiduPanApiException($"百度网盘接口错误 errno={errno}");
        error.Data["errno"] = errno;
        throw error;
    }

    private void WithTokenRefresh(Action action)
    {
        if (string.IsNullOrEmpty(_accessToken) && string.IsNullOrEmpty(_refreshToken))
        {
            throw new BaiduPanApiException("未配置百度网盘 access token。");
        }

        try
        {
            action();
        }
        catch (BaiduPanApiException ex) when (ex.Data["errno"] is int errno && TokenErrors.Contains(errno) && !string.IsNullOrEmpty(_refreshToken))
        {
            var refreshed = RefreshToken();
            _accessToken = refreshed.AccessToken;
            _refreshToken = refreshed.RefreshToken;
            action();
        }
    }

    private TokenRefreshResult RefreshToken()
    {
        var url = $"{_oauthBase}/oauth/2.0/token?grant_type=refresh_token&refresh_token={Uri.EscapeDataString(_refreshToken)}"
                  + $"&client_id={Uri.EscapeDataString(_config.AppKey)}&client_secret={Uri.EscapeDataString(_config.SecretKey)}";
        var reply = Send(new HttpRequestMessage(HttpMethod.Get, url));
        var access = reply.TryGetProperty("access_token", out var a) ? a.GetString() : null;
        if (string.IsNullOrEmpty(access))
        {
            var error = reply.TryGetProperty("error_description", out var d) ? d.GetString() : "刷新 access token 失败。";
            throw new BaiduPanApiException(error ?? "刷新 access token 失败。");
        }

        var refresh = reply.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
        var expires = reply.TryGetProperty("expires_in", out var x) && x.ValueKind == JsonValueKind.Number ? x.GetInt32() : 0;
        return new TokenRefreshResult(access!, string.IsNullOrEmpty(refresh) ? _refreshToken : refresh!, expires);
    }

    /// <summary>相对路径放在目标目录下；以 "/" 开头的路径按原样使用。</summary>
    private string RemotePath(string? subDir, string? name = null)
    {
        var dir = string.IsNullOrWhiteSpace(subDir) || subDir == "." ? _remoteRoot
            : subDir!.StartsWith("/", StringComparison.Ordinal) ? subDir! : _remoteRoot.TrimEnd('/') + "/" + subDir;
        return (name is null ? dir : dir.TrimEnd('/') + "/" + name).Replace('\\', '/');
    }

    private static string Md5Hex(byte[] block)
    {
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(block).Select(b => b.ToString("x2")));
    }
}

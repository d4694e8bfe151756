/*
 * Shared HTTP helpers for the licensing client: clients with a fixed timeout, requests carrying
 * the API key header and a JSON body, tolerant string reads from JSON, and the update-answer
 * signature.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Models;

namespace Licensing.Http;

/// <summary>更新服务器不可达或返回错误。</summary>
public sealed class UpdateApiException : Exception
{
    public UpdateApiException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>对授权服务 ApiBaseUrl 的请求（X-Api-Key 头，JSON 正文）。</summary>
internal static class LicensingHttp
{
    /// <summary>
    /// Each client gets a 30-second timeout, after which the call fails with TaskCanceledException,
    /// which callers treat as unreachable.
    /// </summary>
    public static HttpClient CreateClient(HttpMessageHandler? handler)
        => new(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    public static HttpRequestMessage Request(LicensingClientConfig config, HttpMethod method, string path, object? body = null)
    {
        // A trailing slash on the base URL is dropped because every path starts with one.
        var request = new HttpRequestMessage(method, config.ApiBaseUrl.TrimEnd('/') + path);
        request.Headers.Add("X-Api-Key", config.ApiKey);
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        return request;
    }

    /// <summary>
    /// Returns null for a non-object root, a missing property or a non-string value, so callers
    /// need no exception handling.
    /// </summary>
    public static string? GetString(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// 更新答复的签名：以 ApiKey 为密钥，对「产品码、最新版本、是否强制、包地址、SHA-256」逐行拼接做 HMAC-SHA256（小写十六进制）。
    /// </summary>
    public static string Sign(string apiKey, string productCode, string? latestVersion, bool mandatory, string? packageUrl, string? sha256)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(apiKey));
        // For example, product P, version 2.0, mandatory, URL u and hash h give the text
        // P\n2.0\n1\nu\nh, and a null field adds an empty line.
        var text = string.Join("\n", productCode, latestVersion, mandatory ? "1" : "0", packageUrl, sha256);
        return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}

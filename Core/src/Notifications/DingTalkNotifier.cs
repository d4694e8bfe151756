using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Core.Abstractions;
using Core.Configuration;
using Core.Domain;
using Core.Resilience;

namespace Core.Notifications;

/// <summary>
/// 钉钉机器人告警：渲染事件为中文文本，以 timestamp + HMAC-SHA256 签名发送到 Webhook，
/// 失败按 MaxRetries 重试；结果以 <see cref="NotifyResult"/> 返回，不抛出。
/// </summary>
public sealed class DingTalkNotifier : IDingTalkNotifier
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly DingTalkConfig _config;
    private readonly IRetryExecutor _retry;
    private readonly IEventMessageRenderer _renderer;

    public DingTalkNotifier(DingTalkConfig config, IRetryExecutor? retry = null, IEventMessageRenderer? renderer = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _retry = retry ?? new RetryExecutor();
        _renderer = renderer ?? new EventMessageRenderer();
    }

    public NotifyResult Send(MonitoringEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        string? lastError = null;
        RetryResult result;
        try
        {
            var payload = JsonSerializer.Serialize(new { msgtype = "text", text = new { content = _renderer.Render(evt) } });
            result = _retry.Execute(() =>
            {
                lastError = TrySend(payload);
                return lastError is null;
            }, _config.MaxRetries, new RetryBackoff(TimeSpan.FromMilliseconds(500)));
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            result = new RetryResult(false, 0, false);
        }

        return new NotifyResult(
            Guid.NewGuid().ToString("N"),
            evt.Id,
            DateTime.UtcNow,
            result.Success ? TaskResult.Success : TaskResult.Failure,
            result.Attempts,
            result.Success ? null : lastError);
    }

    /// <summary>发送一次；成功返回 null，否则返回失败原因。</summary>
    private string? TrySend(string payload)
    {
        try
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = Http.PostAsync(SignedUrl(DateTime.UtcNow), content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return $"HTTP {(int)response.StatusCode}";
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("errcode", out var code) && code.ValueKind == JsonValueKind.Number && code.GetInt32() != 0)
            {
                var message = root.TryGetProperty("errmsg", out var msg) ? msg.GetString() : null;
                return $"errcode={code.GetInt32()} {message}".Trim();
            }

            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            return ex.Message;
        }
    }

    private string SignedUrl(DateTime now)
    {
        if (string.IsNullOrEmpty(_config.Secret))
        {
            return _config.WebhookUrl;
        }

        var timestampMs = new DateTimeOffset(now.ToUniversalTime()).ToUnixTimeMilliseconds();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_config.Secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes($"{timestampMs}\n{_config.Secret}"));
        var separator = _config.WebhookUrl.Contains('?') ? "&" : "?";
        return $"{_config.WebhookUrl}{separator}timestamp={timestampMs}&sign={Uri.EscapeDataString(Convert.ToBase64String(hash))}";
    }
}

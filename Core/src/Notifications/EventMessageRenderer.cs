/*
 * Turns a monitoring event into a multi-line plain-text Chinese message. Render parses the event's
 * JSON payload once into a string dictionary, formats the occurrence time, then picks one of six
 * template builders by event type. Each builder reads named payload fields through Field, which
 * substitutes "(未知)" for absent or empty values. As a result, a missing key, malformed JSON or a
 * non-object root still yields a complete message. Only a null event or an unrecognised event type
 * throws.
 */
using System.Text;
using System.Text.Json;
using Core.Domain;

namespace Core.Notifications;

/// <summary>
/// 监控事件消息渲染器：把六种监控事件渲染为中文纯文本。
/// <para>
/// 消息为纯文本、不带加粗/颜色等富文本样式（钉钉文本消息规范）。
/// 发生时间统一格式化为 <c>yyyy-MM-dd HH:mm:ss</c>（与表头「xxx发生时间」一致）。
/// payload 为 JSON 字符串，运行时反序列化为字典（监控事件各字段在六种类型间结构不齐）。
/// </para>
/// </summary>
public sealed class EventMessageRenderer : IEventMessageRenderer
{
    /// <summary>监控事件消息使用的发生时间格式。</summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    // payload 字段名约定（与 MonitoringEvent.payload 的结构一致）。
    private const string KeyDatabaseName = "DatabaseName";
    /// <summary>
    /// Keys are matched case-sensitively, because ParsePayload builds its dictionary with an
    /// ordinal comparer, so a payload property named "databaseName" would render as "(未知)".
    /// </summary>
    private const string KeyMirrorState = "MirrorState";
    private const string KeyJobName = "JobName";
    private const string KeyFilePath = "FilePath";
    private const string KeyFailureReason = "FailureReason";
    private const string KeyVolumeName = "VolumeName";
    private const string KeyRaidState = "RaidState";
    private const string KeyDetail = "Detail";

    /// <inheritdoc />
    public string Render(MonitoringEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // Parsing never throws for bad payload text, so every template below can rely on a
        // dictionary existing, even an empty one.
        var payload = ParsePayload(evt.PayloadJson);
        // HH is the 24-hour hour, so an event at two in the afternoon prints its hour as 14.
        var time = evt.OccurredAt.ToString(TimeFormat);

        // An enum value outside the six handled cases, such as one cast from an unknown integer,
        // reaches the discard arm and throws ArgumentOutOfRangeException carrying that value.
        return evt.EventType switch
        {
            MonitoringEventType.MirrorAlert => RenderMirrorAlert(payload, time),
            MonitoringEventType.MirrorRecovery => RenderMirrorRecovery(payload, time),
            MonitoringEventType.BackupAlert => RenderBackupAlert(payload, time),
            MonitoringEventType.FileSyncAlert => RenderFileSyncAlert(payload, time),
            MonitoringEventType.RaidAlert => RenderRaidAlert(payload, time),
            MonitoringEventType.RaidRecovery => RenderRaidRecovery(payload, time),
            _ => throw new ArgumentOutOfRangeException(nameof(evt), evt.EventType, "未知的监控事件类型，无法渲染推送消息。"),
        };
    }

    // ------------------------------------------------------------------
    // 各类型渲染
    // ------------------------------------------------------------------

    private static string RenderMirrorAlert(IReadOnlyDictionary<string, string> payload, string time)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【镜像告警】");
        sb.AppendLine($"数据库名称：{Field(payload, KeyDatabaseName)}");
        sb.AppendLine($"镜像状态：{Field(payload, KeyMirrorState)}");
        // The last line uses Append rather than AppendLine, so the message has no trailing
        // newline; every template follows this pattern.
        sb.Append($"发生时间：{time}");
        return sb.ToString();
    }

    private static string RenderMirrorRecovery(IReadOnlyDictionary<string, string> payload, string time)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【镜像恢复】");
        sb.AppendLine($"数据库名称：{Field(payload, KeyDatabaseName)}");
        sb.AppendLine($"发生时间：{time}");
        sb.Append("状态：已恢复");
        return sb.ToString();
    }

    private static string RenderBackupAlert(IReadOnlyDictionary<string, string> payload, string time)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【备份告警】");
        sb.AppendLine($"任务名称：{Field(payload, KeyJobName)}");
        sb.AppendLine($"失败原因：{Field(payload, KeyFailureReason)}");
        sb.Append($"发生时间：{time}");
        return sb.ToString();
    }

    private static string RenderFileSyncAlert(IReadOnlyDictionary<string, string> payload, string time)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【文件同步告警】");
        sb.AppendLine($"文件路径：{Field(payload, KeyFilePath)}");
        sb.AppendLine($"失败原因：{Field(payload, KeyFailureReason)}");
        sb.Append($"发生时间：{time}");
        return sb.ToString();
    }

    private static string RenderRaidAlert(IReadOnlyDictionary<string, string> payload, string time)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【RAID告警】");
        sb.AppendLine($"阵列名称：{Field(payload, KeyVolumeName)}");
        // Field runs before translation, so a missing state becomes "(未知)" and passes through
        // TranslateRaidState unchanged, while "Degraded" becomes the descriptive degraded text.
        sb.AppendLine($"阵列状态：{TranslateRaidState(Field(payload, KeyRaidState))}");
        // 可选：故障明细（为空时省略明细行）
        if (payload.TryGetValue(KeyDetail, out var detail) && !string.IsNullOrEmpty(detail))
        {
            // Unlike the other fields, Detail bypasses Field: an absent, null or empty value drops
            // the whole line instead of printing the placeholder, so the message has four lines
            // instead of five.
            sb.AppendLine($"故障明细：{detail}");
        }
        sb.Append($"发生时间：{time}");
        return sb.ToString();
    }

    private static string RenderRaidRecovery(IReadOnlyDictionary<string, string> payload, string time)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【RAID恢复】");
        sb.AppendLine($"阵列名称：{Field(payload, KeyVolumeName)}");
        sb.AppendLine($"发生时间：{time}");
        sb.Append("状态：已恢复正常");
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // 辅助
    // ------------------------------------------------------------------

    /// <summary>
    /// RAID 阵列状态的中文名称；未识别的状态原样输出。
    /// （钉钉文本消息不支持加粗等富文本，故不输出任何控制符。）
    /// </summary>
    private static string TranslateRaidState(string state) =>
        state switch
        {
            "Degraded" => "降级（已掉盘，请尽快更换故障硬盘）",
            "Failed" => "失效（阵列不可用，存在数据风险）",
            "Rebuilding" => "重建中",
            "Normal" => "正常",
            _ => state,
        };

    /// <summary>取 payload 中指定字段；缺失或为空时回退"(未知)"（保证模板字段不空）。</summary>
    private static string Field(IReadOnlyDictionary<string, string> payload, string key) =>
        payload.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)
            ? v
            : "(未知)";

    /// <summary>
    /// 反序列化监控事件 payload JSON。反序列化失败或结构不合法（非 object）时返回空字典，
    /// 调用方再以"(未知)"占位，保证模板各字段不会因 payload 异常而空白/抛错。
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParsePayload(string? payloadJson)
    {
        // Starting from an empty dictionary means every early exit below returns an empty result,
        // which Field then turns into placeholders.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return result;
        }

        try
        {
            // Malformed text makes Parse throw JsonException before any property is copied, so the
            // catch below returns the still-empty dictionary.
            using var doc = JsonDocument.Parse(payloadJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Indexer assignment means a repeated property name keeps its last value; for
                // example {"JobName":42} stores "42" from the raw text, while a JSON null is
                // stored as empty and later renders as "(未知)".
                result[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                    JsonValueKind.Null => string.Empty,
                    // 数字/布尔 等非字符串值：取其 JSON 文本
                    _ => prop.Value.GetRawText(),
                };
            }
        }
        catch (JsonException)
        {
            // payload 非法 JSON：返回空字典，模板占位为"(未知)"，不因 payload 异常而崩溃。
        }

        // The caller receives the concrete dictionary through a read-only interface, and the
        // templates only ever look values up in it.
        return result;
    }
}

using System.Text.Json;
using Core.Abstractions;
using Core.Domain;

namespace Core.Services;

/// <summary>
/// 根据前后两次镜像状态观测生成 <see cref="MonitoringEvent"/>：异常状态或连接失败产生
/// <see cref="MonitoringEventType.MirrorAlert"/>；异常状态恢复为 Synchronized 产生
/// <see cref="MonitoringEventType.MirrorRecovery"/>；正常到正常不产生任何事件。
/// </summary>
public sealed class MirrorEventEvaluator : IMirrorEventEvaluator
{
    private const string EventSource = "Mirror_Monitor";

    private const string KeyDatabaseName = "DatabaseName";
    private const string KeyMirrorState = "MirrorState";

    private static readonly ISet<MirrorState> AbnormalStates = new HashSet<MirrorState>
    {
        MirrorState.Suspended,
        MirrorState.Disconnected,
        MirrorState.NotMirrored,
    };

    private readonly Func<string> _idFactory;

    /// <param name="idFactory">事件 ID 工厂，默认使用 GUID，便于确定性测试注入。</param>
    public MirrorEventEvaluator(Func<string>? idFactory = null)
        => _idFactory = idFactory ?? (() => Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Alert takes priority: any alert state yields exactly one alert event, whatever the previous
    /// state was.
    /// </summary>
    public IReadOnlyList<MonitoringEvent> Evaluate(MirrorObservation? previous, MirrorObservation current)
    {
        ArgumentNullException.ThrowIfNull(current);

        if (IsAlertState(current.State))
        {
            return new[] { BuildAlert(current) };
        }

        // Recovery requires a previous abnormal state; ConnectionFailed followed by Synchronized
        // gives no event, and a missing previous reading never yields recovery.
        if (previous is not null
            && AbnormalStates.Contains(previous.State)
            && current.State == MirrorState.Synchronized)
        {
            return new[] { BuildRecovery(current) };
        }

        return Array.Empty<MonitoringEvent>();
    }

    private static bool IsAlertState(MirrorState state)
        => AbnormalStates.Contains(state) || state == MirrorState.ConnectionFailed;

    private MonitoringEvent BuildAlert(MirrorObservation current)
    {
        var payload = BuildPayload(current.DatabaseName, current.State);
        return new MonitoringEvent(
            _idFactory(),
            MonitoringEventType.MirrorAlert,
            EventSource,
            current.CollectedAt,
            payload,
            $"{MonitoringEventType.MirrorAlert}|{current.DatabaseName}|{current.State}");
    }

    private MonitoringEvent BuildRecovery(MirrorObservation current)
    {
        var payload = BuildPayload(current.DatabaseName, current.State);
        return new MonitoringEvent(
            _idFactory(),
            MonitoringEventType.MirrorRecovery,
            EventSource,
            current.CollectedAt,
            payload,
            $"{MonitoringEventType.MirrorRecovery}|{current.DatabaseName}|{MirrorState.Synchronized}");
    }

    private static string BuildPayload(string databaseName, MirrorState state)
    {
        var payload = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [KeyDatabaseName] = databaseName,
            [KeyMirrorState] = state.ToString(),
        };
        // The payload is a flat JSON object holding two string fields, DatabaseName and
        // MirrorState.
        return JsonSerializer.Serialize(payload);
    }
}

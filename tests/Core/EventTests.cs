/*
 * Checks how mirror state changes become monitoring events and how each event type is rendered as
 * message text. MirrorEventEvaluator compares a previous and a current observation of one database
 * and yields an alert, a recovery or nothing. EventMessageRenderer turns an event's JSON payload
 * into fixed multi-line text and uses placeholders when the payload cannot be read.
 */
using Core.Domain;
using Core.Notifications;
using Core.Services;

namespace Tests.Core;

public class EventTests
{
    private static readonly DateTime At = new(2024, 5, 6, 14, 5, 0);

    private static MirrorObservation Obs(MirrorState state) => new("Sales", state, "PRINCIPAL", At);

    [Fact]
    public void MirrorEvaluator_AlertsOnAbnormal_RecoversToSynchronized_IgnoresNormal()
    {
        // The id factory is fixed, so every produced event has a known id.
        var evaluator = new MirrorEventEvaluator(() => "id1");

        // Moving from Synchronized into an abnormal state yields exactly one alert.
        var alert = Assert.Single(evaluator.Evaluate(Obs(MirrorState.Synchronized), Obs(MirrorState.Suspended)));
        var recovery = Assert.Single(evaluator.Evaluate(Obs(MirrorState.Disconnected), Obs(MirrorState.Synchronized)));

        Assert.Equal(MonitoringEventType.MirrorAlert, alert.EventType);
        // The dedup key joins event type, database and new state, so a different abnormal state
        // gives a different key.
        Assert.Equal("MirrorAlert|Sales|Suspended", alert.DedupKey);
        Assert.Equal(MonitoringEventType.MirrorRecovery, recovery.EventType);
        // An unchanged state yields no event.
        Assert.Empty(evaluator.Evaluate(Obs(MirrorState.Synchronized), Obs(MirrorState.Synchronized)));
        // A null previous observation yields nothing rather than an alert or a recovery.
        Assert.Empty(evaluator.Evaluate(null, Obs(MirrorState.Synchronized)));
    }

    /// <summary>
    /// Times print as yyyy-MM-dd HH:mm:ss from At. A RAID state is printed with added explanatory
    /// text rather than bare. An unparsable payload gives the placeholder for every field while the
    /// heading and time stay.
    /// </summary>
    [Theory]
    [InlineData(MonitoringEventType.MirrorAlert, "{\"DatabaseName\":\"Sales\",\"MirrorState\":\"Suspended\"}", "【镜像告警】\n数据库名称：Sales\n镜像状态：Suspended\n发生时间：2024-05-06 14:05:00")]
    [InlineData(MonitoringEventType.MirrorRecovery, "{\"DatabaseName\":\"Sales\"}", "【镜像恢复】\n数据库名称：Sales\n发生时间：2024-05-06 14:05:00\n状态：已恢复")]
    [InlineData(MonitoringEventType.BackupAlert, "{\"JobName\":\"J\",\"FailureReason\":\"磁盘满\"}", "【备份告警】\n任务名称：J\n失败原因：磁盘满\n发生时间：2024-05-06 14:05:00")]
    [InlineData(MonitoringEventType.FileSyncAlert, "{\"FilePath\":\"a/b.txt\",\"FailureReason\":\"拒绝访问\"}", "【文件同步告警】\n文件路径：a/b.txt\n失败原因：拒绝访问\n发生时间：2024-05-06 14:05:00")]
    [InlineData(MonitoringEventType.RaidAlert, "{\"VolumeName\":\"V0\",\"RaidState\":\"Degraded\",\"Detail\":\"盘2\"}", "【RAID告警】\n阵列名称：V0\n阵列状态：降级（已掉盘，请尽快更换故障硬盘）\n故障明细：盘2\n发生时间：2024-05-06 14:05:00")]
    [InlineData(MonitoringEventType.RaidRecovery, "{\"VolumeName\":\"V0\"}", "【RAID恢复】\n阵列名称：V0\n发生时间：2024-05-06 14:05:00\n状态：已恢复正常")]
    [InlineData(MonitoringEventType.BackupAlert, "not json", "【备份告警】\n任务名称：(未知)\n失败原因：(未知)\n发生时间：2024-05-06 14:05:00")]
    public void Renderer_RendersEachType_AndFallsBackOnBadPayload(MonitoringEventType type, string payload, string expected)
    {
        var evt = new MonitoringEvent("id", type, "test", At, payload, "key");

        var text = new EventMessageRenderer().Render(evt);

        // The renderer joins lines with Environment.NewLine, so the expected text is converted
        // before comparing.
        Assert.Equal(expected.Replace("\n", Environment.NewLine), text);
    }
}

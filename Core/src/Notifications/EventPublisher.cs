/*
 * Every event is written to the local store first, then optionally forwarded to the DingTalk
 * notifier. The suppressor acts as shared memory of recent sends, keyed by DedupKey, and each
 * send's result is stored after it.
 */
using Core.Abstractions;
using Core.Configuration;
using Core.Domain;

namespace Core.Notifications;

/// <summary>
/// 事件发布：先写入本地库（管理端状态页可见）；配置了 Webhook 时交给钉钉通知，
/// 同一 DedupKey 在 SuppressWindowSeconds 内不重复发送，发送结果写入本地库。
/// </summary>
public sealed class EventPublisher : IEventPublisher
{
    private readonly ILocalStore _store;
    private readonly DingTalkConfig? _config;
    private readonly IDingTalkNotifier? _notifier;
    private readonly IAlertSuppressor _suppressor;

    public EventPublisher(ILocalStore store, DingTalkConfig? config, IDingTalkNotifier? notifier, IAlertSuppressor? suppressor = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _config = config;
        _notifier = notifier;
        _suppressor = suppressor ?? new AlertSuppressor();
    }

    public void Publish(MonitoringEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        _store.WriteEvent(evt);
        // Without a notifier or a non-blank WebhookUrl the event stays local only; past this guard
        // _config is known to be non-null.
        if (_notifier is null || string.IsNullOrWhiteSpace(_config?.WebhookUrl))
        {
            return;
        }

        var now = DateTime.UtcNow;
        if (_suppressor.ShouldSuppress(evt.DedupKey, now, TimeSpan.FromSeconds(_config!.SuppressWindowSeconds)))
        {
            return;
        }

        var result = _notifier.Send(evt);
        // The send is recorded whatever its result, so a failed send also blocks repeats of the
        // same DedupKey until the window passes.
        _suppressor.Record(evt.DedupKey, now);
        _store.WriteNotifyResult(result);
    }
}

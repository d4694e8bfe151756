using System.Collections.Concurrent;
using Core.Abstractions;

namespace Core.Notifications;

/// <summary>同一事件键在时间窗内只放行一次（进程内记忆）。</summary>
public sealed class AlertSuppressor : IAlertSuppressor
{
    private readonly ConcurrentDictionary<string, DateTime> _lastSent = new(StringComparer.Ordinal);

    public bool ShouldSuppress(string eventKey, DateTime now, TimeSpan window)
        => _lastSent.TryGetValue(eventKey, out var last) && now - last < window;

    public void Record(string eventKey, DateTime now) => _lastSent[eventKey] = now;
}

/*
 * Contract that sends one monitoring event and returns a notify result for that send.
 */
using Core.Domain;

namespace Core.Abstractions;

public interface IDingTalkNotifier
{
    NotifyResult Send(MonitoringEvent evt);
}

using Core.Domain;

namespace Core.Abstractions;

public interface IEventPublisher
{
    /// <summary>
    /// Stores the event and passes it on to the configured alert channel; never throws for a failed send.
    /// </summary>
    void Publish(MonitoringEvent evt);
}

/*
 * Contract that renders one monitoring event into a message string.
 */
using Core.Domain;

namespace Core.Notifications;

public interface IEventMessageRenderer
{
    string Render(MonitoringEvent evt);
}

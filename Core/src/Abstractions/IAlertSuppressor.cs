/*
 * Contract pairing a per-key suppression check over a time window with a call that records when a
 * key occurred.
 */
namespace Core.Abstractions;

public interface IAlertSuppressor
{
    bool ShouldSuppress(string eventKey, DateTime now, TimeSpan window);

    void Record(string eventKey, DateTime now);
}

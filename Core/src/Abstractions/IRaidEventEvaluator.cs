/*
 * Contract that turns a current RAID observation, plus an optional previous one, into monitoring
 * events.
 */
using Core.Domain;

namespace Core.Abstractions;

public interface IRaidEventEvaluator
{
    IReadOnlyList<MonitoringEvent> Evaluate(RaidObservation? previous, RaidObservation current);
}

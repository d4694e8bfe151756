/*
 * Contract that turns a current mirror observation, plus an optional previous one, into monitoring
 * events.
 */
using Core.Domain;

namespace Core.Abstractions;

public interface IMirrorEventEvaluator
{
    IReadOnlyList<MonitoringEvent> Evaluate(MirrorObservation? previous, MirrorObservation current);
}

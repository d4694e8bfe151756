/*
 * Contract that collects RAID observations as directed by the RAID monitor configuration.
 */
using Core.Configuration;
using Core.Domain;

namespace Core.Abstractions;

public interface IRaidStateProvider
{
    IReadOnlyList<RaidObservation> Collect(RaidMonitorConfig config);
}

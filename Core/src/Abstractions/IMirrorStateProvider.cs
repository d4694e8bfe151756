/*
 * Contract that collects a list of mirror observations for one configured mirror target.
 */
using Core.Configuration;
using Core.Domain;

namespace Core.Abstractions;

public interface IMirrorStateProvider
{
    IReadOnlyList<MirrorObservation> Collect(MirrorTarget target);
}

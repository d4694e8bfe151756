/*
 * Immutable value holding one RAID volume's index, state, drive count and raw status byte.
 */
using Core.Domain;

namespace Core.Infrastructure;

/// <summary>
/// As a positional record, equality compares all four values.
/// </summary>
public sealed record CsmiRaidVolume(
    int             Index,
    RaidVolumeState State,
    int             DriveCount,
    byte            RawStatus);

namespace Core.Domain;

/// <summary>A single RAID volume reading.</summary>
public sealed record RaidObservation(
    string VolumeName,
    RaidVolumeState State,
    string Detail,
    DateTime CollectedAt);

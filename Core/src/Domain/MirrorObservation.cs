namespace Core.Domain;

/// <summary>A single database-mirror reading.</summary>
public sealed record MirrorObservation(
    string DatabaseName,
    MirrorState State,
    string Role,
    DateTime CollectedAt);

using Core.Domain;

namespace Core.FileSync;

/// <summary>Single cycle outcome: number of files attempted, plus the files synced and the files that failed.</summary>
public sealed record SyncCycleResult(
    int Attempted,
    IReadOnlyList<FileMeta> Synced,
    IReadOnlyList<FileMeta> Failed);

using Core.Domain;

namespace Core.Abstractions;

public interface IFileSyncEngine
{
    /// <summary>
    /// Errors are reported through the outcome's Status and FailureReason.
    /// </summary>
    SyncOutcome SyncFile(FileMeta file);
}

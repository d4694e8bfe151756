using Core.Domain;

namespace Core.Abstractions;

public interface IFileSyncEngine
{
    /// <summary>
    /// Errors are reported through the outcome's Success and ErrorMessage.
    /// </summary>
    SyncOutcome SyncFile(FileMeta file);
}

/*
 * Contract that diffs scanned file metadata against an optional persisted index, then applies the
 * resulting change set to an index.
 */
using Core.Domain;

namespace Core.Abstractions;

public interface IChangeDetector
{
    ChangeSet DetectChanges(FileIndexSnapshot? persistedIndex, IEnumerable<FileMeta> scanned);

    FileIndexSnapshot ApplyChanges(FileIndexSnapshot index, ChangeSet changes);
}

/*
 * Compares a fresh scan with the persisted file index to produce added, modified and deleted
 * paths. It then applies such a change set to an index to form the next snapshot.
 */
using Core.Abstractions;
using Core.Domain;

namespace Service;

/// <summary>按相对路径比对文件索引：新增、大小或修改时间变化、已删除。</summary>
internal sealed class ChangeDetector : IChangeDetector
{
    public ChangeSet DetectChanges(FileIndexSnapshot? persistedIndex, IEnumerable<FileMeta> scanned)
    {
        // Paths compare case-sensitively; a missing index makes every scanned file new, and
        // duplicate paths in the index make ToDictionary throw.
        var known = (persistedIndex?.Entries ?? Array.Empty<FileMeta>()).ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var added = new List<FileMeta>();
        var modified = new List<FileMeta>();
        foreach (var file in scanned)
        {
            seen.Add(file.RelativePath);
            if (!known.TryGetValue(file.RelativePath, out var old))
            {
                added.Add(file);
            }
            else if (old.Size != file.Size || old.LastWriteUtc != file.LastWriteUtc)
            {
                // A change in either size or timestamp is enough to count as modified, and file
                // content is never read.
                modified.Add(file);
            }
        }

        // Deleted means known to the index but absent from this scan.
        return new ChangeSet(added, modified, known.Keys.Where(k => !seen.Contains(k)).ToList());
    }

    public FileIndexSnapshot ApplyChanges(FileIndexSnapshot index, ChangeSet changes)
    {
        var entries = index.Entries.ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        foreach (var path in changes.Deleted)
        {
            entries.Remove(path);
        }

        // Removals run first, then added and modified entries overwrite by path.
        foreach (var file in changes.Added.Concat(changes.Modified))
        {
            entries[file.RelativePath] = file;
        }

        return new FileIndexSnapshot(entries.Values.ToList(), DateTime.UtcNow);
    }
}

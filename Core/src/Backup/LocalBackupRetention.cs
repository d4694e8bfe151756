/*
 * Pure age checks for local backup retention: an entry expires when now minus its timestamp is
 * strictly greater than the retention period. SelectExpired and Partition both delegate to
 * IsExpired, so SelectExpired returns exactly the ToDelete list of Partition, each in input order.
 */
using System;
using System.Collections.Generic;

namespace Core.Backup;

/// <summary>
/// 单个本地备份文件条目：记录文件路径与文件时间（UTC），
/// 用于「超过保留天数的文件」的过期判定。
/// </summary>
public sealed record BackupFileEntry(string Path, DateTime TimestampUtc);

/// <summary>
/// 本地备份保留期过期判定纯函数集合：
/// 文件年龄严格大于保留天数即判定为过期需删除。
/// 不触达文件系统与数据库，便于完全纯单元测试。
/// </summary>
public static class LocalBackupRetention
{
    /// <summary>
    /// 判定时间戳是否已过期：<c>now - timestampUtc</c> 严格大于 <paramref name="retentionDays"/> 天即为过期。
    /// 恰好等于保留期不删除（严格大于，非大于等于）。
    /// </summary>
    public static bool IsExpired(DateTime timestampUtc, DateTime now, int retentionDays)
        => now - timestampUtc > TimeSpan.FromDays(retentionDays);

    /// <summary>从候选条目中筛出已过期的条目（age 严格大于保留期）。</summary>
    public static IReadOnlyList<BackupFileEntry> SelectExpired(
        IEnumerable<BackupFileEntry> entries,
        int retentionDays,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var expired = new List<BackupFileEntry>();
        // Entries are enumerated once, so a single-pass sequence works. With 7 retention days, an
        // entry exactly 7 days old is kept and one 7 days and 1 second old is returned; a future
        // timestamp has a negative age and is kept for any non-negative retentionDays.
        foreach (var entry in entries)
        {
            if (IsExpired(entry.TimestampUtc, now, retentionDays))
            {
                expired.Add(entry);
            }
        }

        return expired;
    }

    /// <summary>
    /// 将条目集合按保留期划分为「需删除的过期文件」与「需保留的文件」两组，
    /// 分别满足 <c>回收+保留 = 全部</c> 且 <c>回收∩保留 = ∅</c>（分区不变量）。
    /// </summary>
    public static (IReadOnlyList<BackupFileEntry> ToDelete, IReadOnlyList<BackupFileEntry> ToKeep) Partition(
        IEnumerable<BackupFileEntry> entries,
        int retentionDays,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var toDelete = new List<BackupFileEntry>();
        var toKeep = new List<BackupFileEntry>();

        // One IsExpired call per entry decides its list, so an entry given twice in the input
        // appears twice in the output.
        foreach (var entry in entries)
        {
            if (IsExpired(entry.TimestampUtc, now, retentionDays))
            {
                toDelete.Add(entry);
            }
            else
            {
                toKeep.Add(entry);
            }
        }

        return (toDelete, toKeep);
    }
}

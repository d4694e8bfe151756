/*
 * Exercises LocalStore on a fresh SQLite file. It covers file sync states keyed by relative path,
 * and logs and events read newest first with expired logs purged. Each test calls EnsureCreated
 * before any read or write. The second test also writes rows straight through a SqliteConnection
 * to check a very large purge.
 */
using Core.Domain;
using Core.Infrastructure;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Tests.Core;

public class LocalStoreTests
{
    [Fact]
    public void FileSyncState_UpsertReadBack_AndPendingList()
    {
        using var temp = new TempDir();
        var store = new LocalStore(temp.File("db.sqlite"));
        store.EnsureCreated();
        var written = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        // Both upserts use the same path and the second replaces the first, so a.txt ends Synced
        // with size 12.
        store.UpsertFileSyncState(new FileSyncState("a.txt", 10, written, SyncStatus.Pending, null, null));
        store.UpsertFileSyncState(new FileSyncState("a.txt", 12, written, SyncStatus.Synced, written, null));
        store.UpsertFileSyncState(new FileSyncState("b.txt", 5, written, SyncStatus.Failed, written, "拒绝访问"));

        Assert.Equal(new FileSyncState("a.txt", 12, written, SyncStatus.Synced, written, null), store.GetFileSyncState("a.txt"));
        // An unknown path gives null rather than throwing.
        Assert.Null(store.GetFileSyncState("none.txt"));
        // The bulk lookup returns only paths that have a row; none.txt is simply absent from the
        // keys.
        Assert.Equal(new[] { "a.txt", "b.txt" }, store.GetFileSyncStates(new[] { "a.txt", "b.txt", "none.txt" }).Keys.OrderBy(k => k));
        // Only b.txt is pending: its Failed state counts, while a.txt's earlier Pending row was
        // overwritten by Synced.
        var pending = Assert.Single(store.GetPendingSyncStates());
        Assert.Equal("拒绝访问", pending.FailureReason);
    }

    [Fact]
    public void RecentLogsAndEvents_NewestFirst_AndPurgeExpiredLogs()
    {
        using var temp = new TempDir();
        var store = new LocalStore(temp.File("db.sqlite"));
        store.EnsureCreated();
        var now = new DateTime(2024, 6, 10, 12, 0, 0, DateTimeKind.Utc);
        store.WriteLog(new LogEntry("old", "Info", "Test", "旧日志", now.AddDays(-40)));
        store.WriteLog(new LogEntry("new", "Info", "Test", "新日志", now.AddDays(-1)));
        store.WriteEvent(new MonitoringEvent("e1", MonitoringEventType.MirrorAlert, "s", now.AddHours(-2), "{}", "k1"));
        store.WriteEvent(new MonitoringEvent("e2", MonitoringEventType.RaidAlert, "s", now.AddHours(-1), "{}", "k2"));

        Assert.Equal(new[] { "new", "old" }, store.GetRecentLogs(10).Select(l => l.Id));
        Assert.Equal(new[] { "e2", "e1" }, store.GetRecentEvents(10).Select(e => e.Id));
        // The cut-off is now minus 30 days, so the 40-day-old log is removed and the 1-day-old one
        // kept. The call returns the count of deleted rows.
        Assert.Equal(1, store.PurgeExpiredLogs(TimeSpan.FromDays(30), now));
        Assert.Equal("新日志", Assert.Single(store.GetRecentLogs(10)).Message);

        // More expired rows than SQLite's host-parameter limit (Debian's libsqlite3: 250000) are purged as well.
        using (var connection = new SqliteConnection("Data Source=" + temp.File("db.sqlite")))
        {
            connection.Open();
            // One transaction keeps the 250001 inserts from each committing on their own.
            using var transaction = connection.BeginTransaction();
            // Dapper runs the statement once per element of the sequence; created_at is written as
            // round-trip "o" text, 40 days before now.
            connection.Execute("INSERT INTO LOG_ENTRY (id, level, source, message, created_at) VALUES (@Id, 'Info', 'Test', '旧日志', @CreatedAt)",
                Enumerable.Range(0, 250001).Select(i => new { Id = "old" + i, CreatedAt = now.AddDays(-40).ToString("o") }), transaction);
            transaction.Commit();
        }
        // The earlier purge left only the 1-day-old log, so the returned count is exactly the
        // 250001 bulk rows.
        Assert.Equal(250001, store.PurgeExpiredLogs(TimeSpan.FromDays(30), now));
    }
}

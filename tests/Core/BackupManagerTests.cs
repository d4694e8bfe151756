/*
 * Tests BackupManager against a real LocalStore kept in a temporary directory. The cases are a
 * successful backup with an injected executor, a failing executor, the built-in executor failing
 * to reach SQL Server, a compression round trip, and retention purging. The injected clock makes
 * file names and recorded times exact. Every test disposes its TempDir through using.
 */
using Core.Backup;
using Core.Configuration;
using Core.Domain;
using Core.Infrastructure;
using Core.Notifications;

namespace Tests.Core;

public class BackupManagerTests
{
    /// <summary>
    /// Fixed UTC instant with milliseconds, passed as the injected clock. The expected file name's
    /// millisecond timestamp and the recorded last backup time can then be asserted exactly.
    /// </summary>
    private static readonly DateTime Now = new(2024, 3, 1, 9, 30, 15, 123, DateTimeKind.Utc);

    /// <summary>
    /// In the expected paths below, the third argument "Sales" is the folder and file-name prefix.
    /// The name "Sales job" is the key for store lookups and event dedup keys.
    /// </summary>
    private static BackupJob Job(string dir) => new("Sales job", "Server=none", "Sales", "daily 02:00", dir, 3, "/backup", UseMonthlyFolders: true);

    [Fact]
    public void RunBackup_WritesFileInMonthlyFolder_AndRecordsSuccess()
    {
        using var temp = new TempDir();
        var store = new LocalStore(temp.File("db.sqlite"));
        store.EnsureCreated();
        // The stub executor writes the backup type's name to the given path. This lets the test
        // check which type was passed and that the reported FileSize matches the real file.
        var manager = new BackupManager(store, (job, path, type) => File.WriteAllText(path, "backup-" + type), () => Now);

        var result = manager.RunBackup(Job(temp.Path), BackupType.Differential);

        Assert.Equal(TaskResult.Success, result.Result);
        // The expected layout is the output directory, then a Sales folder, then year and month
        // folders because UseMonthlyFolders is true. The file name carries a DIFF marker and the
        // clock time to the millisecond.
        Assert.Equal(Path.Combine(temp.Path, "Sales", "2024", "03", "Sales_DIFF_20240301093015123.bak"), result.BackupFilePath);
        Assert.Equal("backup-Differential", File.ReadAllText(result.BackupFilePath!));
        Assert.Equal(result.FileSize, new FileInfo(result.BackupFilePath!).Length);
        Assert.Equal(Now, store.GetLastBackupTime("Sales job"));
        // A successful run records no monitoring event.
        Assert.Empty(store.GetRecentEvents(10));
    }

    [Fact]
    public void RunBackup_ExecutorFailure_RecordsFailureAndBackupAlert()
    {
        using var temp = new TempDir();
        var store = new LocalStore(temp.File("db.sqlite"));
        store.EnsureCreated();
        // Every executor call throws, so the run has to take its failure path.
        var manager = new BackupManager(store, (_, _, _) => throw new InvalidOperationException("连接失败"), () => Now);

        // No backup type is given, so the method's default type is used.
        var result = manager.RunBackup(Job(temp.Path));

        Assert.Equal(TaskResult.Failure, result.Result);
        Assert.Null(result.BackupFilePath);
        Assert.Equal("连接失败", result.FailureReason);
        // The last backup time is recorded even when the run fails.
        Assert.Equal(Now, store.GetLastBackupTime("Sales job"));
        var evt = Assert.Single(store.GetRecentEvents(10));
        Assert.Equal(MonitoringEventType.BackupAlert, evt.EventType);
        // The dedup key joins the event type and the job name, so repeated failures of the same
        // job share one key.
        Assert.Equal("BackupAlert|Sales job", evt.DedupKey);
        Assert.Contains("失败原因：连接失败", new EventMessageRenderer().Render(evt));
    }

    [Fact]
    public void RunBackup_DefaultExecutor_ReportsTheSqlServerConnectionError()
    {
        using var temp = new TempDir();
        var store = new LocalStore(temp.File("db.sqlite"));
        store.EnsureCreated();
        // The connection string points at a local port where no SQL Server is expected and uses a
        // short connect timeout, so the built-in executor fails quickly.
        var job = Job(temp.Path) with { ConnectionString = "Server=tcp:127.0.0.1,9;Database=Sales;User Id=sa;Password=x;Connect Timeout=3;TrustServerCertificate=True" };

        var result = new BackupManager(store).RunBackup(job);

        Assert.Equal(TaskResult.Failure, result.Result);
        // Only checks that the reason mentions SQL Server, because the driver's exact wording can
        // vary.
        Assert.Contains("SQL Server", result.FailureReason);
        Assert.Equal(MonitoringEventType.BackupAlert, Assert.Single(store.GetRecentEvents(10)).EventType);
    }

    [Fact]
    public void Compress_ThenDecompress_RoundTrips()
    {
        using var temp = new TempDir();
        var source = temp.File("a.bak");
        var data = new byte[200_000];
        // The fixed seed produces the same 200,000 bytes on every run.
        new Random(1).NextBytes(data);
        File.WriteAllBytes(source, data);
        var manager = new BackupManager(new LocalStore(temp.File("db.sqlite")));

        var compressed = manager.Compress(source);
        new BackupCompressor().Decompress(compressed.ArchivePath!, temp.File("b.bak"));

        Assert.Equal(TaskResult.Success, compressed.Result);
        // The archive is written next to its source, with ".gz" appended to the name.
        Assert.Equal(source + ".gz", compressed.ArchivePath);
        Assert.Equal(data, File.ReadAllBytes(temp.File("b.bak")));
        // A missing source file yields a Failure result instead of an exception.
        Assert.Equal(TaskResult.Failure, manager.Compress(temp.File("missing.bak")).Result);
    }

    [Fact]
    public void PurgeExpiredLocalBackups_RemovesOnlyFilesPastRetention()
    {
        using var temp = new TempDir();
        var now = DateTime.UtcNow;
        // The files are 8 and 6 days old, on either side of the 7-day limit. Both creation and
        // last-write times are moved back, so the test holds whichever timestamp the purge reads.
        foreach (var (name, age) in new[] { ("old.bak", 8), ("new.bak", 6) })
        {
            var path = temp.File(name);
            File.WriteAllText(path, name);
            File.SetCreationTimeUtc(path, now.AddDays(-age));
            File.SetLastWriteTimeUtc(path, now.AddDays(-age));
        }
        var manager = new BackupManager(new LocalStore(temp.File("db.sqlite")));

        // Passing the same now that set the file ages keeps both files clear of the 7-day
        // boundary, whatever the clock does between setup and purge.
        var removed = manager.PurgeExpiredLocalBackups(new RetentionPolicy(temp.Path, 7), now);

        Assert.Equal(1, removed);
        Assert.False(File.Exists(temp.File("old.bak")));
        Assert.True(File.Exists(temp.File("new.bak")));
    }
}

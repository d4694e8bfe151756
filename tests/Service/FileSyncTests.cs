/*
 * Runs the service host's file sync engine against temporary source and backup folders and watches
 * its results through LocalStore. Each test builds the host with Program.BuildHost, starts it,
 * waits on store state or files with WaitFor, and stops it before asserting. The polling test
 * covers excludes, the stability delay, change detection and a failed copy. The watcher test
 * covers items made after start. The reconcile window check and FileSyncExcluder are tested
 * directly.
 */
using Core.Configuration;
using Core.Domain;
using Core.Infrastructure;
using Microsoft.Extensions.Hosting;
using Service;
using static Tests.Service.ServiceProgramTests;

namespace Tests.Service;

public class FileSyncTests
{
    private static void Write(string path, string text, DateTime lastWriteUtc)
    {
        // Creates parent folders first, and sets the write time after writing so the write does
        // not overwrite it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
    }

    private static IHost Start(AppConfig config, LocalStore store)
    {
        // The schema must exist before the host starts writing sync state.
        store.EnsureCreated();
        var host = global::Service.Program.BuildHost(config, store, Array.Empty<string>());
        host.StartAsync().GetAwaiter().GetResult();
        return host;
    }

    [Fact]
    public void Polling_CopiesNewAndChanged_SkipsUnchangedExcludedUnsettled_AlertsOnFailure()
    {
        using var temp = new TempDir();
        // Two hours old, well past the 600-second stability delay used below.
        var old = DateTime.UtcNow.AddHours(-2);
        Write(temp.File("src/a.txt"), "a1", old);
        Write(temp.File("src/b.txt"), "b1", old);
        Write(temp.File("src/skip.tmp"), "tmp", old);
        // A write time one minute ahead stays inside the stability delay, so this file must never
        // be copied.
        Write(temp.File("src/fresh.txt"), "fresh", DateTime.UtcNow.AddMinutes(1));
        Write(temp.File("src/blocked/c.txt"), "c", old);
        // A file sits where the blocked folder would be created, which forces the copy of
        // blocked/c.txt to fail.
        Write(temp.File("backup/blocked"), "a file where the folder should go", old);
        var store = new LocalStore(temp.File("db.sqlite"));

        using var host = Start(Config(temp.File("src"), temp.File("backup"), stability: 600, excludes: "*.tmp"), store);
        WaitFor(() => store.GetFileSyncState("a.txt")?.Status == SyncStatus.Synced && store.GetFileSyncState("b.txt")?.Status == SyncStatus.Synced, "the first copies");
        // Altering the backup copy of a.txt, whose source is unchanged, shows the engine does not
        // copy it again.
        File.WriteAllText(temp.File("backup/a.txt"), "tampered");
        // New content of 10 characters and a later write time mark b.txt as changed; the wait
        // below keys on size 10.
        Write(temp.File("src/b.txt"), "b2-changed", old.AddMinutes(1));
        WaitFor(() => store.GetFileSyncState("b.txt") is { Status: SyncStatus.Synced, Size: 10 }, "the changed copy");
        host.StopAsync().GetAwaiter().GetResult();

        Assert.Equal("b2-changed", File.ReadAllText(temp.File("backup/b.txt")));
        Assert.Equal("tampered", File.ReadAllText(temp.File("backup/a.txt")));
        Assert.False(File.Exists(temp.File("backup/skip.tmp")));
        Assert.False(File.Exists(temp.File("backup/fresh.txt")));
        // Relative paths use the platform separator, hence Path.Combine.
        Assert.Equal(SyncStatus.Failed, store.GetFileSyncState(Path.Combine("blocked", "c.txt"))!.Status);
        Assert.Contains(store.GetRecentEvents(10), e => e.EventType == MonitoringEventType.FileSyncAlert && e.DedupKey == "FileSyncAlert|" + Path.Combine("blocked", "c.txt"));
    }

    [Fact]
    public void EventDriven_PicksUpFileAndFolderMadeAfterStart()
    {
        using var temp = new TempDir();
        Directory.CreateDirectory(temp.File("src"));
        var store = new LocalStore(temp.File("db.sqlite"));

        // watch: true turns on event-driven copying; a reconcile scan runs first and creates the
        // backup folder.
        using var host = Start(Config(temp.File("src"), temp.File("backup"), watch: true), store);
        WaitFor(() => Directory.Exists(temp.File("backup")), "the reconcile scan");
        File.WriteAllText(temp.File("src/new.txt"), "new");
        // An empty nested folder must be mirrored too, not only files.
        Directory.CreateDirectory(temp.File("src/folder/empty"));
        WaitFor(() => File.Exists(temp.File("backup/new.txt")) && Directory.Exists(temp.File("backup/folder/empty")), "the event-driven copies");
        host.StopAsync().GetAwaiter().GetResult();

        Assert.Equal("new", File.ReadAllText(temp.File("backup/new.txt")));
    }

    /// <summary>
    /// 08:00 to 18:00 includes 12:00 but not 18:00 or 07:59, so the end is exclusive. 22:00 to
    /// 02:00 crosses midnight and includes 23:30 and 01:00 but not 02:00 or 12:00. Empty bounds
    /// mean always inside.
    /// </summary>
    [Theory]
    [InlineData("08:00", "18:00", "12:00", true)]
    [InlineData("08:00", "18:00", "18:00", false)]
    [InlineData("08:00", "18:00", "07:59", false)]
    [InlineData("22:00", "02:00", "23:30", true)]
    [InlineData("22:00", "02:00", "01:00", true)]
    [InlineData("22:00", "02:00", "02:00", false)]
    [InlineData("22:00", "02:00", "12:00", false)]
    [InlineData("", "", "12:00", true)]
    public void ReconcileWindow_SameDayAndAcrossMidnight(string start, string end, string now, bool inside)
    {
        // Only the window start and end matter here; the other settings are filler.
        var config = new FileSyncConfig("/src", "/dst", 60, true, "", ReconcileWindowStart: start, ReconcileWindowEnd: end);
        // The check is a private static method, so it is reached through reflection.
        var isWithin = typeof(FileSyncEngineService).GetMethod("IsWithinReconcileWindow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        Assert.Equal(inside, isWithin.Invoke(null, new object[] { config, DateTime.Parse("2024-05-06 " + now) }));
    }

    [Theory]
    [InlineData("a/b/x.TMP", true)]
    [InlineData("Thumbs.db", true)]
    [InlineData("deep/temp/file.txt", true)]
    [InlineData("temporary/file.txt", false)]
    [InlineData("docs/old.bak", true)]
    [InlineData("other/docs/old.bak", false)]
    [InlineData("x/cache/y/z.dat", true)]
    [InlineData("a1.log", true)]
    [InlineData("a12.log", false)]
    [InlineData("keep.txt", false)]
    public void Excluder_Rules(string path, bool excluded)
    {
        // Rules are split on semicolons and surrounding spaces are trimmed, as the space before
        // Thumbs.db shows.
        var excluder = new FileSyncExcluder("*.tmp; Thumbs.db;temp/;docs/*.bak;**/cache/**/*.dat;a?.log");

        Assert.True(excluder.HasRules);
        Assert.Equal(excluded, excluder.IsExcluded(path));
    }
}

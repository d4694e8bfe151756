/*
 * Checks that RaidStateProvider finds a vendor tool on PATH, reads volume states through it, and
 * reports a tool that cannot be found as a single Unknown volume. The test puts the stubs folder
 * first on PATH and points RAID_STUB_STATE at a state file it writes.
 */
using Core.Configuration;
using Core.Domain;
using Core.Infrastructure;

namespace Tests.Core;

public class RaidTests
{
    [Fact]
    public void Collect_ReadsVolumesThroughLocatedTool_AndReportsMissingTool()
    {
        using var temp = new TempDir();
        // Each line holds a volume name and its state code; the asserts below expect Dgrd as
        // Degraded and Optl as Normal.
        File.WriteAllText(temp.File("state.txt"), "VD_Data Dgrd\nVD_Sys Optl\n");
        using var state = new EnvironmentVariable("RAID_STUB_STATE", temp.File("state.txt"));
        using var path = new EnvironmentVariable("PATH", Repo.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        var located = RaidToolLocator.TryLocate(RaidProviderType.LsiMegaRaid);
        // A null tool path makes the provider locate the tool itself.
        var volumes = new RaidStateProvider().Collect(new RaidMonitorConfig(true, RaidProviderType.LsiMegaRaid, null, 3600));
        // An explicit path to a file that does not exist.
        var missing = new RaidStateProvider().Collect(new RaidMonitorConfig(true, RaidProviderType.DellPerc, temp.File("perccli64.exe"), 3600));

        Assert.Equal(Path.Combine(Repo.Stubs, "storcli64.exe"), located);
        // No tool for this provider is on PATH, so locating gives null.
        Assert.Null(RaidToolLocator.TryLocate(RaidProviderType.HpeSmartArray));
        Assert.Equal(new[] { ("VD_Data", RaidVolumeState.Degraded), ("VD_Sys", RaidVolumeState.Normal) }, volumes.Select(v => (v.VolumeName, v.State)));
        var unknown = Assert.Single(missing);
        Assert.Equal(RaidVolumeState.Unknown, unknown.State);
        // The Unknown entry's detail names the missing tool.
        Assert.Contains("perccli64.exe", unknown.Detail);
    }
}

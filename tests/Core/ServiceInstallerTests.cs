/*
 * Checks that ScServiceInstaller hands the run account, password and quoted executable path to
 * sc.exe unchanged. It also checks that a missing sc.exe gives an Unknown status while Install
 * throws. The sc.exe under stubs records what it received in a JSON file in SC_STUB_DIR, named
 * after the lower-cased service name.
 */
using Core.Abstractions;
using Core.Infrastructure;

namespace Tests.Core;

public class ServiceInstallerTests
{
    [Fact]
    public void Install_WithRunAccount_PassesBackslashesAndSpacesUnchanged()
    {
        using var temp = new TempDir();
        // The folder name has a space, so binPath must arrive wrapped in quotes.
        var exe = temp.File("svc dir/DataBackupMonitor.exe");
        using (new EnvironmentVariable("SC_STUB_DIR", temp.Path))
        {
            // The password mixes a backslash, a space and a double quote to test argument quoting.
            new ScServiceInstaller(exe, "DbmAccount", "测试服务", Path.Combine(Repo.Stubs, "sc.exe")).Install(@".\backupsvc", @"p\a ss""w");
        }

        var state = System.Text.Json.JsonDocument.Parse(File.ReadAllText(temp.File("dbmaccount.json"))).RootElement;
        Assert.Equal(@".\backupsvc", state.GetProperty("obj").GetString());
        Assert.Equal(@"p\a ss""w", state.GetProperty("password").GetString());
        Assert.Equal("\"" + exe + "\"", state.GetProperty("binPath").GetString());
    }

    [Fact]
    public void QueryStatus_WhenScFails_GivesUnknown()
    {
        var installer = new ScServiceInstaller("x.exe", "DbmNone", "无", "/nonexistent/sc.exe");

        // A failed start of sc.exe maps to the Unknown status rather than an exception.
        Assert.Equal(ServiceStatusInfo.Unknown("DbmNone", "无"), installer.QueryStatus());
        Assert.ThrowsAny<Exception>(() => installer.Install(null, null));
    }

    internal static void Chmod(string path)
        => System.Diagnostics.Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
}

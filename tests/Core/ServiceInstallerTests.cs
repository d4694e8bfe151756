using Core.Abstractions;
using Core.Infrastructure;

namespace Tests.Core;

public class ServiceInstallerTests
{
    [Fact]
    public void Install_Start_Stop_Uninstall_ThroughScStandIn()
    {
        using var temp = new TempDir();
        var marker = temp.File("started");
        var program = temp.File("svc.sh");
        File.WriteAllText(program, $"#!/bin/sh\ntouch '{marker}'\nexec sleep 60\n");
        Chmod(program);
        var name = "DbmTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var installer = new ScServiceInstaller(program, name, "测试服务", Path.Combine(Repo.Stubs, "sc.exe"));

        installer.Install(null, null);
        var installed = installer.QueryStatus();
        installer.Start();
        var running = installer.QueryStatus();
        var started = SpinWait.SpinUntil(() => File.Exists(marker), 5000);
        var doubleStart = Assert.Throws<InvalidOperationException>(() => installer.Start());
        installer.Stop();
        var stopped = installer.QueryStatus();
        installer.Uninstall();

        Assert.Equal(new ServiceStatusInfo(name, "测试服务", true, false, "已停止"), installed);
        Assert.True(running.Running);
        Assert.Equal("正在运行", running.StateText);
        Assert.True(started);
        Assert.Contains("1056", doubleStart.Message);
        Assert.False(stopped.Running);
        Assert.False(installer.QueryStatus().Installed);
        Assert.Equal("未安装", installer.QueryStatus().StateText);
    }

    [Fact]
    public void QueryStatus_WhenScFails_GivesUnknown()
    {
        var installer = new ScServiceInstaller("x.exe", "DbmNone", "无", "/nonexistent/sc.exe");

        Assert.Equal(ServiceStatusInfo.Unknown("DbmNone", "无"), installer.QueryStatus());
        Assert.ThrowsAny<Exception>(() => installer.Install(null, null));
    }

    internal static void Chmod(string path)
        => System.Diagnostics.Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
}

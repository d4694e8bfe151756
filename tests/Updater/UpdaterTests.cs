/*
 * Runs the Updater.exe console tool under mono against a temporary install folder and checks that
 * it applies a zip package while a stub service is stopped and then restarted. A stub sc.exe,
 * found through a PATH that lists the stubs folder first, keeps service state as JSON under
 * SC_STUB_DIR. The helpers read back that state and launch processes with the stub environment.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace Tests.Updater;

public class UpdaterTests
{
    [Fact]
    public void Package_ReplacesInstallFiles_WithServiceStoppedAndStartedAround()
    {
        using var temp = new TempDir();
        var install = Directory.CreateDirectory(temp.File("install")).FullName;
        File.WriteAllText(Path.Combine(install, "Ui.exe.config"), "old");
        File.WriteAllText(Path.Combine(install, "keep.txt"), "untouched");
        var service = Path.Combine(install, "svc.sh");
        // The service is a shell script that sleeps, so it stays running until it is stopped.
        File.WriteAllText(service, "#!/bin/sh\nexec sleep 60\n");
        Tests.Core.ServiceInstallerTests.Chmod(service);
        using (var zip = ZipFile.Open(temp.File("2.0.0.zip"), ZipArchiveMode.Create))
        {
            // The package reuses keep.txt's content as Assets/readme.txt, which checks that nested
            // folders are created. keep.txt itself is not in the zip, so it must survive
            // unchanged.
            zip.CreateEntryFromFile(temp.File("install/keep.txt"), "Assets/readme.txt");
            using var writer = new StreamWriter(zip.CreateEntry("Ui.exe.config").Open());
            writer.Write("new");
        }

        var env = new Dictionary<string, string> { ["SC_STUB_DIR"] = temp.File("sc") };
        Sc(env, "create", "DataBackupMonitor", "binPath=", service, "start=", "auto");
        Sc(env, "start", "DataBackupMonitor");
        var pidBefore = ServicePid(temp);
        // This short-lived process stands in for the running UI. The updater gets its id through
        // --pid, and the test later checks that it has exited.
        using var console = Process.Start("sleep", "1")!;

        var exit = Run(env, Path.Combine(AppContext.BaseDirectory, "Updater.exe"), "--package", temp.File("2.0.0.zip"), "--target", install,
            "--pid", console.Id.ToString(), "--service", "DataBackupMonitor");

        // The log is written beside the install folder, for example install.update.log. It is
        // passed as the failure message so a nonzero exit shows why.
        var log = File.ReadAllText(install + ".update.log");
        Assert.True(exit == 0, log);
        Assert.True(console.HasExited);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "Ui.exe.config")));
        Assert.Equal("untouched", File.ReadAllText(Path.Combine(install, "Assets", "readme.txt")));
        Assert.Equal("untouched", File.ReadAllText(Path.Combine(install, "keep.txt")));
        Assert.Contains("已停止服务 DataBackupMonitor", log);
        Assert.Contains("重新启动服务：完成", log);
        Assert.NotEqual(0, ServicePid(temp));
        // A nonzero pid that differs from the one before the update shows that the service was
        // actually restarted.
        Assert.NotEqual(pidBefore, ServicePid(temp));
        // Stops the sleeping service so it does not outlive the test.
        Sc(env, "stop", "DataBackupMonitor");
    }

    private static int ServicePid(TempDir temp)
        => JsonDocument.Parse(File.ReadAllText(temp.File("sc/databackupmonitor.json"))).RootElement.GetProperty("pid").GetInt32();

    private static void Sc(Dictionary<string, string> env, params string[] args)
        => Assert.Equal(0, Run(env, Path.Combine(Repo.Stubs, "sc.exe"), args));

    private static int Run(Dictionary<string, string> env, string program, params string[] args)
    {
        // Updater.exe is a .NET executable started through mono with its path as the first
        // argument. Other programs, such as the sc stub, are started directly.
        var psi = new ProcessStartInfo(program.EndsWith("Updater.exe") ? "mono" : program) { UseShellExecute = false };
        if (program.EndsWith("Updater.exe"))
        {
            psi.ArgumentList.Add(program);
        }

        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        psi.EnvironmentVariables["PATH"] = Repo.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        foreach (var pair in env)
        {
            psi.EnvironmentVariables[pair.Key] = pair.Value;
        }

        using var process = Process.Start(psi)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}

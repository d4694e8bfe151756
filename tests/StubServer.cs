/*
 * StubServer runs a Python script from the stubs folder and turns its first output line into a
 * base URL. Repo finds the repository root by walking up to the solution file.
 */
using System.Diagnostics;

namespace Tests;

/// <summary>Starts one of the Python stand-ins in stubs/ on a free loopback port; ends it on Dispose.</summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer(string script, params string[] args)
    {
        // Standard output is redirected only to read the announced port.
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        // ArgumentList passes each argument whole, so no quoting is needed.
        psi.ArgumentList.Add(Path.Combine(Repo.Stubs, script));
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        _process = Process.Start(psi)!;
        // Blocks until the script prints its first line; if the process ends first, ReadLine gives
        // null and construction fails.
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
        Url = "http://127.0.0.1:" + line.Split(' ')[1];
    }

    public string Url { get; }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already ended; that case is
        // ignored.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

public static class Repo
{
    /// <summary>
    /// Computed once, on first use of Repo.
    /// </summary>
    public static string Root { get; } = FindRoot();

    public static string Stubs => Path.Combine(Root, "stubs");

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "DataBackupMonitor.sln")))
        {
            // Reaching the filesystem root without finding the solution file throws.
            dir = dir.Parent ?? throw new InvalidOperationException("repository root not found");
        }

        return dir.FullName;
    }
}

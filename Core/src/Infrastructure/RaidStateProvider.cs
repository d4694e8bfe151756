using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Core.Abstractions;
using Core.Configuration;
using Core.Domain;

namespace Core.Infrastructure;

/// <summary>
/// 读取配置品牌的 RAID 卷状态：命令行工具类 provider 运行已配置或自动探测到的工具并解析每个卷的状态；
/// 免工具的 provider 使用 Windows 自带能力（RST 驱动 CSMI 直读、系统事件日志、存储空间）。
/// 工具或能力缺失/失败时返回一条 Unknown 观测，Detail 说明原因。
/// </summary>
public sealed class RaidStateProvider : IRaidStateProvider
{
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(60);

    public IReadOnlyList<RaidObservation> Collect(RaidMonitorConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var now = DateTime.UtcNow;
        try
        {
            var observations = config.Provider switch
            {
                RaidProviderType.IntelRstNative => RequireWindows(() => CsmiRaidReader.ReadVolumes()
                    .Select(v => new RaidObservation($"Volume{v.Index}", v.State, $"成员盘 {v.DriveCount} 块，状态码 {v.RawStatus}", now)).ToList()),
                RaidProviderType.IntelRstEvents => RequireWindows(() => ReadRstEventLog(now)),
                RaidProviderType.WindowsStorageSpaces => RequireWindows(() => ParseStorageSpaces(RunTool("powershell.exe",
                    "-NoProfile", "-Command", "Get-VirtualDisk | ForEach-Object { $_.FriendlyName + '|' + $_.HealthStatus + '|' + $_.OperationalStatus }"), now)),
                _ => RunVendorTool(config, now),
            };
            return observations.Count > 0 ? observations : new[] { Unknown("工具未报告任何阵列。", now) };
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new[] { Unknown(ex.Message, now) };
        }
    }

    private static RaidObservation Unknown(string detail, DateTime now) => new("(未知)", RaidVolumeState.Unknown, detail, now);

    private static IReadOnlyList<RaidObservation> RequireWindows(Func<IReadOnlyList<RaidObservation>> read)
        => Environment.OSVersion.Platform == PlatformID.Win32NT
            ? read()
            : throw new PlatformNotSupportedException("该检测方式仅在 Windows 上可用。");

    private static IReadOnlyList<RaidObservation> RunVendorTool(RaidMonitorConfig config, DateTime now)
    {
        var tool = string.IsNullOrWhiteSpace(config.ToolPath) ? RaidToolLocator.TryLocate(config.Provider) : config.ToolPath!.Trim();
        if (string.IsNullOrEmpty(tool) || !File.Exists(tool))
        {
            throw new InvalidOperationException($"未找到 {string.Join(" / ", RaidToolLocator.ToolNames(config.Provider))} 命令行工具：{tool ?? "自动探测失败"}");
        }

        return config.Provider switch
        {
            RaidProviderType.IntelVroc => ParseRstCli(RunTool(tool!, "--information", "--volume"), now),
            RaidProviderType.HpeSmartArray => ParseSsaCli(RunTool(tool!, "ctrl", "all", "show", "config"), now),
            _ => ParseStorCli(RunTool(tool!, "/call/vall", "show"), now),
        };
    }

    private static string RunTool(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("无法启动工具：" + fileName);
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit((int)ToolTimeout.TotalMilliseconds))
        {
            process.Kill();
            throw new InvalidOperationException("工具执行超时：" + fileName);
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"工具返回错误（退出码 {process.ExitCode}）：{stderr.GetAwaiter().GetResult().Trim()}");
        }

        return output.GetAwaiter().GetResult();
    }

    /// <summary>storcli / perccli：「DG/VD TYPE State Access ... Name」表格行，State 为 Optl/Dgrd/Pdgd/Rec/OfLn。</summary>
    internal static IReadOnlyList<RaidObservation> ParseStorCli(string output, DateTime now)
        => Regex.Matches(output, @"^\s*(\d+/\d+)\s+(RAID\S*)\s+(\S+)\s.*?(\S+)\s*$", RegexOptions.Multiline)
            .Cast<Match>()
            .Select(m => new RaidObservation(m.Groups[4].Value, m.Groups[3].Value switch
            {
                "Optl" => RaidVolumeState.Normal,
                "Dgrd" or "Pdgd" => RaidVolumeState.Degraded,
                "Rec" or "Rbld" => RaidVolumeState.Rebuilding,
                "OfLn" or "Failed" => RaidVolumeState.Failed,
                _ => RaidVolumeState.Unknown,
            }, $"{m.Groups[2].Value} DG/VD {m.Groups[1].Value} {m.Groups[3].Value}", now))
            .ToList();

    /// <summary>rstcli：每个卷一段「Name: …」「State: …」。</summary>
    internal static IReadOnlyList<RaidObservation> ParseRstCli(string output, DateTime now)
        => Regex.Matches(output, @"^\s*Name:\s*(.+?)\s*$(?:(?!^\s*Name:)[\s\S])*?^\s*(?:State|Status):\s*(.+?)\s*$", RegexOptions.Multiline)
            .Cast<Match>()
            .Select(m => new RaidObservation(m.Groups[1].Value, MapWords(m.Groups[2].Value), m.Groups[2].Value, now))
            .ToList();

    /// <summary>ssacli：「logicaldrive 1 (558.9 GB, RAID 5, OK)」。</summary>
    internal static IReadOnlyList<RaidObservation> ParseSsaCli(string output, DateTime now)
        => Regex.Matches(output, @"logicaldrive\s+(\S+)\s+\(([^)]*)\)", RegexOptions.IgnoreCase)
            .Cast<Match>()
            .Select(m => (Name: "logicaldrive " + m.Groups[1].Value, Status: m.Groups[2].Value.Split(',').Last().Trim(), Detail: m.Groups[2].Value))
            .Select(d => new RaidObservation(d.Name, d.Status.Equals("OK", StringComparison.OrdinalIgnoreCase) ? RaidVolumeState.Normal : MapWords(d.Status), d.Detail, now))
            .ToList();

    /// <summary>存储空间：每行「名称|HealthStatus|OperationalStatus」。</summary>
    private static IReadOnlyList<RaidObservation> ParseStorageSpaces(string output, DateTime now)
        => output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('|'))
            .Where(parts => parts.Length >= 3)
            .Select(p => new RaidObservation(p[0].Trim(),
                p[2].Contains("InService") ? RaidVolumeState.Rebuilding
                : p[1].Trim() == "Healthy" ? RaidVolumeState.Normal
                : p[1].Trim() == "Unhealthy" ? RaidVolumeState.Failed
                : RaidVolumeState.Degraded, $"{p[1].Trim()} / {p[2].Trim()}", now))
            .ToList();

    /// <summary>系统事件日志中最近一条 Intel RST（iaStor*）事件的状态。</summary>
    private static IReadOnlyList<RaidObservation> ReadRstEventLog(DateTime now)
    {
        using var log = new EventLog("System");
        var latest = log.Entries.Cast<EventLogEntry>()
            .Where(e => e.Source.StartsWith("iaStor", StringComparison.OrdinalIgnoreCase) && MapWords(e.Message) != RaidVolumeState.Unknown)
            .OrderByDescending(e => e.TimeGenerated)
            .FirstOrDefault();
        return latest is null
            ? throw new InvalidOperationException("系统事件日志中没有 Intel RST 阵列状态事件。")
            : new[] { new RaidObservation("Intel RST", MapWords(latest.Message), latest.Message.Trim(), now) };
    }

    private static RaidVolumeState MapWords(string text)
    {
        var t = text.ToLowerInvariant();
        return t.Contains("fail") || t.Contains("offline") ? RaidVolumeState.Failed
            : t.Contains("rebuild") || t.Contains("recover") || t.Contains("verif") ? RaidVolumeState.Rebuilding
            : t.Contains("degrad") || t.Contains("interim") ? RaidVolumeState.Degraded
            : t.Contains("normal") || t.Contains("healthy") || t == "ok" ? RaidVolumeState.Normal
            : RaidVolumeState.Unknown;
    }
}

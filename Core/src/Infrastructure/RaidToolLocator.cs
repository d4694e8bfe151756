using Core.Domain;

namespace Core.Infrastructure;

/// <summary>
/// 查找各品牌 RAID 命令行工具：先查厂商常见安装目录，再查 PATH；免工具的 provider 返回 null。
/// </summary>
public static class RaidToolLocator
{
    internal static IReadOnlyList<string> ToolNames(RaidProviderType provider) => provider switch
    {
        RaidProviderType.IntelVroc => new[] { "rstcli64.exe", "rstcli.exe", "IAStorCLI.exe" },
        RaidProviderType.DellPerc => new[] { "perccli64.exe", "perccli.exe" },
        RaidProviderType.HpeSmartArray => new[] { "ssacli.exe", "hpssacli.exe" },
        RaidProviderType.LsiMegaRaid => new[] { "storcli64.exe", "storcli.exe" },
        _ => Array.Empty<string>(),
    };

    private static IEnumerable<string> InstallFolders(RaidProviderType provider)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string[] folders = provider switch
        {
            RaidProviderType.IntelVroc => new[] { @"Intel\Intel(R) Rapid Storage Technology", @"Intel\Intel(R) Rapid Storage Technology enterprise", @"Intel\RSTCLI" },
            RaidProviderType.DellPerc => new[] { @"Dell\SysMgt\perccli", @"Dell\perccli" },
            RaidProviderType.HpeSmartArray => new[] { @"Smart Storage Administrator\ssacli\bin", @"HP\hpssacli\bin" },
            RaidProviderType.LsiMegaRaid => new[] { @"MegaRAID\storcli", @"Broadcom\storcli", "storcli" },
            _ => Array.Empty<string>(),
        };
        return folders.Select(folder => Path.Combine(programFiles, folder));
    }

    /// <summary>找到则返回工具完整路径，否则返回 null。</summary>
    public static string? TryLocate(RaidProviderType provider)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var folders = InstallFolders(provider)
            .Concat(path.Split(Path.PathSeparator).Where(p => !string.IsNullOrWhiteSpace(p)));
        return folders
            .SelectMany(folder => ToolNames(provider).Select(name => Path.Combine(folder.Trim('"'), name)))
            .FirstOrDefault(File.Exists);
    }
}

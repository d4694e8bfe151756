/*
 * Immutable record holding a Windows service's names, install and run flags, and state text, plus
 * a fallback factory.
 */
namespace Core.Abstractions;

/// <summary>
/// Windows 服务状态信息
/// </summary>
public sealed record ServiceStatusInfo(
    string ServiceName,
    string DisplayName,
    bool Installed,
    bool Running,
    string StateText)
{
    /// <summary>
    /// Builds a placeholder that reports the service as neither installed nor running, with an
    /// empty display name by default.
    /// </summary>
    public static ServiceStatusInfo Unknown(string serviceName, string displayName = "")
        => new(serviceName, displayName, Installed: false, Running: false, StateText: "未知");
}

/*
 * Chooses whether to show an update prompt from the update kind, the version the user deferred,
 * and whether the check was manual.
 */
using Licensing.Models;

namespace Licensing.Update;

public enum UpdatePromptDecision { None, Optional, Mandatory }

/// <summary>
/// 强制更新总是提示；可选更新在手动检查时提示，自动检查时仅当不是用户已推迟的版本才提示。
/// </summary>
public static class UpdatePromptPolicy
{
    /// <summary>
    /// Versions are matched ignoring case; on an automatic check, latest 2.1 with 2.1 deferred
    /// gives None, while 2.2 prompts again.
    /// </summary>
    public static UpdatePromptDecision Decide(UpdateKind kind, string? latestVersion, string? deferredVersion, bool isManualCheck) => kind switch
    {
        UpdateKind.Mandatory => UpdatePromptDecision.Mandatory,
        UpdateKind.Optional when isManualCheck || !string.Equals(latestVersion, deferredVersion, StringComparison.OrdinalIgnoreCase) => UpdatePromptDecision.Optional,
        _ => UpdatePromptDecision.None,
    };
}

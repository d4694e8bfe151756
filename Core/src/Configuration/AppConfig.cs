using System.Collections.Generic;

namespace Core.Configuration;

/// <summary>
/// 顶层配置对象。整体作为 JSON 序列化后经 <c>IConfigCipher</c> 加密
/// 落盘，磁盘上没有任何敏感字段是明文。
/// </summary>
public sealed record AppConfig(
    AuthConfig Auth,
    IReadOnlyList<MirrorTarget> MirrorTargets,
    IReadOnlyList<BackupJob> BackupJobs,
    FileSyncConfig FileSync,
    BaiduPanConfig BaiduPan,
    DingTalkConfig DingTalk,
    RetentionConfig Retention,
    RaidMonitorConfig? RaidMonitor = null);

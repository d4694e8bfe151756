/*
 * Syncs one file through the backup copy and an optional cloud upload. Its state is written to the
 * local store before and after, so an interrupted sync stays visible as Pending.
 */
using Core.Abstractions;
using Core.Backup;
using Core.Configuration;
using Core.Domain;

namespace Service;

/// <summary>
/// 同步单个文件：记录 Pending → 复制到 Backup_Server（名称不变）→ 上传百度网盘（未配置 access token 时跳过）
/// → 记录 Synced（大小与修改时间）；失败记录 Failed 与原因。
/// </summary>
internal sealed class FileSyncEngine : IFileSyncEngine
{
    private const int UploadRetries = 3;

    private readonly FileSyncConfig _config;
    private readonly IBackupServerStore _backupServer;
    private readonly IBaiduPanUploader? _uploader;
    private readonly ILocalStore _store;

    /// <param name="uploader">null 时不上传网盘。</param>
    public FileSyncEngine(FileSyncConfig config, IBackupServerStore backupServer, IBaiduPanUploader? uploader, ILocalStore store)
    {
        _config = config;
        _backupServer = backupServer;
        _uploader = uploader;
        _store = store;
    }

    public SyncOutcome SyncFile(FileMeta file)
    {
        _store.UpsertFileSyncState(new FileSyncState(file.RelativePath, file.Size, file.LastWriteUtc, SyncStatus.Pending, DateTime.UtcNow, null));
        string? reason;
        try
        {
            var fullPath = Path.Combine(_config.SourceDir, file.RelativePath);
            // The copy runs first; if it throws, the upload is skipped and the exception message
            // becomes the Failed reason.
            _backupServer.CopyFile(fullPath, file.RelativePath);
            // Without an uploader the result is null and counts as success; the upload folder is
            // the file's relative directory, which is empty for a top-level file.
            var upload = _uploader?.UploadWithRetry(fullPath, UploadRetries, Path.GetDirectoryName(file.RelativePath));
            reason = upload is { Result: TaskResult.Failure } ? "上传百度网盘失败：" + upload.FailureReason : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types land here; any other escapes with the Pending record
            // left in place.
            reason = ex.Message;
        }

        var status = reason is null ? SyncStatus.Synced : SyncStatus.Failed;
        _store.UpsertFileSyncState(new FileSyncState(file.RelativePath, file.Size, file.LastWriteUtc, status, DateTime.UtcNow, reason));
        return new SyncOutcome(status, reason);
    }
}

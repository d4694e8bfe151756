/*
 * Runs one database backup per call, writes a success or failure record to the local store, queues
 * an alert event on failure, and turns every exception into a BackupResult. The SQL step goes
 * through an injectable delegate, which defaults to a parameterised T-SQL BACKUP that falls back
 * from differential to full on specific SQL errors. The clock and compressor are injectable too.
 * Compression, local retention cleanup and uploading are separate public operations rather than
 * steps of RunBackup. Uploading reports failure until UseBaiduPanUploader has been called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Core.Abstractions;
using Core.Configuration;
using Core.Domain;
using Microsoft.Data.SqlClient;

namespace Core.Backup;

/// <summary>
/// Backup Manager：编排完整的单次数据库备份流程
///   数据库备份 → 本地保存 → GZip 压缩 → 记录结果 → 备份告警。
/// <para>
/// 真正的 <c>BACKUP DATABASE ... TO DISK</c> 由可注入的 <see cref="BackupExecutor"/>
/// 委托执行（默认走 ADO.NET 执行 T-SQL）。单元测试注入伪造的执行器以避免连接真实 SQL Server。
/// </para>
/// </summary>
public sealed class BackupManager : IBackupManager
{
    private readonly ILocalStore _store;
    private readonly BackupExecutor _backupExecutor;
    private readonly Func<DateTime> _clock;
    private readonly IBackupCompressor _compressor;

    public BackupManager(ILocalStore store, BackupExecutor? backupExecutor = null, Func<DateTime>? clock = null, IBackupCompressor? compressor = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _backupExecutor = backupExecutor ?? ExecuteSqlBackup;
        _clock = clock ?? (() => DateTime.UtcNow);
        _compressor = compressor ?? new BackupCompressor();
    }

    /// <summary>
    /// 执行一次完整备份流程（全量或差异）：数据库备份 → 本地保存 → GZip 压缩 → 记录结果 → 备份告警。
    /// 备份或压缩失败不抛出，而是记录失败并返回 <see cref="BackupResult"/>。
    /// </summary>
    public BackupResult RunBackup(BackupJob job, BackupType type = BackupType.Full)
    {
        ArgumentNullException.ThrowIfNull(job);

        // The instant is captured once so the directory and the file name come from the same time;
        // separate clock reads could put a file near a month boundary in a folder that does not
        // match its name.
        var now = _clock();
        var backupFilePath = BuildBackupFilePath(job, type, now);
        var backupFileName = Path.GetFileName(backupFilePath);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // This must run before the executor, since the target directory has to exist; it does
            // nothing when the directory is already there.
            Directory.CreateDirectory(BuildBackupDir(job, now));
            _backupExecutor(job, backupFilePath, type);
            stopwatch.Stop();

            // Returning from the executor counts as success even if no file appears at the path,
            // in which case the record shows size 0.
            var fileLength = File.Exists(backupFilePath)
                ? new FileInfo(backupFilePath).Length
                : 0L;

            // If writing this record throws, control falls into the catch below, which then writes
            // a failure record and an alert for the same run.
            _store.WriteBackupRecord(new BackupRecord(
                Id: Guid.NewGuid().ToString("N"),
                JobName: job.Name,
                FileName: backupFileName,
                FileSize: fileLength,
                ElapsedMs: stopwatch.ElapsedMilliseconds,
                Result: TaskResult.Success,
                CreatedAt: _clock()));

            return new BackupResult(
                TaskResult.Success,
                backupFilePath,
                fileLength,
                stopwatch.ElapsedMilliseconds,
                null);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            var reason = ex.Message;

            // The failure record keeps the planned file name with a size of 0, and CreatedAt comes
            // from a fresh clock read rather than the captured instant.
            _store.WriteBackupRecord(new BackupRecord(
                Id: Guid.NewGuid().ToString("N"),
                JobName: job.Name,
                FileName: backupFileName,
                FileSize: 0,
                ElapsedMs: stopwatch.ElapsedMilliseconds,
                Result: TaskResult.Failure,
                CreatedAt: _clock()));

            // 备份失败告警入队
            _store.WriteEvent(BuildBackupAlert(job.Name, reason, _clock()));

            return new BackupResult(
                TaskResult.Failure,
                null,
                0,
                stopwatch.ElapsedMilliseconds,
                reason);
        }
    }

    /// <summary>
    /// 依 <see cref="BackupJob.UseMonthlyFolders"/> 计算备份文件的归档目录：
    /// 月度子目录：<c>{LocalDir}/{Database}/{yyyy}/{MM}</c>；否则为 <c>{LocalDir}</c>。
    /// </summary>
    private static string BuildBackupDir(BackupJob job, DateTime timestamp)
    {
        if (!job.UseMonthlyFolders)
        {
            return job.LocalDir;
        }

        // With monthly folders, LocalDir backups, database Sales and a timestamp in March give
        // backups/Sales/<year>/03; without them every backup lands directly in LocalDir.
        return Path.Combine(
            job.LocalDir,
            job.Database,
            timestamp.ToString("yyyy"),
            timestamp.ToString("MM"));
    }

    /// <summary>按命名规则拼出备份文件绝对路径。</summary>
    private static string BuildBackupFilePath(BackupJob job, BackupType type, DateTime timestamp)
    {
        var typeTag = type == BackupType.Differential ? "DIFF" : "FULL";
        // The name carries millisecond precision, e.g. Sales_DIFF_ followed by 17 digits and .bak,
        // so runs stay distinct unless two for the same database start in the same millisecond.
        var fileName = $"{job.Database}_{typeTag}_{timestamp:yyyyMMddHHmmssfff}.bak";
        return Path.Combine(BuildBackupDir(job, timestamp), fileName);
    }

    /// <summary>构建备份失败告警事件。</summary>
    private static MonitoringEvent BuildBackupAlert(string jobName, string failureReason, DateTime occurredAt)
    {
        var payload = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["JobName"] = jobName,
            ["FailureReason"] = failureReason,
        });

        // The dedup key ignores the failure reason, so every failure of one job shares a key; for
        // example, job Nightly gives BackupAlert|Nightly.
        return new MonitoringEvent(
            Id: Guid.NewGuid().ToString("N"),
            EventType: MonitoringEventType.BackupAlert,
            Source: jobName,
            OccurredAt: occurredAt,
            PayloadJson: payload,
            DedupKey: $"{MonitoringEventType.BackupAlert}|{jobName}");
    }

    /// <summary>
    /// 默认备份执行器：使用 ADO.NET 连接数据库并运行参数化的 T-SQL 备份语句
    /// （差异备份使用 <c>WITH DIFFERENTIAL, INIT, FORMAT</c>，全量备份使用 <c>WITH INIT, FORMAT</c>）。
    /// 差异备份因缺少基础全量备份而失败（错误号 3035 / 3036）时自动重试为全量备份。
    /// </summary>
    private static void ExecuteSqlBackup(BackupJob job, string backupFilePath, BackupType type)
    {
        try
        {
            // Only a differential run whose SqlException carries one of the recognised error
            // numbers is retried; full backups and all other errors propagate to RunBackup's
            // catch. The retry writes to the same path, so the resulting full backup keeps the
            // DIFF tag in its file name.
            RunBackupStatement(job, backupFilePath, type);
        }
        catch (SqlException ex) when (type == BackupType.Differential && IsMissingBaseFullError(ex))
        {
            // 差异备份缺少基础全量备份时自动降级到全量备份。
            RunBackupStatement(job, backupFilePath, BackupType.Full);
        }
    }

    private static void RunBackupStatement(BackupJob job, string backupFilePath, BackupType type)
    {
        // Each call opens and disposes its own connection, so the fallback retry runs on a fresh
        // connection.
        using var connection = new SqlConnection(job.ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // 参数化备份路径与数据库名，避免 SQL 注入与转义问题。
        command.CommandText = type == BackupType.Differential
            ? "BACKUP DATABASE @database TO DISK = @path WITH DIFFERENTIAL, INIT, FORMAT"
            : "BACKUP DATABASE @database TO DISK = @path WITH INIT, FORMAT";
        command.CommandTimeout = 0; // 备份可能耗时较长，不限超时
        command.Parameters.AddWithValue("@database", job.Database);
        command.Parameters.AddWithValue("@path", backupFilePath);

        command.ExecuteNonQuery();
    }

    /// <summary>识别 SQL Server 差异备份缺少基础全量备份时的错误号（3035 / 3036）。</summary>
    private static bool IsMissingBaseFullError(SqlException ex)
    {
        // Every error in the collection is checked, not just the first, because one SqlException
        // can carry several.
        foreach (SqlError error in ex.Errors)
        {
            if (error.Number is 3035 or 3036)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 压缩一份已生成的备份文件：将 <paramref name="backupFilePath"/>
    /// 压缩为 <c>.bak.gz</c>。压缩失败返回 <see cref="CompressResult"/> 的 Failure 状态，不抛出。
    /// </summary>
    public CompressResult Compress(string backupFilePath)
        => _compressor.Compress(backupFilePath);

    /// <summary>
    /// 删除本地备份目录（<see cref="RetentionPolicy.DirectoryPath"/>）中文件时间（创建时间与最后写入时间中较晚者，UTC）
    /// 超过 <see cref="RetentionPolicy.RetentionDays"/> 天的过期文件（本地保留策略）。
    /// 目录不存在时返回 0，单个文件删除失败被忽略（不阻塞其余清理），返回本次实际删除的文件数。
    /// </summary>
    public int PurgeExpiredLocalBackups(RetentionPolicy policy, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(policy);

        if (string.IsNullOrWhiteSpace(policy.DirectoryPath) || !Directory.Exists(policy.DirectoryPath))
        {
            return 0;
        }

        // 取创建时间与最后写入时间中较晚者作为保留计算依据。
        var entries = new List<BackupFileEntry>();
        // Only files directly inside the directory are scanned, not subfolders, and every file is
        // a candidate whatever its extension.
        foreach (var path in Directory.EnumerateFiles(policy.DirectoryPath))
        {
            DateTime timestamp;
            try
            {
                var created = File.GetCreationTimeUtc(path);
                var lastWrite = File.GetLastWriteTimeUtc(path);
                // Taking the later of the two times means a file that was recently copied or
                // rewritten counts as new even if its other timestamp is old.
                timestamp = created >= lastWrite ? created : lastWrite;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Files whose times cannot be read are left out entirely, so they are neither
                // deleted nor counted.
                continue;
            }

            entries.Add(new BackupFileEntry(path, timestamp));
        }

        // now is compared against UTC file times, so passing a local time shifts the cutoff by the
        // UTC offset.
        var expired = LocalBackupRetention.SelectExpired(entries, policy.RetentionDays, now);

        var deleted = 0;
        foreach (var entry in expired)
        {
            try
            {
                File.Delete(entry.Path);
                // The count goes up only after a delete that did not throw, so the return value
                // excludes files that failed to delete.
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 单个文件删除失败不阻塞其余清理，留待下次扫描重试。
            }
        }

        return deleted;
    }

    /// <summary>注入百度网盘上传适配器；装配完成后调用 <see cref="UploadWithRetry"/> 即可上传。</summary>
    public void UseBaiduPanUploader(IBaiduPanUploader uploader)
    {
        // This replaces any uploader set earlier; unlike the other dependencies, this field is
        // mutable and is set after construction.
        _baiduPanUploader = uploader ?? throw new ArgumentNullException(nameof(uploader));
    }

    /// <summary>
    /// 将压缩包上传至百度网盘，委托已注入的 <see cref="IBaiduPanUploader"/> 执行。
    /// 未装配上传器时返回 Failure 结果，不抛出。
    /// </summary>
    public UploadResult UploadWithRetry(string archivePath, int maxRetries, string? remoteSubDir = null)
    {
        if (_baiduPanUploader is null)
        {
            // When no uploader is set, this returns a Failure result instead of throwing, without
            // looking at the other arguments.
            return new UploadResult(TaskResult.Failure, 0, true, "百度网盘上传服务未装配。");
        }

        return _baiduPanUploader.UploadWithRetry(archivePath, maxRetries, remoteSubDir);
    }

    private IBaiduPanUploader? _baiduPanUploader;
}

/*
 * Copies files from a configured source directory to the backup server store one file at a time,
 * syncing a file only when its size, last-write time or status differ from the snapshot in the
 * local store. In event mode, the watcher callbacks, a pending-retry loop, a stabilization loop
 * and a periodic reconciliation scan all write FileMeta items into one bounded channel, and a
 * single consumer task calls SyncOneFile for each item. In polling mode no channel is used:
 * RunCycle enumerates the tree and syncs batches directly on the hosting loop. Both modes first
 * mirror the folder tree and ask _baiduPanUploader to create any folder that is empty. Both also
 * apply the exclusion rules and stability period set up in ExecuteAsync, and publish a monitoring
 * event for each file that fails.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Core.Abstractions;
using Core.Backup;
using Core.Configuration;
using Core.Domain;
using Core.FileSync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Service;

/// <summary>
/// File_Sync_Engine —— 直接把源目录里的实际<b>文件</b>（命名不变、无压缩）复制到远程 Backup_Server，
/// 不使用 ZIP 压缩包。源可以是 SMB 网络共享，其下的实际文件会被同步过来、由远程服务器存储。
///
/// 默认以<b>事件驱动</b>实时触发：<see cref="FileSystemChangeWatcher"/> 监听源目录，文件一出现/修改就入队，
/// 消费工作者据库快照判定真正变更后写入 Backup_Server。事件驱动同时会实时镜像<b>新建文件夹</b>
/// （含其下所有文件，处理重命名时的新名称）；
/// 即便系统事件丢失/溢出，周期性的<b>全量对账扫描</b>（默认每 24 小时）也会补文件层兜底。
/// 未启用实时监听时退化为按周期轮询扫描的被动模式。
/// 本服务仅作为源目录与同步存储之间的桥梁。
/// </summary>
public sealed class FileSyncEngineService : BackgroundService
{
    /// <summary>
    /// Tag passed to each log write here, and used as the event source and as part of the alert key
    /// in PublishFileSyncAlert.
    /// </summary>
    private const string Source = "File_Sync_Engine";
    /// <summary>评估一批对账候选（枚举 + SQLite 快照比对）的批大小。</summary>
    private const int ScanBatchSize = 1000;
    /// <summary>实时受理队列容量（背压）；生产侧在队列满时自动等待。</summary>
    private const int SyncQueueCapacity = 10000;
    /// <summary>周期性重新入队待同步文件的间隔（秒）：尚未成功上传的文件会在下一周期被重试。</summary>
    private const int PendingRetryIntervalSeconds = 300;

    private readonly AppConfig _config;
    private readonly IFileSyncEngine _fileSyncEngine;
    private readonly IBackupServerStore _backupServerStore;
    /// <summary>用于在目录变更时，于百度网盘同步创建空目录。</summary>
    private readonly IBaiduPanUploader _baiduPanUploader;
    private readonly ILocalStore _localStore;
    private readonly IEventPublisher _publisher;
    private readonly ILogger<FileSyncEngineService> _logger;

    /// <summary>文件修改后须安静满该时长才同步（0=关闭）。避免拷贝中途/浅写入的半成品直接上传。</summary>
    private int _stabilitySeconds;
    /// <summary>文件排除规则（源冗余/备份文件不同步）。</summary>
    private FileSyncExcluder _excluder = new(null);
    /// <summary>待定稳文件表：relativePath → 占位（当前监听到新建/修改但尚未安静满稳定期的文件）。</summary>
    private readonly ConcurrentDictionary<string, byte> _stabilizing = new(StringComparer.Ordinal);

    /// <summary>
    /// Each dependency is null-checked, so a null argument fails here rather than on the first
    /// file.
    /// </summary>
    public FileSyncEngineService(
        AppConfig config,
        IChangeDetector changeDetector,
        IFileSyncEngine fileSyncEngine,
        IBackupServerStore backupServerStore,
        IBaiduPanUploader baiduPanUploader,
        ILocalStore localStore,
        IEventPublisher publisher,
        ILogger<FileSyncEngineService> logger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _fileSyncEngine = fileSyncEngine ?? throw new ArgumentNullException(nameof(fileSyncEngine));
        _backupServerStore = backupServerStore ?? throw new ArgumentNullException(nameof(backupServerStore));
        _baiduPanUploader = baiduPanUploader ?? throw new ArgumentNullException(nameof(baiduPanUploader));
        _localStore = localStore ?? throw new ArgumentNullException(nameof(localStore));
        _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Reads the FileSync section once. The excluder and stability period are set before either
    /// mode starts, because the watcher callbacks and loops read these fields directly.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var fileSync = _config.FileSync;
        // With no source directory the method returns, which ends this background service's work
        // without an error.
        if (fileSync is null || string.IsNullOrWhiteSpace(fileSync.SourceDir))
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Warning, Source, "未配置文件同步源目录，File_Sync_Engine 空转待机。");
            return;
        }

        _excluder = new FileSyncExcluder(fileSync.ExcludeGlobs);
        if (_excluder.HasRules)
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source, "已启用文件同步排除规则，匹配的文件将被跳过（不复制到 Backup_Server、不上传网盘）。");
        }

        // Negative values are clamped to 0, which disables the stability check. For example, -5
        // becomes 0, and IsSettled then returns true for every file.
        _stabilitySeconds = Math.Max(0, fileSync.StabilitySeconds);
        if (_stabilitySeconds > 0)
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source,
                $"已启用稳定期 {_stabilitySeconds} 秒：文件修改后须安静满该时长才同步，期间被删除的临时文件不会同步。");
        }

        // The mode is chosen once per run of ExecuteAsync.
        if (fileSync.EnableFileSystemWatch)
        {
            await RunEventDrivenAsync(fileSync, stoppingToken);
        }
        else
        {
            await RunPollingAsync(fileSync, stoppingToken);
        }
    }

    /// <summary>退化的被动模式：启动即扫描一次，之后按周期全量扫描源目录，比对 SQLite 并同步变更。</summary>
    private async Task RunPollingAsync(FileSyncConfig fileSync, CancellationToken stoppingToken)
    {
        // A zero or negative interval falls back to 60 seconds.
        var intervalSeconds = fileSync.PollingIntervalSeconds > 0 ? fileSync.PollingIntervalSeconds : 60;
        ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source,
            $"File_Sync_Engine 已启动（轮询模式，每 {intervalSeconds} 秒全量扫描），源目录 [{fileSync.SourceDir}]。");
        // On cancellation the Task.Delay is canceled, so its OnlyOnRanToCompletion continuation is
        // canceled too. Awaiting it then throws an OperationCanceledException, which the catch
        // below treats as a normal stop. After a normal delay the loop condition is always true.
        try
        {
            // The do-while runs one cycle immediately at startup, before the first wait.
            do
            {
                // RunCycle is synchronous, so the next delay starts only after the whole scan and
                // its syncs finish. A long scan therefore stretches the real period beyond
                // intervalSeconds.
                RunCycle(fileSync, stoppingToken);
            }
            while (await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), stoppingToken).ContinueWith(_ => true, TaskContinuationOptions.OnlyOnRanToCompletion));
        }
        catch (OperationCanceledException)
        {
            // 服务正常停止
        }
    }

    /// <summary>
    /// 事件驱动模式：<see cref="FileSystemChangeWatcher"/> 一旦监听到目录变化即入队，消费工作者实时同步变更文件；
    /// 同时按周期起一个<b>全量对账扫描</b>生产者，兜底系统事件丢失（缓冲区溢出/内核丢弃）与网络共享漏事件。
    /// 对账窗口只约束文件层的全量对账，事件驱动的文件与文件夹镜像不受其限制。
    /// </summary>
    private async Task RunEventDrivenAsync(FileSyncConfig fileSync, CancellationToken stoppingToken)
    {
        // A zero or negative setting falls back to 86400 seconds, i.e. 24 hours.
        var reconcileSeconds = fileSync.ReconcileIntervalSeconds > 0 ? fileSync.ReconcileIntervalSeconds : 86400;
        ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source,
            $"File_Sync_Engine 已启动（实时事件模式 + 每 {reconcileSeconds} 秒全量对账），源目录 [{fileSync.SourceDir}]。");

        // There is a single reader (ConsumeAsync) and several writers: the watcher callbacks and
        // the retry, stabilization and reconciliation loops. In Wait mode, WriteAsync waits while
        // 10000 items are queued.
        var channel = Channel.CreateBounded<FileMeta>(new BoundedChannelOptions(SyncQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });

        // 监听器既把具体文件入队到 channel，也实时处理新建 / 重命名的文件夹。
        var watcher = FileSystemChangeWatcher.TryCreate(fileSync,
            file => OnRealtimeFile(file, channel.Writer),
            relativeDir => OnDirectoryEvent(fileSync, relativeDir, channel.Writer));
        // TryCreate may return null. In that case no live events arrive, and only the loops
        // started below feed the channel.
        watcher?.Start();

        // All three background tasks share stoppingToken and exit on their own when it is
        // canceled.
        var consumer = Task.Run(() => ConsumeAsync(channel.Reader, stoppingToken), stoppingToken);
        var retryLoop = Task.Run(() => PendingRetryLoopAsync(fileSync, channel.Writer, stoppingToken), stoppingToken);
        var stabilizeLoop = Task.Run(() => StabilizationLoopAsync(fileSync, channel.Writer, stoppingToken), stoppingToken);
        try
        {
            // 首次启动也补一次全量对账，覆盖停机期间、实时事件未捕获的历史遗漏。
            while (true)
            {
                // 配置了对账时段时，先等待进入时段
                await WaitForReconcileWindowAsync(fileSync, stoppingToken);
                // A false result means the scan left the time window. The loop then goes straight
                // back to waiting for the next window without the full delay, and the restarted
                // scan skips files whose snapshot already matches.
                var completed = await ReconcileScanAsync(fileSync, channel.Writer, stoppingToken);
                if (completed)
                {
                    // The interval is counted from the end of a completed scan, not from its
                    // start.
                    await Task.Delay(TimeSpan.FromSeconds(reconcileSeconds), stoppingToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 服务正常停止
        }
        finally
        {
            // Shutdown runs in a fixed order. First the watcher stops, so no new callbacks write.
            // Next the producer loops are awaited. Only then is the writer completed, so no
            // WriteAsync runs against a completed channel. Last, the consumer is awaited.
            watcher?.Dispose();
            try { await retryLoop; } catch (OperationCanceledException) { /* 服务停止 */ }
            try { await stabilizeLoop; } catch (OperationCanceledException) { /* 服务停止 */ }
            channel.Writer.TryComplete();
            try { await consumer; } catch (OperationCanceledException) { /* 服务停止 */ }
        }
    }

    /// <summary>
    /// 周期性将 <b>SQLite 中仍为 Pending</b> 的文件（同步中断 / 服务重启等遗留）
    /// 重新入队，从而持续重试直至<b>成功上传</b>。残留靠本循环回捞，无需对整个源目录做额外回扫。
    /// </summary>
    private async Task PendingRetryLoopAsync(FileSyncConfig fileSync, ChannelWriter<FileMeta> writer, CancellationToken stoppingToken)
    {
        var sourceDir = fileSync.SourceDir;
        try
        {
            // 首次等待一个周期再开始，避免与启动时的对账扫描重叠。
            await Task.Delay(TimeSpan.FromSeconds(PendingRetryIntervalSeconds), stoppingToken);
            while (true)
            {
                try
                {
                    // 不受对账窗口限制，持续回捞 SQLite 中的 Pending 记录，直到成功上传为止。
                    var pending = _localStore.GetPendingSyncStates();
                    long requeued = 0;
                    // Each Pending record is re-read from disk, so the queued FileMeta carries the
                    // current size and time. Its non-Synced status makes SyncOneFile sync it again
                    // rather than skip it.
                    foreach (var state in pending)
                    {
                        stoppingToken.ThrowIfCancellationRequested();
                        if (_excluder.IsExcluded(state.RelativePath))
                        {
                            continue; // 排除规则覆盖：排除项不请求续传
                        }
                        // 源文件已不存在（被删除）的 Pending 无需续传；TryReadMeta 置为 null 即跳过。
                        var fullPath = Path.Combine(sourceDir, state.RelativePath);
                        var meta = TryReadMeta(sourceDir, fullPath);
                        if (meta is not null)
                        {
                            // WriteAsync waits while the queue is full, so a large backlog slows
                            // this loop rather than dropping records.
                            await writer.WriteAsync(meta, stoppingToken);
                            requeued++;
                        }
                    }

                    if (requeued > 0)
                    {
                        ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source,
                            $"失败重试：已重新入队 {requeued} 个待同步文件，等待上传至百度网盘。");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to leave the loop. Any other error is only logged,
                    // so the next interval still runs.
                    throw;
                }
                catch (Exception ex)
                {
                    ServiceLog.Write(_localStore, _logger, LogLevel.Warning, Source, "失败重试循环本轮发生异常，将在下个间隔重试。", ex);
                }

                await Task.Delay(TimeSpan.FromSeconds(PendingRetryIntervalSeconds), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // 服务正常停止
        }
    }

    /// <summary>文件是否已安静满稳定期（可安全读取做判定/复制）：stabilitySeconds<=0 时恒为已稳定。</summary>
    private bool IsSettled(DateTime lastWriteUtc, DateTime nowUtc)
    {
        // Example with a 10-second period and a last write at 12:00:00: a check at 12:00:07 gives
        // 7 s and returns false. At 12:00:10 the difference equals the period and it returns true.
        return _stabilitySeconds <= 0
            || nowUtc - lastWriteUtc >= TimeSpan.FromSeconds(_stabilitySeconds);
    }

    /// <summary>
    /// 实时事件入口：排除规则命中则丢弃；已过稳定期则直接入队，否则登记待定稳（由稳定期轮询兜底）。
    /// 按 <see cref="FileMeta.LastWriteUtc"/> 判定稳定性，已稳定的文件可直接放行而不必等下一次全量扫描。
    /// </summary>
    private void OnRealtimeFile(FileMeta file, ChannelWriter<FileMeta> writer)
    {
        // Called from watcher callbacks and from OnDirectoryEvent. Exclusion is checked first, so
        // excluded files never enter the channel or the stabilizing table.
        if (_excluder.IsExcluded(file.RelativePath))
        {
            return;
        }

        if (IsSettled(file.LastWriteUtc, DateTime.UtcNow))
        {
            // TryWrite never waits. If 10000 items are queued it returns false and this event is
            // not queued, which leaves the file to a later reconciliation scan.
            writer.TryWrite(file);
        }
        else
        {
            // Repeated events for the same path collapse into one entry; the byte value is unused.
            _stabilizing.TryAdd(file.RelativePath, 0);
        }
    }

    /// <summary>
    /// 稳定期轮询：周期性检查待定稳文件。仍存在且已安静满稳定期 → 入队同步；
    /// 仍存在但尚未满 → 保留下轮复查；不存在（建文件后立即被删 = 临时文件）→ 直接丢弃，不同步。
    /// 仅在稳定期开启时启用；依据文件 <b>最后一次写入时刻</b>（文件系统元数据）判定。
    /// </summary>
    private async Task StabilizationLoopAsync(FileSyncConfig fileSync, ChannelWriter<FileMeta> writer, CancellationToken stoppingToken)
    {
        if (_stabilitySeconds <= 0)
        {
            return; // 未开启稳定期：不启用此轮询
        }
        var sourceDir = fileSync.SourceDir;
        // 每隔约 1/3 个稳定期复查一次（限定在 1～5 秒之间）；这是稳定期的最大判定误差。
        var checkMs = Math.Clamp(_stabilitySeconds * 1000 / 3, 1000, 5000);
        try
        {
            while (true)
            {
                await Task.Delay(checkMs, stoppingToken);
                // One timestamp is taken per pass, so every entry in the pass is judged against
                // the same moment.
                var now = DateTime.UtcNow;
                // Iterates a copied key array, so paths added by callbacks during the pass wait
                // for the next pass.
                foreach (var relativePath in _stabilizing.Keys.ToArray())
                {
                    stoppingToken.ThrowIfCancellationRequested();
                    var fullPath = Path.Combine(sourceDir, relativePath);
                    // The file is re-read on each pass. A file still being written keeps getting a
                    // fresh LastWriteUtc, so it stays in the table until writes stop for the full
                    // period.
                    var meta = TryReadMeta(sourceDir, fullPath);
                    if (meta is null)
                    {
                        // 源文件被删 / 移除：临时文件，丢弃，不同步
                        _stabilizing.TryRemove(relativePath, out _);
                        continue;
                    }
                    // 待定稳期间规则可能被修改，重新核验
                    if (_excluder.IsExcluded(meta.RelativePath))
                    {
                        _stabilizing.TryRemove(relativePath, out _);
                        continue;
                    }
                    if (IsSettled(meta.LastWriteUtc, now))
                    {
                        // The entry is removed before the write. WriteAsync may wait while the
                        // queue is full, and a new event for this path can add it to the table
                        // again in the meantime.
                        _stabilizing.TryRemove(relativePath, out _);
                        await writer.WriteAsync(meta, stoppingToken);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 服务正常停止
        }
    }

    /// <summary>
    /// This is the only reader of the channel; files are synced one at a time in arrival order.
    /// ReadAllAsync ends when the writer is completed and the queue is drained, or throws when
    /// stoppingToken is canceled.
    /// </summary>
    private async Task ConsumeAsync(ChannelReader<FileMeta> reader, CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var file in reader.ReadAllAsync(stoppingToken))
            {
                // SyncOneFile catches its own exceptions, so one failing file does not end this
                // loop.
                SyncOneFile(file);
            }
        }
        catch (OperationCanceledException)
        {
            // 服务正常停止
        }
    }

    /// <summary>
    /// 同步单个文件：幂等检查 SQLite 快照，一致则直接跳过（防多次重复上传），仅变更才复制到共享目录并上传。
    /// 这样无论是<b>实时事件</b>还是<b>全量对账</b>触发，遗漏/重复的变更都会在此被识别并收敛。
    /// </summary>
    private void SyncOneFile(FileMeta file)
    {
        try
        {
            // 比对阶段：仅维护 SQLite 快照，不读写共享目录
            var existing = _localStore.GetFileSyncState(file.RelativePath);
            // A record counts as unchanged only if it is Synced with the same size and
            // LastWriteUtc. For example, a file rewritten with the same 100 bytes but a new write
            // time is synced again, and a record in any other status is retried even when size and
            // time match.
            var unchanged = existing is not null
                            && existing.Status == SyncStatus.Synced
                            && existing.Size == file.Size
                            && existing.LastWriteUtc == file.LastWriteUtc;
            if (unchanged)
            {
                return; // 幂等检查：SQLite 中已记录且未变更，彻底跳过（不复制、不上传）
            }

            // The same file can be queued several times (by an event, a retry or a
            // reconciliation). Once the store records it as Synced with these values, later copies
            // stop at the check above.
            var outcome = _fileSyncEngine.SyncFile(file);
            if (outcome.Status != SyncStatus.Synced)
            {
                // A null FailureReason is replaced by a generic message, so the alert always
                // carries a reason.
                PublishFileSyncAlert(file, outcome.FailureReason ?? "文件同步失败。");
            }
        }
        catch (Exception ex)
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Error, Source, $"同步文件 [{file.RelativePath}] 时发生异常。", ex);
            PublishFileSyncAlert(file, ex.Message);
        }
    }

    /// <summary>
    /// 全量对账扫描（生产者）：枚举源目录全部现存文件，<b>有界分批</b>（<see cref="ScanBatchSize"/>）地
    /// 每批批量取 SQLite 快照比对、把<b>确为待同步</b>的入队修复，
    /// <b>每批结束即释放</b>，使内存占用不随文件总数线性增长；
    /// 背压由有界 channel 保证（队列满则 <see cref="ChannelWriter{T}.WriteAsync(T,CancellationToken)"/> 等待）。
    /// 与实时事件互补：系统事件有缓冲溢出 / 内核丢弃风险，对账扫描保证收敛。
    /// 离开对账时段时提前结束并返回 false。
    /// </summary>
    private async Task<bool> ReconcileScanAsync(FileSyncConfig fileSync, ChannelWriter<FileMeta> writer, CancellationToken stoppingToken)
    {
        var sourceDir = fileSync.SourceDir;
        if (!Directory.Exists(sourceDir))
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Warning, Source, "源目录不存在，跳过本次对账扫描：" + sourceDir);
            // A missing source directory returns true, so the caller waits the full interval
            // instead of retrying at once.
            return true;
        }

        long scanned = 0;
        long queued = 0;
        // completed turns false only when the time window closes mid-scan. An enumeration error is
        // logged below but leaves it true.
        var completed = true;
        var batch = new List<FileMeta>(ScanBatchSize);
        // 先镜像源目录现有文件夹结构（含空文件夹）到 Backup_Server，之后逐文件复制。
        MirrorDirectoryTree(sourceDir, stoppingToken);
        try
        {
            // Files are enumerated lazily, so memory holds at most one batch of FileMeta rather
            // than the whole tree.
            foreach (var fullPath in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                stoppingToken.ThrowIfCancellationRequested();
                // Window bounds are local clock times, so DateTime.Now is used here while the
                // stability check uses UTC.
                if (!IsWithinReconcileWindow(fileSync, DateTime.Now))
                {
                    // 离开对账时段：暂停本次对账并标记未完成，进入下个时段后再续。
                    ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source,
                        $"已离开对账时段，暂停本次全量对账（已扫描 {scanned} 个），将在下个时段自动续传。");
                    completed = false;
                    break;
                }
                var meta = TryReadMeta(sourceDir, fullPath);
                if (meta is null)
                {
                    continue;
                }
                if (_excluder.IsExcluded(meta.RelativePath))
                {
                    continue; // 排除规则覆盖：排除项不评估、不入队、不上传网盘
                }
                if (!IsSettled(meta.LastWriteUtc, DateTime.UtcNow))
                {
                    continue; // 尚未安静满稳定期：跳过，下次对账再评估（防拷贝中途/浅写入）
                }
                batch.Add(meta);
                // scanned counts only files that pass every filter above, not every enumerated
                // path.
                scanned++;
                if (batch.Count >= ScanBatchSize)
                {
                    queued += await EnqueueChangedAsync(batch, writer, stoppingToken);
                    batch.Clear(); // 批处理完毕即释放，内存不随总文件数增长
                }
            }

            // This also runs after a window break, so the files gathered before the break are
            // still compared and queued.
            if (batch.Count > 0)
            {
                queued += await EnqueueChangedAsync(batch, writer, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Error, Source, "对账扫描源目录 [" + sourceDir + "] 时发生异常，提前结束本次对账。", ex);
        }

        if (completed)
        {
            _logger.LogInformation("[{Source}] 全量对账完成：扫描 {Scanned} 个文件，入队待同步 {Queued} 个。", Source, scanned, queued);
        }

        return completed;
    }

    /// <summary>
    /// 是否已配置非零的对账窗口（<see cref="FileSyncConfig.ReconcileWindowStart"/> 与 <see cref="FileSyncConfig.ReconcileWindowEnd"/> 可解析且不相等）。
    /// </summary>
    private static bool HasReconcileWindow(FileSyncConfig cfg)
        => TryParseHourMinute(cfg.ReconcileWindowStart, out var start)
           && TryParseHourMinute(cfg.ReconcileWindowEnd, out var end)
           && start != end;

    /// <summary>
    /// 对账时段判定：当前是否在允许的对账窗口内。未配/无效/起止相等 → 恒允许。
    /// 起<b>早于</b>止为<b>日间</b>半开区间 [Start, End)；起<b>晚于</b>止为<b>跨夜</b>半开区间，
    /// 覆盖「起 … 24:00 … 止」（如 22:00–02:00）。
    /// </summary>
    private static bool IsWithinReconcileWindow(FileSyncConfig cfg, DateTime now)
    {
        // Unparsable, missing or equal bounds mean there is no window, so scanning is allowed at
        // any time.
        if (!TryParseHourMinute(cfg.ReconcileWindowStart, out var start) || !TryParseHourMinute(cfg.ReconcileWindowEnd, out var end) || start == end)
        {
            return true;
        }
        var t = now.TimeOfDay;
        // Example 09:00–17:00: 16:59 is inside and 17:00 is outside. For 22:00–02:00 the start is
        // later than the end, so 23:30 passes the first test and 01:00 the second, while 12:00
        // fails both.
        return start < end
            ? t >= start && t < end
            : t >= start || t < end;
    }

    /// <summary>
    /// 对账窗口等待：未配置窗口则直接返回。配置后，不在窗口时等待直至进入窗口——
    /// 每 60 秒醒来检查一次，进入窗口即恢复；
    /// 上轮扫描已写入 SQLite 的 Pending/Synced 状态会被本轮增量续传，无需重同步已处理文件。
    /// </summary>
    private async Task WaitForReconcileWindowAsync(FileSyncConfig fileSync, CancellationToken stoppingToken)
    {
        if (!HasReconcileWindow(fileSync))
        {
            return;
        }

        bool logged = false;
        // The window is rechecked every 60 seconds, so a scan may start up to a minute after the
        // window opens. The message is logged once per wait.
        while (!IsWithinReconcileWindow(fileSync, DateTime.Now))
        {
            if (!logged)
            {
                ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source,
                    $"当前不在对账时段 [{fileSync.ReconcileWindowStart}–{fileSync.ReconcileWindowEnd}]，等待进入时段后再开始/续传对账。");
                logged = true;
            }
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        }
    }

    /// <summary>解析 HH:mm（无秒/无日期），00..23 小时、0..59 分。</summary>
    private static bool TryParseHourMinute(string? text, out TimeSpan timeOfDay)
    {
        // timeOfDay is zero on every false return.
        timeOfDay = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // The input is trimmed first, and the range check keeps the value under 24 hours.
        if (TimeSpan.TryParseExact(text.Trim(), @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var v)
            && v >= TimeSpan.Zero && v < TimeSpan.FromHours(24))
        {
            timeOfDay = v;
            return true;
        }
        return false;
    }

    /// <summary>
    /// 对一批文件：一次性读取 SQLite 快照，用返回的字典即时比对（避免逐文件重复查询），并把确为待同步的入队。
    /// </summary>
    private async Task<long> EnqueueChangedAsync(List<FileMeta> batch, ChannelWriter<FileMeta> writer, CancellationToken stoppingToken)
    {
        // Collects the batch paths for a single GetFileSyncStates lookup instead of one query per
        // file.
        var relPaths = new List<string>(batch.Count);
        foreach (var f in batch)
        {
            relPaths.Add(f.RelativePath);
        }
        var existingMap = _localStore.GetFileSyncStates(relPaths);

        long queued = 0;
        foreach (var file in batch)
        {
            // This is the same unchanged test as in SyncOneFile, and a path missing from the map
            // is a new file and is queued. The consumer repeats the test, so a record that becomes
            // Synced before it is dequeued is still skipped.
            if (!existingMap.TryGetValue(file.RelativePath, out var existing)
                || existing.Status != SyncStatus.Synced
                || existing.Size != file.Size
                || existing.LastWriteUtc != file.LastWriteUtc)
            {
                await writer.WriteAsync(file, stoppingToken);
                queued++;
            }
        }
        return queued;
    }

    /// <summary>周期性全量扫描源目录：基于 SQLite 快照与文件最后修改时间判定是否变更（轮询模式）。</summary>
    private void RunCycle(FileSyncConfig fileSync, CancellationToken stoppingToken)
    {
        var sourceDir = fileSync.SourceDir;
        if (!Directory.Exists(sourceDir))
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Warning, Source, "源目录不存在，跳过本周期扫描：" + sourceDir);
            return;
        }

        // The counters are passed by ref into ProcessBatch and summed over all batches for the
        // closing log line.
        long scanned = 0;
        long synced = 0;
        long failed = 0;
        long skipped = 0;
        var batch = new List<FileMeta>(ScanBatchSize);
        // 先镜像目录结构（含空文件夹）到 Backup_Server，再逐文件复制。
        MirrorDirectoryTree(sourceDir, stoppingToken);
        try
        {
            // Unlike event mode, nothing is queued here: each full batch is synced on this thread
            // before enumeration continues.
            foreach (var fullPath in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                stoppingToken.ThrowIfCancellationRequested();
                var meta = TryReadMeta(sourceDir, fullPath);
                if (meta is null)
                {
                    continue;
                }
                if (_excluder.IsExcluded(meta.RelativePath) || !IsSettled(meta.LastWriteUtc, DateTime.UtcNow))
                {
                    continue; // 排除规则覆盖 / 尚未安静满稳定期：跳过
                }
                batch.Add(meta);
                scanned++;

                if (batch.Count >= ScanBatchSize)
                {
                    ProcessBatch(batch, ref synced, ref failed, ref skipped, stoppingToken);
                    batch.Clear();
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Error, Source, $"扫描源目录 [{sourceDir}] 时发生异常，提前结束本周期扫描。", ex);
        }

        // 处理最后一批
        if (batch.Count > 0)
        {
            // The last partial batch is processed even after an enumeration error above, since it
            // sits outside that try.
            try
            {
                ProcessBatch(batch, ref synced, ref failed, ref skipped, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ServiceLog.Write(_localStore, _logger, LogLevel.Error, Source, "处理末批文件时发生异常。", ex);
            }
        }

        _logger.LogInformation("[{Source}] 本周期扫描 {Scanned} 个文件：同步成功 {Synced}，失败 {Failed}，未变更跳过 {Skipped}。",
            Source, scanned, synced, failed, skipped);
    }

    /// <summary>处理一批扫描到的文件：批量读取 SQLite 快照后，跳过未变更项、逐个同步变更项。</summary>
    private void ProcessBatch(List<FileMeta> batch, ref long synced, ref long failed, ref long skipped, CancellationToken stoppingToken)
    {
        var relPaths = new List<string>(batch.Count);
        foreach (var f in batch)
        {
            relPaths.Add(f.RelativePath);
        }
        // One snapshot lookup is made per batch. Paths never synced before are missing from the
        // map and fall through to SyncFile.
        var existingMap = _localStore.GetFileSyncStates(relPaths);
        foreach (var file in batch)
        {
            // Checked per file, so a stop request interrupts a batch between files.
            stoppingToken.ThrowIfCancellationRequested();
            // 比对阶段：幂等检查 SQLite 快照。已记录/未变更则跳过（防多次重复写）；
            // 新增或有修改的文件直接复制到 Backup_Server（独立存储服务）。
            if (existingMap.TryGetValue(file.RelativePath, out var existing)
                && existing.Status == SyncStatus.Synced
                && existing.Size == file.Size
                && existing.LastWriteUtc == file.LastWriteUtc)
            {
                skipped++;
                continue;
            }

            try
            {
                var outcome = _fileSyncEngine.SyncFile(file);
                if (outcome.Status == SyncStatus.Synced)
                {
                    synced++;
                }
                else
                {
                    failed++;
                    PublishFileSyncAlert(file, outcome.FailureReason ?? "文件同步失败。");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown. Any other exception counts the file as failed, logs it
                // and raises an alert, then processing moves to the next file.
                throw;
            }
            catch (Exception ex)
            {
                failed++;
                ServiceLog.Write(_localStore, _logger, LogLevel.Error, Source, $"同步文件 [{file.RelativePath}] 时发生异常。", ex);
                PublishFileSyncAlert(file, ex.Message);
            }
        }
    }

    /// <summary>
    /// 处理新建文件夹（含重命名产生的新文件夹）：枚举该目录的全部文件作为<b>事件驱动</b>，逐个实时同步，
    /// 无文件夹内容校验；并尽快镜像文件夹 / 空文件夹结构（含文件夹下所有文件），保证 Backup_Server 下不丢失空文件夹。
    /// </summary>
    private void OnDirectoryEvent(FileSyncConfig fileSync, string relativeDir, ChannelWriter<FileMeta> writer)
    {
        var sourceDir = fileSync.SourceDir;
        try
        {
            var fullDir = Path.Combine(sourceDir, relativeDir);
            // Creates the folder on the backup store first, so it exists there even when it holds
            // no files.
            _backupServerStore.EnsureDirectory(relativeDir);
            EnsureRemoteDirIfEmpty(fullDir, relativeDir);

            // If the folder is gone by the time the event is handled, its contents are not
            // enumerated.
            if (!Directory.Exists(fullDir))
            {
                return;
            }

            // 尽快把整棵文件夹结构（含子孙文件夹）镜像到 Backup_Server，保证空文件夹不丢失
            foreach (var sub in Directory.EnumerateDirectories(fullDir, "*", SearchOption.AllDirectories))
            {
                // Paths are made relative to the source root, not to fullDir, so nested folders
                // keep their full position. For example, source D:\src with new folder a and child
                // a\b gives a\b.
                var subRel = Path.GetRelativePath(sourceDir, sub);
                try
                {
                    // A failure on one subfolder is logged and the remaining subfolders continue.
                    _backupServerStore.EnsureDirectory(subRel);
                    EnsureRemoteDirIfEmpty(sub, subRel);
                }
                catch (Exception ex)
                {
                    ServiceLog.Write(_localStore, _logger, LogLevel.Warning, Source, "在 Backup_Server 创建目录 [" + subRel + "] 失败。", ex);
                }
            }

            // 枚举新建文件夹（含重命名产生的新文件夹）内的全部文件，作为<b>事件驱动</b>逐个实时同步；
            // 不做文件夹内容校验 / 不维护目录内容缓存，此后目录的后续变更由监视器实时逐文件跟踪，
            // 由 SQLite 快照比对 + 对账扫描兜底以确定性收敛。
            long submitted = 0;
            // Each file goes through OnRealtimeFile, so exclusion and the stability period apply
            // just as they do for single-file events.
            foreach (var fullPath in Directory.EnumerateFiles(fullDir, "*", SearchOption.AllDirectories))
            {
                var meta = TryReadMeta(sourceDir, fullPath);
                if (meta is not null)
                {
                    // 排除规则 + 稳定期：与监视器的 OnRealtimeFile 同款，避免新建/重命名目录 fan-out 时漏过排除与稳定期
                    OnRealtimeFile(meta, writer);
                    // submitted counts every readable file handed over, including ones that
                    // OnRealtimeFile then drops as excluded or leaves in the stabilizing table.
                    submitted++;
                }
            }

            ServiceLog.Write(_localStore, _logger, LogLevel.Information, Source,
                $"检测到新建/重命名文件夹 [{relativeDir}]，已镜像目录结构并受理 {submitted} 个文件（按稳定期/排除规则同步）。");
        }
        catch (Exception ex)
        {
            // Any error ends this folder's handling with only a log entry; the reconciliation scan
            // compares the files again later.
            ServiceLog.Write(_localStore, _logger, LogLevel.Error, Source, "处理新建/重命名文件夹 [" + relativeDir + "] 事件时发生异常。", ex);
        }
    }

    /// <summary>
    /// 镜像源目录的全部（含空）文件夹结构到 Backup_Server；失败的文件夹不中断整体镜像（文件仍会走文件同步 + 网盘同步），
    /// 并对空文件夹在百度网盘创建对应空目录，使空文件夹在备份端与网盘最终都不丢失。
    /// </summary>
    private void MirrorDirectoryTree(string sourceDir, CancellationToken stoppingToken)
    {
        // mirrored counts only subfolders handled without error; the root is not counted.
        long mirrored = 0;
        try
        {
            // 确保源目录根本身在 Backup_Server 上存在
            _backupServerStore.EnsureDirectory(".");
            // The root is not checked for emptiness, so EnsureRemoteDirIfEmpty is only called for
            // subfolders.
            foreach (var subDir in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                stoppingToken.ThrowIfCancellationRequested();
                var subRel = Path.GetRelativePath(sourceDir, subDir);
                try
                {
                    _backupServerStore.EnsureDirectory(subRel);
                    EnsureRemoteDirIfEmpty(subDir, subRel);
                    mirrored++;
                }
                catch (Exception ex)
                {
                    ServiceLog.Write(_localStore, _logger, LogLevel.Warning, Source, "在 Backup_Server 创建目录 [" + subRel + "] 失败。", ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. An error in the enumeration itself is logged
            // and ends mirroring, while the caller still goes on to scan files.
            throw;
        }
        catch (Exception ex)
        {
            ServiceLog.Write(_localStore, _logger, LogLevel.Error, Source, "镜像源目录 [" + sourceDir + "] 的文件夹结构时发生异常。", ex);
        }

        if (mirrored > 0)
        {
            _logger.LogInformation("[{Source}] 已镜像 {Created} 个文件夹（含空文件夹）到 Backup_Server。", Source, mirrored);
        }
    }

    /// <summary>
    /// 仅当文件夹为空时在百度网盘创建对应空目录（百度网盘无“空目录自动出现”机制）；
    /// 非空文件夹由网盘同步上传文件时自动创建，避免重复调用。
    /// </summary>
    private void EnsureRemoteDirIfEmpty(string fullDir, string relativePath)
    {
        try
        {
            // Any() stops at the first entry, so the check stays cheap for large folders. A folder
            // holding only an empty subfolder is not empty here; that subfolder gets its own call
            // when the tree is walked.
            var isEmpty = !Directory.EnumerateFileSystemEntries(fullDir).Any();
            if (isEmpty)
            {
                _baiduPanUploader.EnsureRemoteDirectory(relativePath);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and not rethrown, so callers carry on with the
            // backup store.
            ServiceLog.Write(_localStore, _logger, LogLevel.Warning, Source, "在百度网盘创建空目录 [" + relativePath + "] 失败（不影响本地同步）。", ex);
        }
    }

    /// <summary>读取文件大小与最后修改时间，构造文件元数据。</summary>
    private static FileMeta? TryReadMeta(string sourceDir, string fullPath)
    {
        try
        {
            // Any exception, such as access denied, yields null just like a missing file, so
            // callers treat both as a skip.
            var info = new FileInfo(fullPath);
            if (!info.Exists)
            {
                return null;
            }
            // For example, sourceDir D:\src and fullPath D:\src\a\b.txt give a\b.txt, the key used
            // for the snapshot lookup and for exclusion.
            var relativePath = Path.GetRelativePath(sourceDir, fullPath);
            return new FileMeta(relativePath, info.Length, info.LastWriteTimeUtc);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>发布文件同步异常事件（文件路径 + 失败原因），交给事件发布（钉钉告警）。</summary>
    private void PublishFileSyncAlert(FileMeta file, string reason)
    {
        // The payload is a JSON object with the keys FilePath and FailureReason.
        var payload = JsonSerializer.Serialize(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["FilePath"] = file.RelativePath,
            ["FailureReason"] = reason
        });
        // The id is a fresh 32-hex-digit GUID for each alert. The last argument, built from the
        // event type and relative path, is the same for every alert on one file.
        var @event = new MonitoringEvent(
            Guid.NewGuid().ToString("N"),
            MonitoringEventType.FileSyncAlert,
            Source,
            DateTime.UtcNow,
            payload,
            $"{MonitoringEventType.FileSyncAlert}|{file.RelativePath}");
        _publisher.Publish(@event);
    }
}

/*
 * Watches the source directory and all its subfolders, and turns create, change and rename events
 * into callbacks that carry paths relative to that directory. TryCreate builds a watcher only when
 * the directory exists, and logs and returns null when setup fails. No events arrive until Start
 * is called. Dispatch checks the disk when each event comes in. Folders go to the directory
 * callback, files that still exist go to the file callback with their size and UTC write time, and
 * paths that have vanished are dropped.
 */
using Core.Configuration;
using Core.Domain;

namespace Service;

/// <summary>
/// 监听源目录：新建、修改、重命名的文件交给 onFile；新建与重命名的文件夹交给 onDirectory（相对路径）。
/// </summary>
internal sealed class FileSystemChangeWatcher : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly string _sourceDir;
    private readonly Action<FileMeta> _onFile;
    private readonly Action<string> _onDirectory;

    private FileSystemChangeWatcher(string sourceDir, Action<FileMeta> onFile, Action<string> onDirectory)
    {
        _sourceDir = sourceDir;
        _onFile = onFile;
        _onDirectory = onDirectory;
        _watcher = new FileSystemWatcher(sourceDir)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Created += (_, e) => Dispatch(e.FullPath, directoryEvent: true);
        // Changed passes false so that a folder's own write or size changes, such as when a child
        // is added, never reach onDirectory.
        _watcher.Changed += (_, e) => Dispatch(e.FullPath, directoryEvent: false);
        _watcher.Renamed += (_, e) => Dispatch(e.FullPath, directoryEvent: true);
    }

    /// <summary>源目录不存在或无法监听时返回 null（对账扫描仍会兜底）。</summary>
    public static FileSystemChangeWatcher? TryCreate(FileSyncConfig config, Action<FileMeta> onFile, Action<string> onDirectory)
    {
        try
        {
            return Directory.Exists(config.SourceDir) ? new FileSystemChangeWatcher(config.SourceDir, onFile, onDirectory) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or PlatformNotSupportedException)
        {
            HostFileLog.Error("无法监听源目录：" + config.SourceDir, ex);
            return null;
        }
    }

    public void Start() => _watcher.EnableRaisingEvents = true;

    private void Dispatch(string fullPath, bool directoryEvent)
    {
        try
        {
            var relative = Path.GetRelativePath(_sourceDir, fullPath);
            // The folder check runs first so that a folder path is never read as a file.
            if (Directory.Exists(fullPath))
            {
                if (directoryEvent)
                {
                    _onDirectory(relative);
                }

                return;
            }

            var info = new FileInfo(fullPath);
            if (info.Exists)
            {
                _onFile(new FileMeta(relative, info.Length, info.LastWriteTimeUtc));
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the callbacks are caught here too, so one bad event is logged and
            // dropped without stopping later events.
            HostFileLog.Error("处理文件系统事件失败：" + fullPath, ex);
        }
    }

    public void Dispose() => _watcher.Dispose();
}

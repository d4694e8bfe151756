/*
 * Mirrors source files into the BackupServerDir root under their relative paths, creating folders
 * as needed and overwriting earlier copies.
 */
namespace Service;

/// <summary>Backup_Server 存储：源目录的文件按原名、原相对路径保存在 BackupServerDir 下。</summary>
public interface IBackupServerStore
{
    void EnsureDirectory(string relativePath);

    /// <summary>复制（覆盖）源文件到相对路径处，返回目标完整路径。</summary>
    string CopyFile(string sourceFullPath, string relativePath);
}

internal sealed class BackupServerStore : IBackupServerStore
{
    private readonly string _root;

    public BackupServerStore(string backupServerDir) => _root = backupServerDir;

    public void EnsureDirectory(string relativePath) => Directory.CreateDirectory(FullPath(relativePath));

    public string CopyFile(string sourceFullPath, string relativePath)
    {
        var target = FullPath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing copy is replaced, so a resync of a changed file overwrites its previous
        // backup.
        File.Copy(sourceFullPath, target, overwrite: true);
        return target;
    }

    private string FullPath(string relativePath)
    {
        // A blank root throws InvalidOperationException on every call, and FileSyncEngine turns
        // that into a Failed sync reason.
        if (string.IsNullOrWhiteSpace(_root))
        {
            throw new InvalidOperationException("未配置 Backup_Server 目录（BackupServerDir）。");
        }

        return Path.GetFullPath(Path.Combine(_root, relativePath));
    }
}

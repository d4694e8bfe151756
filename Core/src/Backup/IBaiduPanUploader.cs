using Core.Domain;

namespace Core.Backup;

public interface IBaiduPanUploader
{
    /// <summary>
    /// Uploads into the configured target folder, or remoteSubDir below it; failures are returned,
    /// not thrown.
    /// </summary>
    UploadResult UploadWithRetry(string archivePath, int maxRetries, string? remoteSubDir = null);

    /// <summary>
    /// Creates the folder (relative to the target folder) on the netdisk.
    /// </summary>
    void EnsureRemoteDirectory(string relativePath);
}

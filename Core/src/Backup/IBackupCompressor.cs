/*
 * Contract for compressing and decompressing both backup files on disk and in-memory byte arrays.
 */
using Core.Domain;

namespace Core.Backup;

public interface IBackupCompressor
{
    CompressResult Compress(string backupFilePath);

    void Decompress(string archivePath, string destinationPath);

    byte[] CompressBytes(byte[] data);

    byte[] DecompressBytes(byte[] compressed);
}

/*
 * Wraps GZip for backup files in two forms. Compress writes an archive next to a .bak file and
 * reports failure through a result value, while Decompress throws on bad input. CompressBytes and
 * DecompressBytes compress and decompress byte arrays in memory. The level chosen at construction
 * is used by both compressing paths, and decompression reads whatever level the stream was written
 * with.
 */
using System;
using System.IO;
using System.IO.Compression;
using Core.Domain;

namespace Core.Backup;

/// <summary>
/// 备份文件 GZip 压缩组件：将生成的 .bak 备份文件压缩为 .bak.gz，
/// 并提供文件级与字节级的压缩/解压方法。
/// </summary>
public sealed class BackupCompressor : IBackupCompressor
{
    /// <summary>压缩包扩展名（追加在原始备份文件名之后）。</summary>
    public const string ArchiveExtension = ".gz";

    /// <summary>
    /// Used only by Compress and CompressBytes, because GZipStream in decompress mode takes no
    /// level.
    /// </summary>
    private readonly CompressionLevel _level;

    /// <summary>创建压缩器。</summary>
    /// <param name="level">GZip 压缩级别，默认 <see cref="CompressionLevel.Optimal"/>。</param>
    public BackupCompressor(CompressionLevel level = CompressionLevel.Optimal)
    {
        _level = level;
    }

    /// <inheritdoc />
    // File-level compression is best-effort: a missing source file or common
    // IO failures are surfaced through the returned CompressResult instead of
    // being rethrown to the caller.
    public CompressResult Compress(string backupFilePath)
    {
        if (string.IsNullOrWhiteSpace(backupFilePath))
        {
            return new CompressResult(TaskResult.Failure, null, 0, "备份文件路径为空。");
        }

        try
        {
            if (!File.Exists(backupFilePath))
            {
                return new CompressResult(
                    TaskResult.Failure,
                    null,
                    0,
                    $"备份文件不存在：{backupFilePath}");
            }

            // The extension is appended rather than replaced, so Sales.bak becomes Sales.bak.gz,
            // and File.Create below overwrites any archive already at that path.
            var archivePath = backupFilePath + ArchiveExtension;

            using (var source = File.Open(backupFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destination = File.Create(archivePath))
            using (var gzip = new GZipStream(destination, _level, leaveOpen: false))
            {
                source.CopyTo(gzip);
            }

            // The length is read only after the using block has disposed the GZip stream, which
            // writes its final block and footer; measuring inside the block could report a shorter
            // file.
            var archiveLength = new FileInfo(archivePath).Length;
            return new CompressResult(TaskResult.Success, archivePath, archiveLength, null);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only IO and access errors become a Failure result; other exceptions, such as one for
            // a malformed path, still propagate to the caller.
            return new CompressResult(TaskResult.Failure, null, 0, ex.Message);
        }
    }

    /// <inheritdoc />
    public void Decompress(string archivePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException("压缩包不存在。", archivePath);
        }

        using (var source = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var gzip = new GZipStream(source, CompressionMode.Decompress, leaveOpen: false))
        using (var destination = File.Create(destinationPath))
        {
            // Unlike Compress, failures here throw. A corrupt archive surfaces as
            // InvalidDataException from the GZip stream, and an existing file at destinationPath
            // is overwritten.
            gzip.CopyTo(destination);
        }
    }

    /// <inheritdoc />
    public byte[] CompressBytes(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the inner block disposes GZip and flushes
        // the footer, so ToArray sees a complete stream; even an empty input yields a non-empty
        // header-plus-footer archive.
        using (var gzip = new GZipStream(output, _level, leaveOpen: true))
        {
            gzip.Write(data, 0, data.Length);
        }

        return output.ToArray();
    }

    /// <inheritdoc />
    public byte[] DecompressBytes(byte[] compressed)
    {
        ArgumentNullException.ThrowIfNull(compressed);

        using var input = new MemoryStream(compressed);
        using var gzip = new GZipStream(input, CompressionMode.Decompress, leaveOpen: true);
        using var output = new MemoryStream();
        gzip.CopyTo(output);

        return output.ToArray();
    }
}

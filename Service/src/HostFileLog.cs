/*
 * Appends timestamped lines to a log file in the common application data folder, or next to the
 * application when that folder cannot be created. Info and Error both go through Write, which
 * formats one entry and appends it under a lock; any failure while formatting or writing is
 * swallowed.
 */
using System.Globalization;

namespace Service;

/// <summary>
/// 极简的应用层文件日志：当 EventLog 不可用（例如在不可写的工作目录里以 Visual Studio 调试运行）时仍能记录服务启动失败等关键错误。
/// 写入到 ProgramData\DataBackupMonitor\service-host.log；任何 I/O 失败都被吞掉，绝不影响主流程。
/// </summary>
internal static class HostFileLog
{
    /// <summary>
    /// Serializes appends from threads in this process so that entries do not interleave.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Resolved once, when the type is first used.
    /// </summary>
    public static string Path { get; } = ResolvePath();

    /// <summary>
    /// The level is padded to five characters to line up with ERROR.
    /// </summary>
    public static void Info(string message) => Write("INFO ", message, null);

    public static void Error(string message, Exception? ex) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            // Each entry is the local time with milliseconds, the level in brackets and the
            // message. When an exception is given, its text follows on the next lines.
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0} [{1}] {2}{3}{4}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                level,
                message,
                ex is null ? string.Empty : Environment.NewLine + ex,
                Environment.NewLine);

            lock (Gate)
            {
                File.AppendAllText(Path, line);
            }
        }
        catch
        {
            // 日志绝不抛出中断服务
        }
    }

    private static string ResolvePath()
    {
        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DataBackupMonitor");
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "service-host.log");
        }
        catch
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, "service-host.log");
        }
    }
}

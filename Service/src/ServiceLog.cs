/*
 * Sends one message to the ILogger with a source tag, then saves it to the local store under a new
 * GUID id with a UTC timestamp.
 */
using Core.Abstractions;
using Core.Domain;
using Microsoft.Extensions.Logging;

namespace Service;

/// <summary>同时写入 ILogger 与本地库（LOG_ENTRY，管理端状态页可见）。</summary>
internal static class ServiceLog
{
    public static void Write(ILocalStore store, ILogger logger, LogLevel level, string source, string message, Exception? exception = null)
    {
        logger.Log(level, exception, "[{Source}] {Message}", source, message);
        // For an exception, only its type name and message go into the stored text.
        store.WriteLog(new LogEntry(
            Guid.NewGuid().ToString("N"),
            level.ToString(),
            source,
            exception is null ? message : $"{message} {exception.GetType().Name}: {exception.Message}",
            DateTime.UtcNow));
    }
}

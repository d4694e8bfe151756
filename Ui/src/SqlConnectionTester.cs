/*
 * Opens a SQL Server connection once to check a connection string. The result is a success flag
 * plus a message for display, and the method never throws.
 */
using Microsoft.Data.SqlClient;

namespace Ui;

/// <summary>以较短超时尝试打开 SQL Server 连接；失败时返回错误信息，不抛出。</summary>
public static class SqlConnectionTester
{
    public static async Task<(bool Success, string Message)> TestAsync(string connectionString)
    {
        try
        {
            // Any timeout given in the string is replaced by 5 seconds. A malformed connection
            // string throws here and is reported below like a connection failure.
            var builder = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 5 };
            using var connection = new SqlConnection(builder.ConnectionString);
            // ConfigureAwait(true) resumes on the caller's context, so a UI caller can use the
            // result directly.
            await connection.OpenAsync().ConfigureAwait(true);
            return (true, $"已连接 {connection.DataSource}（SQL Server {connection.ServerVersion}）。");
        }
        catch (Exception ex)
        {
            // GetBaseException returns the innermost exception, whose message is usually the most
            // specific one.
            return (false, ex.GetBaseException().Message);
        }
    }
}

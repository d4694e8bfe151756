/*
 * Immutable results for an upload precreate step (an upload ID plus the block numbers to send) and
 * a token refresh, plus an exception for API failures.
 */
using System.Collections.Generic;

namespace Core.Backup;

public sealed record PrecreateResult(string UploadId, IReadOnlyList<int> BlocksToUpload);

public sealed record TokenRefreshResult(string AccessToken, string RefreshToken, int ExpiresInSeconds);

public sealed class BaiduPanApiException : System.Exception
{
    public BaiduPanApiException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying exception as the inner exception.
    /// </summary>
    public BaiduPanApiException(string message, System.Exception inner) : base(message, inner)
    {
    }
}

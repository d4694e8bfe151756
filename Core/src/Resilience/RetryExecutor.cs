/*
 * Runs a boolean operation repeatedly, optionally sleeping between tries. It reports whether it
 * succeeded, after how many attempts, and whether the attempts ran out.
 */
namespace Core.Resilience;

/// <summary>
/// 执行操作直至成功或用尽 maxRetries 次尝试（至少一次）；操作抛出的异常按失败计。
/// </summary>
public sealed class RetryExecutor : IRetryExecutor
{
    public RetryResult Execute(Func<bool> operation, int maxRetries, RetryBackoff? backoff = null)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // A maxRetries of zero or less still gives one attempt; for example 0 becomes 1 and 3
        // stays 3.
        var allowed = Math.Max(1, maxRetries);
        for (var attempt = 1; attempt <= allowed; attempt++)
        {
            if (attempt > 1 && backoff is not null)
            {
                // No delay precedes the first attempt, and the backoff receives the number of the
                // attempt about to run.
                Thread.Sleep(backoff.DelayBefore(attempt));
            }

            bool success;
            try
            {
                success = operation();
            }
            catch (Exception)
            {
                success = false;
            }

            if (success)
            {
                return new RetryResult(true, attempt, false);
            }
        }

        return new RetryResult(false, allowed, true);
    }
}

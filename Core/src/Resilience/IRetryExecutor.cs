/*
 * Contract that runs a boolean operation with a retry count and optional backoff, returning a
 * retry result.
 */
namespace Core.Resilience;

public interface IRetryExecutor
{
    RetryResult Execute(Func<bool> operation, int maxRetries, RetryBackoff? backoff = null);
}

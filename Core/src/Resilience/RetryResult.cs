namespace Core.Resilience;

/// <summary>
/// Attempts counts every try; Exhausted is true when all allowed tries failed.
/// </summary>
public sealed record RetryResult(bool Success, int Attempts, bool Exhausted);

/// <summary>
/// Wait before the next try: InitialDelay, multiplied by Factor after each failed try.
/// </summary>
public sealed record RetryBackoff(TimeSpan InitialDelay, double Factor = 2)
{
    public TimeSpan DelayBefore(int nextAttempt) => TimeSpan.FromMilliseconds(InitialDelay.TotalMilliseconds * Math.Pow(Factor, nextAttempt - 2));
}

using AlsaNor.Core.Time;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Exponential backoff for the retryable failure classes, always ±50% jittered; a known
/// Retry-After overrides it wherever the server asked. Attempts count from 1.
/// </summary>
public sealed class SyncBackoff : ISyncBackoff
{
    public const double CeilingMs = 300_000;

    /// <summary>The spread added to Retry-After — no device may replay the quota boundary
    /// in lockstep.</summary>
    public const int RetryAfterSpreadMs = 2000;

    private const double BaseMs = 1000;

    private readonly ISyncRandom _random;

    public SyncBackoff(ISyncRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        _random = random;
    }

    public TimeSpan Delay(int attempt, int? retryAfterSeconds)
    {
        if (retryAfterSeconds is int retryAfter)
        {
            // The server's own pace (never hammered), plus a 0–2000 ms spread —
            // no devices rate-limited together replay in lockstep.
            return TimeSpan.FromMilliseconds((retryAfter * 1000L) + _random.Next(0, RetryAfterSpreadMs));
        }

        // For example, attempt 1 gives 1 s, attempt 4 gives 8 s, and attempt 10 hits the 300 s
        // ceiling. Attempts of 0 or less count as 1.
        double scaled = Math.Min(BaseMs * Math.Pow(2, Math.Max(attempt, 1) - 1), CeilingMs);
        // The multiplier falls in the range 0.5–1.5, so attempt 4 lands between 4 and 12 s.
        double jittered = scaled * (0.5 + _random.NextDouble());

        return TimeSpan.FromMilliseconds(jittered);
    }
}

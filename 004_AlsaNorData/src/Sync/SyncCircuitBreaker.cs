using AlsaNor.Core.Time;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The aggregate failure memory: a CLOSED consecutive-failure counter plus an OPEN
/// window whose length grows across OPEN→HalfOpen→OPEN episodes. The clock is authoritative.
/// </summary>
public sealed class SyncCircuitBreaker : ISyncCircuitBreaker
{
    /// <summary>Consecutive failures that OPEN the breaker.</summary>
    public const int FailureThreshold = 5;

    /// <summary>Replay events admitted to the single HalfOpen probe.</summary>
    public const int HalfOpenEventBudget = 10;

    /// <summary>Budget value for the CLOSED case (effectively the default batch).</summary>
    public const int FullBatch = int.MaxValue;

    private const long BaseOpenMs = 5_000;

    private const long MaxOpenMs = 900_000;

    private readonly IClock _clock;

    private readonly object _sync = new();

    private int _consecutiveFailures;

    private int _openGeneration;

    private long _openUntilUnixMs;

    private bool _probeTaken;

    public SyncCircuitBreaker(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <inheritdoc />
    public SyncCircuitState State
    {
        get
        {
            lock (_sync)
            {
                return StateLocked(_clock.UnixMillisecondsUtc());
            }
        }
    }

    /// <inheritdoc />
    public int ConsecutiveFailures
    {
        get
        {
            lock (_sync)
            {
                return _consecutiveFailures;
            }
        }
    }

    /// <inheritdoc />
    public TimeSpan RemainingOpen
    {
        get
        {
            lock (_sync)
            {
                long remaining = _openUntilUnixMs - _clock.UnixMillisecondsUtc();

                return remaining > 0 ? TimeSpan.FromMilliseconds(remaining) : TimeSpan.Zero;
            }
        }
    }

    /// <inheritdoc />
    public bool TryEnter(out int eventBudget)
    {
        lock (_sync)
        {
            switch (StateLocked(_clock.UnixMillisecondsUtc()))
            {
                case SyncCircuitState.Closed:
                    eventBudget = FullBatch;
                    return true;

                // Only the first caller in HalfOpen gets the probe; concurrent callers are refused
                // until a result is recorded or the probe is halted.
                case SyncCircuitState.HalfOpen when !_probeTaken:
                    _probeTaken = true;
                    eventBudget = HalfOpenEventBudget;
                    return true;

                default:
                    eventBudget = 0;
                    return false; // Open — or HalfOpen with its probe already in flight.
            }
        }
    }

    /// <inheritdoc />
    public int PeekEventBudget()
    {
        lock (_sync)
        {
            return StateLocked(_clock.UnixMillisecondsUtc()) switch
            {
                SyncCircuitState.Closed => FullBatch,
                SyncCircuitState.HalfOpen when !_probeTaken => HalfOpenEventBudget,

                // Open — or HalfOpen with its probe already in flight: a second drain
                // must not borrow the probe's full budget.
                _ => 0
            };
        }
    }

    /// <inheritdoc />
    public void RecordSuccess()
    {
        lock (_sync)
        {
            // Any success fully resets the breaker, including how long the next open window lasts.
            _consecutiveFailures = 0;
            _openGeneration = 0;
            _openUntilUnixMs = 0;
            _probeTaken = false;
        }
    }

    /// <inheritdoc />
    public void RecordFailure()
    {
        lock (_sync)
        {
            long now = _clock.UnixMillisecondsUtc();
            _consecutiveFailures++;

            // In HalfOpen, any recorded failure counts as the probe failing.
            if (StateLocked(now) == SyncCircuitState.HalfOpen)
            {
                // The single probe failed: back to OPEN for a longer window.
                _openGeneration++;
                OpenLocked(now);
                return;
            }

            // The threshold opens the breaker only from CLOSED; a failure reported while it is
            // already OPEN never extends the window.
            if (_openUntilUnixMs == 0 && _consecutiveFailures >= FailureThreshold)
            {
                OpenLocked(now);
            }
        }
    }

    /// <inheritdoc />
    public void RecordHalt()
    {
        lock (_sync)
        {
            // A halt frees the probe slot without counting as a success or a failure, so the next
            // caller can take the probe.
            _probeTaken = false;
        }
    }

    private void OpenLocked(long now)
    {
        // The window is 5 s doubled per failed probe, so 5, 10, 20, … s, capped at 900 s from
        // generation 8 on. The shift is also bounded so it cannot overflow.
        long window = Math.Min(BaseOpenMs << Math.Min(_openGeneration, 20), MaxOpenMs);

        _openUntilUnixMs = now + window;
        _probeTaken = false;
    }

    private SyncCircuitState StateLocked(long now)
    {
        // An open-until time of 0 is the CLOSED marker, so opening must always set a nonzero time.
        if (_openUntilUnixMs == 0)
        {
            return SyncCircuitState.Closed;
        }

        return now >= _openUntilUnixMs ? SyncCircuitState.HalfOpen : SyncCircuitState.Open;
    }
}

using AlsaNor.Core.Time;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The background drain's cadence, chosen from real user activity: how often the host's
/// idle tick asks for a batch. Sensitive screens drain quickly; a quiet till idles down to
/// slow polling. With no signal seen at all, the idle delay stays a fast 2-second pace.
/// </summary>
public sealed class SyncCadence : ISyncCadence
{
    /// <summary>A till was just used — keep the drain warm.</summary>
    public static readonly TimeSpan Active = TimeSpan.FromSeconds(20);

    /// <summary>No activity for a while — quiet polling only.</summary>
    public static readonly TimeSpan Idle = TimeSpan.FromMinutes(2);

    /// <summary>A sync-sensitive screen is visible — drain quickly.</summary>
    public static readonly TimeSpan Sensitive = TimeSpan.FromSeconds(3);

    /// <summary>Just reconnected — drain promptly.</summary>
    public static readonly TimeSpan Reconnected = TimeSpan.FromSeconds(5);

    /// <summary>How long after the last interaction a till still counts as "active".</summary>
    public static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(10);

    /// <summary>A reconnect shortens the next idle delay for this long.</summary>
    public static readonly TimeSpan ReconnectWindow = TimeSpan.FromMinutes(2);

    private readonly IClock _clock;

    private long _lastInteractionUnixMs;

    private long _reconnectedAtUnixMs;

    private int _sensitiveScreens;

    private int _anySignalSeen; // 0 until the first signal lands; gates the fast pace

    public SyncCadence(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    /// <inheritdoc />
    public TimeSpan IdleDelay
    {
        get
        {
            // Until any signal arrives, the delay stays at a fast 2 s rather than the 2-minute
            // idle.
            if (Volatile.Read(ref _anySignalSeen) == 0)
            {
                return TimeSpan.FromSeconds(2);
            }

            // The order here sets precedence: sensitive screens, then a recent reconnect, then
            // recent activity, then idle.
            if (Volatile.Read(ref _sensitiveScreens) > 0)
            {
                return Sensitive;
            }

            long now = _clock.UnixMillisecondsUtc();
            long reconnectedAt = Volatile.Read(ref _reconnectedAtUnixMs);

            // A timestamp of 0 means no reconnect has been seen; the same rule applies to the
            // interaction timestamp.
            if (reconnectedAt > 0 && now - reconnectedAt < (long)ReconnectWindow.TotalMilliseconds)
            {
                return Reconnected;
            }

            long lastInteraction = Volatile.Read(ref _lastInteractionUnixMs);

            // Activity exactly 10 minutes old already counts as idle.
            if (lastInteraction <= 0 || now - lastInteraction >= (long)ActiveWindow.TotalMilliseconds)
            {
                return Idle;
            }

            return Active;
        }
    }

    /// <inheritdoc />
    public void SignalInteraction()
    {
        Volatile.Write(ref _lastInteractionUnixMs, _clock.UnixMillisecondsUtc());
        Volatile.Write(ref _anySignalSeen, 1);
    }

    /// <inheritdoc />
    public void SignalWork()
    {
        SignalInteraction();
    }

    /// <inheritdoc />
    public void SignalReconnected()
    {
        Volatile.Write(ref _reconnectedAtUnixMs, _clock.UnixMillisecondsUtc());
        Volatile.Write(ref _anySignalSeen, 1);
    }

    /// <inheritdoc />
    public IDisposable EnterSensitiveScreen()
    {
        Interlocked.Increment(ref _sensitiveScreens);
        Volatile.Write(ref _anySignalSeen, 1);

        return new SensitiveScope(this);
    }

    private void LeaveSensitiveScreen()
    {
        int after = Interlocked.Decrement(ref _sensitiveScreens);

        if (after < 0)
        {
            // Unbalanced dispose; keep the floor at zero rather than undercounting.
            Interlocked.CompareExchange(ref _sensitiveScreens, 0, after);
        }
    }

    // Disposing twice must not underflow the counter.
    private sealed class SensitiveScope : IDisposable
    {
        private SyncCadence? _owner;

        public SensitiveScope(SyncCadence owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // The exchange hands the owner to just one caller, so a second dispose does nothing.
            SyncCadence? owner = Interlocked.Exchange(ref _owner, null);
            owner?.LeaveSensitiveScreen();
        }
    }
}

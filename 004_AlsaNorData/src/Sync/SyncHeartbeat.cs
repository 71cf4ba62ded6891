using AlsaNor.Core.Time;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The in-process liveness of the sync worker — the one channel the UI process cannot park (doc 04 §11.5).
/// </summary>
/// <remarks>
/// <para>
/// Two reasons this is shared memory and not a <c>sync_gate</c> column. It must keep answering
/// while the database writer is stuck — a heartbeat that shared the busy lease would go silent
/// for exactly the same reason the beat it reports stopped. And a column written every few
/// seconds through the write gate would push the <c>FULL</c> checkpoint into its own write mode.
/// Durability is recovered on the other side: the monitor is what records a stall or a death,
/// and it is a UI-side writer.
/// </para>
/// <para>
/// <c>Volatile</c> rather than a lock: the worker writes the timestamp, the monitor reads one
/// 64-bit value, and neither needs to observe anything after it. A stale read is the point, not
/// a hazard — staleness is precisely what it measures.
/// </para>
/// </remarks>
public sealed class SyncHeartbeat : ISyncHeartbeat
{
    private readonly IClock _clock;
    /// <summary>
    /// Written by the worker thread and read by the monitor thread, so every access goes through
    /// Volatile or Interlocked.
    /// </summary>
    private long _lastBeatUnixMs;
    private int _consecutiveFaults;
    /// <summary>
    /// Kept as an int flag (0 or 1) so Volatile can read and write it; 1 means at least one Beat or
    /// Fault has run.
    /// </summary>
    private int _everBeaten;

    public SyncHeartbeat(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;

        // Construction counts as the first beat: a worker that dies before its first tick must be
        // observable as DEAD by the 90000 ms rule (doc 04 §11.5), and that needs a real baseline
        // rather than a zero the rule would read as "1970".
        _lastBeatUnixMs = clock.UnixMillisecondsUtc();
    }

    /// <summary>Unix ms of the last heartbeat, read with <c>Volatile</c> — the monitor polls.</summary>
    public long LastBeatUnixMs => Volatile.Read(ref _lastBeatUnixMs);

    /// <summary>Consecutive faults since the last clean tick. Feeds the EMERGENCY decision.</summary>
    public int ConsecutiveFaults => Volatile.Read(ref _consecutiveFaults);

    /// <summary>True once the worker has completed its first tick. "Has never", not "has not lately".</summary>
    public bool HasEverBeaten => Volatile.Read(ref _everBeaten) == 1;

    /// <summary>Records the end of a cycle and clears the fault streak.</summary>
    public void Beat()
    {
        // The three writes are separate, so a reader may see the new timestamp with the old fault
        // count for an instant; each value is read on its own.
        Volatile.Write(ref _lastBeatUnixMs, _clock.UnixMillisecondsUtc());
        Volatile.Write(ref _consecutiveFaults, 0);
        Volatile.Write(ref _everBeaten, 1);
    }

    /// <summary>Records a faulted cycle. A faulted tick is still a beat — the worker is alive and
    /// retrying, which is what the heartbeat rules measure; the EMERGENCY lock counts the faults.</summary>
    public void Fault()
    {
        Volatile.Write(ref _lastBeatUnixMs, _clock.UnixMillisecondsUtc());
        // Interlocked because the counter is read concurrently. Repeated faults accumulate until
        // the next Beat resets the count to 0. The count is not capped, so only an int overflow
        // after about two billion faults would wrap it.
        Interlocked.Increment(ref _consecutiveFaults);
        Volatile.Write(ref _everBeaten, 1);
    }
}

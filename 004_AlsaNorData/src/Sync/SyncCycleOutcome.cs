namespace AlsaNor.Data.Sync;

/// <summary>
/// What one turn of the sync loop did, and how long to wait before the next.
/// </summary>
public sealed record SyncCycleOutcome(bool GateAllowedPush, OutboxFlushOutcome? Push, SyncPullOutcome Pull, TimeSpan Delay)
{
    /// <summary>
    /// Whether a wake signal may cut the wait short.
    /// </summary>
    public bool DelayIsInterruptible { get; init; }

    /// <summary>
    /// The recovery run this turn, when the gate was awaiting one.
    /// </summary>
    public RecoveryResult? Recovery { get; init; }
}

using System.Threading;

namespace AlsaNor.Data.Sync;

// One immutable read of the whole sync state. Every consumer (the alert badge,
// the blocking gate, the cloud-sync screen) binds to the same snapshot, so the
// three surfaces cannot drift onto different data.
public sealed record SyncSnapshot(
    ConnectivityState Connectivity,
    int PendingCount,
    int FailedCount,
    int DeadLetteredCount,
    // The total value of every dead-lettered op, in minor currency units.
    // Zero when no op is dead; the badge then stays silent on value.
    long DeadLetteredValueMinor,
    DateTimeOffset? LastPushSuccessUtc,
    DateTimeOffset? LastPullSuccessUtc,
    DateTimeOffset? OldestPendingUtc,
    TimeSpan? PullLag,
    int ConsecutiveFailures,
    TimeSpan? ClockSkew,
    string? LastErrorMessageAr,
    RecoveryState Recovery,
    LocalApiState LocalApi,
    SyncSeverity Severity,
    // The persisted form of RecoveryState, carried verbatim from the
    // settings row ('' pending, 'healed', 'epoch_checkpoint_invalid',
    // 'epoch_rejected', 'stream_gap') so the client badge can tell the
    // non-pending states apart. Defaults to ''.
    string GateState = "")
{
    // Nothing has been read yet. Conservative defaults: everything looks empty
    // and nothing gates the user.
    public static readonly SyncSnapshot Unknown = new(
        Connectivity: ConnectivityState.Offline,
        PendingCount: 0,
        FailedCount: 0,
        DeadLetteredCount: 0,
        DeadLetteredValueMinor: 0,
        LastPushSuccessUtc: null,
        LastPullSuccessUtc: null,
        OldestPendingUtc: null,
        PullLag: null,
        ConsecutiveFailures: 0,
        ClockSkew: null,
        LastErrorMessageAr: null,
        Recovery: RecoveryState.NotNeeded,
        LocalApi: LocalApiState.Unknown,
        Severity: SyncSeverity.Info);

    /// <summary>
    /// Only these two recovery states gate the user: a restore owed and a restore under way. Completed,
    /// bypassed and failed recovery states are reported but do not block.
    /// </summary>
    public bool IsBlocking => Recovery is RecoveryState.Required
                                       or RecoveryState.InProgress;
}

public sealed record LocalApiState(
    bool Listening,
    string EndpointText,
    // A boot read must exist before the badge may compose: until the first
    // bootstrap attempt completes, this is false and the badge stays silent
    // rather than flashing "server idle" through persisted state a running
    // process has since outgrown.
    bool Known = true)
{
    // Before the first bootstrap attempt has been read, nothing may be claimed.
    public static readonly LocalApiState Unknown = new(
        Listening: false, EndpointText: string.Empty, Known: false);
}

// Liveness facts of the sync loop: the age of its last heartbeat, whether the
// flusher ever produced a beat, and any open sync alert.
public sealed record SyncLiveness(
    TimeSpan? HeartbeatAge,
    bool FlusherEverBeat,
    // The alert_type of an open sync alert for this store, or null when none
    // is open.
    string? OpenSyncAlertType)
{
    /// <summary>
    /// Evaluated as is, this reads as warning, because FlusherEverBeat is false.
    /// </summary>
    public static readonly SyncLiveness Unknown = new(HeartbeatAge: null,
        FlusherEverBeat: false, OpenSyncAlertType: null);
}

public static class SyncSeverityLadder
{
    // The thresholds are stated once. The critical and info bands sit above
    // each warning band.
    public static readonly TimeSpan WarningOldestPending = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan WarningPullLag = TimeSpan.FromMinutes(10);
    public const int WarningPendingCount = 500;
    public const int WarningConsecutiveFailures = 3;
    public static readonly TimeSpan WarningClockSkew = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan CriticalOldestPending = TimeSpan.FromMinutes(30);
    /// <summary>
    /// 180,000 ms is 3 minutes without a loop heartbeat.
    /// </summary>
    public static readonly TimeSpan CriticalHeartbeatAge = TimeSpan.FromMilliseconds(180_000);

    public static readonly TimeSpan InfoOldestPending = TimeSpan.FromHours(1);
    public static readonly TimeSpan OkFreshness = TimeSpan.FromMinutes(2);

    // Critical fires when the client cannot plausibly still be syncing: the
    // queue is not draining, something is dead-lettered, auth failed, the
    // loop stopped beating, or a dead-loop alert is open. Warning is the first
    // sign trouble is building — a backlog, a pull that has fallen behind, a
    // run of failures, clock skew, a stalled-loop alert — and a flusher that
    // never produced a beat, which sits beside warning rather than critical
    // because a slow first pass is not yet evidence of a dead loop.
    public static SyncSeverity Evaluate(
        SyncSnapshot snapshot,
        SyncLiveness liveness,
        DateTimeOffset now,
        // Only this device's configured base URL can make the cloud transport
        // meaningful. A client can legally start before that value is
        // configured; that is setup state, so it reads as info.
        bool cloudConfigured = true)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(liveness);

        // This check runs first, so setup state reads as info even with dead-lettered work or auth
        // failure.
        if (!cloudConfigured) return SyncSeverity.Info;

        // A pending timestamp ahead of now gives a negative age, which never crosses a threshold.
        TimeSpan? pendingAge = snapshot.OldestPendingUtc is { } o ? now - o : null;
        // A null age compares false in each lifted test, so an empty queue or a missing heartbeat
        // never raises critical on its own. Ordinal matching makes alert types case-sensitive.
        if (pendingAge > CriticalOldestPending
            || snapshot.DeadLetteredCount > 0
            || snapshot.Connectivity == ConnectivityState.AuthFailed
            || liveness.HeartbeatAge > CriticalHeartbeatAge
            || string.Equals(liveness.OpenSyncAlertType, "SyncDead", StringComparison.Ordinal))
        {
            return SyncSeverity.Critical;
        }

        // Reached only when no critical condition holds, so the first matching band decides.
        if (pendingAge > WarningOldestPending
            || snapshot.PullLag > WarningPullLag
            || snapshot.PendingCount > WarningPendingCount
            || snapshot.ConsecutiveFailures >= WarningConsecutiveFailures
            || snapshot.ClockSkew > WarningClockSkew
            || !liveness.FlusherEverBeat
            || string.Equals(liveness.OpenSyncAlertType, "SyncStalled", StringComparison.Ordinal))
        {
            return SyncSeverity.Warning;
        }

        // Ok is a positive claim: a push on record that is recent or has left
        // the queue empty, together with a recent pull while online. An empty
        // queue alone is not enough: a client that came online moments ago and
        // is mid-refresh has no recent pull yet, and claiming one would be a
        // status the evidence does not support.
        if (snapshot.LastPushSuccessUtc is { } pushed
            && (now - pushed < OkFreshness || snapshot.PendingCount == 0)
            && snapshot.PullLag < OkFreshness
            && snapshot.Connectivity == ConnectivityState.Online)
        {
            return SyncSeverity.Ok;
        }

        return SyncSeverity.Info;
    }
}

// Holds the one current snapshot. Reference reads and writes are atomic, so a
// renderer can never observe a half-built snapshot; writers publish a freshly
// built record rather than mutating the previous one.
public sealed class SyncStatusService : ISyncStatusSource
{
    private SyncSnapshot _current = SyncSnapshot.Unknown;

    /// <summary>
    /// Volatile.Read keeps the reference from being cached, so readers see the latest published
    /// snapshot.
    /// </summary>
    public SyncSnapshot Current => Volatile.Read(in _current);

    public void Update(Func<SyncSnapshot, SyncSnapshot> mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);

        SyncSnapshot current;
        SyncSnapshot next;
        // Compare-and-swap retry: if another writer replaced the snapshot between the read and the
        // swap, the mutation runs again on the newer value. A mutation may therefore run more than
        // once and must not have side effects. The swap compares references, not record equality.
        do
        {
            current = Volatile.Read(in _current);
            // Returning null is rejected, so Current is never null.
            next = mutate(current)
                   ?? throw new InvalidOperationException(
                       "A sync snapshot mutation returned null.");
        }
        while (Interlocked.CompareExchange(ref _current, next, current) != current);
    }

    // Whole-snapshot replacement, for callers that have built a complete
    // snapshot rather than patching fields. Each write is one atomic
    // reference assignment, so the UI can never observe the gap between
    // writer A's update and writer B's update.
    public void Publish(SyncSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The current value is ignored, so the last publisher wins outright. Going through Update
        // keeps a single write path.
        Update(_ => snapshot);
    }
}

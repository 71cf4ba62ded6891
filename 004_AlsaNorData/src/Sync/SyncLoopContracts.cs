using Microsoft.Data.Sqlite;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Heartbeat is a LOCAL liveness signal — it only drives the in-app banners and never touches
/// the server or the sync event chain.
/// </summary>
public interface ISyncHeartbeat
{
    /// <summary>
    /// Unix milliseconds of the most recent Beat; compare against SyncLoopLimits.StaleBeatMs to
    /// judge staleness.
    /// </summary>
    long LastBeatUnixMs { get; }

    /// <summary>
    /// Count of faults since the last successful beat, for banner escalation.
    /// </summary>
    int ConsecutiveFaults { get; }

    /// <summary>
    /// Lets a reader tell "never beaten" apart from a LastBeatUnixMs that is simply old.
    /// </summary>
    bool HasEverBeaten { get; }

    void Beat();

    void Fault();
}

/// <summary>
/// The canonical machine-enforcement vocabulary unioning the table
/// groups: money/refund ledgers canonical everywhere, master tables canonical subsets of the
/// laptop protected surface, and <c>users</c> explicitly excluded (no canonical payload). An
/// unknown future class value fails validation instead of silently accepting.
/// </summary>
public static class LedgerClasses
{
    /// <summary>
    /// These strings are the whole accepted vocabulary; a value outside this set fails validation
    /// rather than defaulting.
    /// </summary>
    public const string Money = "money";
    public const string Master = "master";
    public const string Audit = "audit";
}

public interface ISyncHeartbeatReporter
{
    Task<HeartbeatOutcome> BeatOnceAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Pulls remote changes into the local database and applies restore chunks.
/// </summary>
public interface ISyncPullChannel
{
    Task<SyncPullOutcome> PullOnceAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Pulls while the write gate is closed, unlike PullOnceAsync, which the gate still governs.
    /// </summary>
    Task<SyncPullOutcome> CatchUpIgnoringGateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// chunkNumber identifies the chunk within one restore; the outcome reports how this chunk was
    /// applied.
    /// </summary>
    Task<RestoreChunkApplication> ApplyRestoreChunkAsync(IReadOnlyList<PulledChange> changes, int chunkNumber, CancellationToken cancellationToken);
}

public static class SyncFlushLimits
{
    /// <summary>
    /// A flush batch is bounded by whichever of MaxEvents or MaxBytes is reached first.
    /// </summary>
    public const int MaxEvents = 500;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes; the multiplication is done in int and only then widened
    /// to long, which is fine at this size.
    /// </summary>
    public const long MaxBytes = 4 * 1024 * 1024;
    /// <summary>Hard cap: a batch that still fails after this many attempts is abandoned for that pass.</summary>
    public const int MaxAttempts = 8;
    /// <summary>Production-only: re-check period while the network is up but the queue is empty.</summary>
    public const int IdlePollMs = 2_000;
    /// <summary>
    /// Per-flush timeout in seconds, unlike the millisecond limits around it.
    /// </summary>
    public const int FlushTimeoutSeconds = 60;

    /// <summary>Gate closed (online but flag off): how long the loop sleeps before re-checking.</summary>
    public const int ClosedGateSleepMs = 5_000;
}

/// <summary>
/// StaleBeatMs has to stay above MaxSleepMs plus the outbox and puller worst cases, so raising
/// MaxSleepMs may require raising StaleBeatMs too.
/// </summary>
public static class SyncLoopLimits
{
    /// <summary>Backoff cap when the network is the reason nothing is sent.</summary>
    public const int MaxSleepMs = 30_000;

    /// <summary>
    /// Backoff after a background tick/watchdog fault (busy SQLite, transient I/O): bounded
    /// retry, never a hot loop — the next wake/heartbeat re-arms it.
    /// </summary>
    public const int FaultBackoffMs = 5_000;

    /// <summary>Watchdog: process-wide, outlives any one login engine.</summary>
    public const int WatchdogIntervalMs = 60_000;

    /// <summary>
    /// A login engine's heartbeat older than this while online = <c>TASK TIMEOUT</c>. Must
    /// exceed MaxSleepMs (30 s) plus outbox (≤30 s) and puller (≤30 s) worst cases.
    /// </summary>
    public const int StaleBeatMs = 180_000;
}

/// <summary>
/// The members are ordered by rising severity; ordinal comparisons depend on that order.
/// </summary>
public enum SyncSeverity
{
    Ok,        // green
    Info,      // blue
    Warning,   // yellow
    Critical,  // red
}

public interface ISyncStatusSource
{
    SyncSnapshot Current { get; }
}

/// <summary>
/// Hybrid logical clock store. Failure of the persist step always drops the in-memory
/// position so the next attempt repeats instead of handing a rejected stamp to the next
/// transaction.
/// </summary>
public interface ISyncHlc
{
    /// <summary>Folds an ACCEPTED server batch and/or pulled row stamps into the clock (both directions).</summary>
    void Observe(string stamp);

    /// <summary>Strict inequality against the last PERSISTED stamp = "something to write"; snapshot the
    /// returned HWM inside the same transaction, call ConfirmPersisted only after commit.</summary>
    string HighWaterMark { get; }

    /// <summary>
    /// Replaces the in-memory position from a verified sync_meta.last_hlc.
    /// </summary>
    void Rehydrate(long lastMs, int counter);

    /// <summary>
    /// True while the in-memory HWM is ahead of the last confirmed persisted stamp.
    /// </summary>
    bool IsDirty { get; }

    /// <summary>Persists the current HWM if it moved (validated by the table trigger), surfacing a
    /// trigger violation as a thrown SqliteException so the caller can roll back.</summary>
    Task<string> PersistIfDirtyAsync(SqliteConnection connection, long nowUnixMs, CancellationToken cancellationToken);

    /// <summary>Call only AFTER the enclosing transaction commits.</summary>
    void ConfirmPersisted(string stamp);
}

public interface ISyncTransport
{
    /// <summary>
    /// batchId is passed separately so GetBatchAsync can query the same batch later.
    /// </summary>
    Task<SyncResult<PushResponse>> PushAsync(PushRequest request, string batchId, CancellationToken cancellationToken);
    Task<SyncResult<PushResponse>> GetBatchAsync(string batchId, CancellationToken cancellationToken);
    /// <summary>
    /// cursor is opaque to the caller; includeOwn chooses whether this device's own pushed changes
    /// come back.
    /// </summary>
    Task<SyncResult<PullPage>> PullAsync(string cursor, int limit, bool includeOwn, CancellationToken cancellationToken);
    Task<SyncResult<LedgerFlagResponse>> PostLedgerFlagAsync(LedgerFlagRequest request, CancellationToken cancellationToken);
    Task<bool> IsOnlineAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Abstracted so backoff jitter can be driven deterministically.
/// </summary>
public interface ISyncRandom
{
    double NextDouble();
    /// <summary>
    /// The upper bound is exclusive, as with System.Random.Next.
    /// </summary>
    int Next(int minInclusive, int maxExclusive);
}

public enum SyncCircuitState
{
    Closed,     // normal: flushes run (gate still decides)
    Open,       // a result/server fault happened: no flushes until cooled or backoff lapses
    /// <summary>
    /// A trial state between Open and Closed.
    /// </summary>
    HalfOpen,
}

/// <summary>
/// The boot-time choice between a normal start, the emergency window and required recovery.
/// </summary>
public enum RecoveryBootDecision
{
    NotRequired,
    EmergencyWindowActive,
    RecoveryRequired,
}

/// <summary>
/// The persisted recovery marker; CompleteRecoveryAsync resets it to Required or NotNeeded, and
/// BypassRecoveryAsync sets it to Bypassed.
/// </summary>
public enum RecoveryState
{
    NotNeeded,
    Required,
    InProgress,
    Completed,
    Failed,
    Bypassed,
}

/// <summary>
/// BlockedByUnsentEvents means recovery is refused while local events remain unsent.
/// </summary>
public enum RecoveryOutcome
{
    NotRequired,
    Offline,
    BlockedByUnsentEvents,
    RestoreFailed,
    WriteBlocked,
    Completed,
}

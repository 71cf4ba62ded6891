using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// One turn of the sync loop: the push, the pull, and the wait between them.
/// </summary>
/// <remarks>
/// The host's sync service owns the cadence and hands this one turn per iteration. What stays
/// here is the gate before <i>every</i> push, the flush core's own batch lease, and the idle
/// floor taken from the live control plane.
/// </remarks>
public sealed class SyncCycle : ISyncCycle
{
    private readonly IOutboxFlusher _flusher;
    private readonly ISyncPullChannel _pull;
    private readonly IRecoveryPath _recovery;
    private readonly ISyncCircuitBreaker _circuit;
    private readonly IMainDbConnectionSource _reads;
    private readonly ISyncHlc _hlc;
    private readonly ILogger<SyncCycle> _log;
    private readonly ISyncCadence? _cadence;
    private readonly IBaselineRunner? _baseline;
    private readonly ICloudCredentialStore? _credentials;
    private readonly object _sync = new();

    /// <summary>
    /// The linked source of the turn in progress, or null between turns. It is read and written
    /// only under _sync.
    /// </summary>
    private CancellationTokenSource? _current;

    /// <summary>
    /// Creates the cycle.
    /// </summary>
    /// <exception cref="ArgumentNullException">A required dependency is <see langword="null"/>.</exception>
    public SyncCycle(
        IOutboxFlusher flusher,
        ISyncPullChannel pull,
        IRecoveryPath recovery,
        ISyncCircuitBreaker circuit,
        IMainDbConnectionSource reads,
        ISyncHlc hlc,
        ILogger<SyncCycle> log,
        ISyncCadence? cadence = null,
        IBaselineRunner? baseline = null,
        ICloudCredentialStore? credentials = null)
    {
        ArgumentNullException.ThrowIfNull(flusher);
        ArgumentNullException.ThrowIfNull(pull);
        ArgumentNullException.ThrowIfNull(recovery);
        ArgumentNullException.ThrowIfNull(circuit);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(hlc);
        ArgumentNullException.ThrowIfNull(log);

        _flusher = flusher;
        _pull = pull;
        _recovery = recovery;
        _circuit = circuit;
        _reads = reads;
        _hlc = hlc;
        _log = log;
        _cadence = cadence;
        _baseline = baseline;
        _credentials = credentials;
    }

    /// <inheritdoc/>
    public async Task StartupAsync(CancellationToken cancellationToken)
    {
        // An unreadable clock is survivable: the observed mark is an ADVISORY mirror the
        // watchdog reads, and this process's first dispatch is seeded by the durable clock
        // through ObserveForDispatch — which can only move the mark forward. Left empty, the
        // mark re-observes from the first reply. Faulting startup here would be strictly worse.
        try
        {
            await RehydrateClockAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning(ex, "sync.startup: the stored hybrid logical clock could not be read. The observed mark starts empty; the durable clock is unaffected because its merge only moves forward.");
        }

        // Owed-before-shedding, recovered BEFORE the first push. The table's invariant is that an
        // acknowledged token's row is deleted in the same transaction that records it — except a
        // crash can land between commit and delete.
        try
        {
            InFlightRecoveryOutcome recovered = await _flusher.RecoverInFlightAsync(cancellationToken).ConfigureAwait(false);
            if (recovered.StaleRows > 0)
            {
                _log.LogInformation(
                    "sync.startup: {Stale} in-flight rows recovered ({Resolved} batches answered, {Requeued} rows requeued, link {Link}).",
                    recovered.StaleRows,
                    recovered.BatchesResolved,
                    recovered.RowsReturnedToPending,
                    recovered.WasOnline ? "up" : "down");
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogError(ex, "sync.startup: in-flight recovery failed. Rows a previous run left InFlight stay invisible to batch selection until the next launch.");
        }

        // The restore gate, decided at BOOT, before the first push.
        try
        {
            RecoveryBootDecision decided = await _recovery.DecideAtBootAsync(cancellationToken).ConfigureAwait(false);
            if (decided != RecoveryBootDecision.NotRequired)
            {
                _log.LogWarning("sync.startup: the recovery gate decided {Decision}.", decided);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogError(ex, "sync.startup: the recovery boot decision failed. The gate stays as the database left it, which is the safe half — a device that owes a restore keeps owing one.");
        }

        // Boot cleanup: a forced retention pass once recovery has settled.
        try
        {
            OutboxCleanupOutcome cleanup = await _flusher.CleanupAsync(force: true, cancellationToken).ConfigureAwait(false);
            if (cleanup.AckedRowsDeleted > 0 || cleanup.BatchRowsDeleted > 0)
            {
                _log.LogInformation(
                    "sync.cleanup: {Rows} acked outbox rows and {Batches} batch rows removed.",
                    cleanup.AckedRowsDeleted,
                    cleanup.BatchRowsDeleted);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogError(ex, "sync.cleanup: the retention pass failed. Nothing was deleted.");
        }
    }

    /// <inheritdoc/>
    public async Task<SyncCycleOutcome> RunAsync(CancellationToken cancellationToken)
    {
        // A linked source lets Reset cancel just this turn without cancelling the host's token,
        // while the host's cancellation still reaches the turn.
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_sync)
        {
            _current = linked;
        }

        try
        {
            CancellationToken ct = linked.Token;

            // The credential gate, INSIDE the turn rather than around it. No tenant means no push
            // and no pull.
            if (_credentials is { } credentials && credentials.Current.TenantId.Length == 0)
            {
                return new SyncCycleOutcome(false, null, SyncPullOutcome.Idle, TimeSpan.FromMilliseconds(5000));
            }

            string? gateBefore = await OutboxFlusher.ReadGateStateAsync(_reads, ct).ConfigureAwait(false);
            bool gateAllowsPush = OutboxFlusher.GateAllowsPush(gateBefore);

            // Exact ordinal match: any other gate value, including null, falls through to the rest
            // of the turn.
            if (string.Equals(gateBefore, "awaiting_recovery_pull", StringComparison.Ordinal))
            {
                RecoveryResult recovery = await _recovery.RunAsync(ct).ConfigureAwait(false);

                // No push and no pull this turn: recovery replaces every history, and a push
                // queued before the wipe would travel against state that no longer exists.
                // Completing in the same turn is the normal boot path; anything else comes
                // back after the idle delay, which is what stops this spinning.
                return new SyncCycleOutcome(
                    gateAllowsPush,
                    null,
                    SyncPullOutcome.Idle,
                    recovery.Outcome == RecoveryOutcome.Completed ? TimeSpan.Zero : TimeSpan.FromMilliseconds(5000))
                {
                    Recovery = recovery
                };
            }

            // Signalled before the push on purpose; the runner does its own work.
            _baseline?.Signal();

            OutboxFlushOutcome? push = null;
            // An open circuit skips only the push. The pull below runs on every turn that gets
            // this far, whatever the gate or circuit says.
            if (gateAllowsPush && _circuit.State != SyncCircuitState.Open)
            {
                push = await _flusher.FlushOnceAsync(ct).ConfigureAwait(false);
            }

            SyncPullOutcome pull = await _pull.PullOnceAsync(ct).ConfigureAwait(false);

            NextTurn next = NextDelay(gateAllowsPush, push, pull);
            return new SyncCycleOutcome(gateAllowsPush, push, pull, next.Delay) { DelayIsInterruptible = next.Interruptible };
        }
        finally
        {
            // Cleared under the lock before Dispose, so a concurrent Reset either cancels the live
            // source or sees null, never a disposed one.
            lock (_sync)
            {
                _current = null;
            }

            linked.Dispose();
        }
    }

    /// <inheritdoc/>
    public void Reset()
    {
        lock (_sync)
        {
            // Between turns _current is null and this does nothing, so it never affects a later
            // turn.
            _current?.Cancel();
        }
    }

    private async Task RehydrateClockAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = _reads.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT hlc_last_ms, hlc_counter FROM sync_gate WHERE id = 1;";

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // A missing gate row leaves the observed mark empty, just as an unreadable clock does.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            _hlc.Rehydrate(reader.GetInt64(0), reader.GetInt32(1));
        }
    }

    private readonly record struct NextTurn(TimeSpan Delay, bool Interruptible);

    /// <summary>
    /// The checks run in order and the first match wins: gate closed, circuit open, push failed,
    /// work done, idle. Only the idle wait is interruptible.
    /// </summary>
    private NextTurn NextDelay(bool gateAllowsPush, OutboxFlushOutcome? push, SyncPullOutcome pull)
    {
        // A locked or file-missing device has no flush this turn; it comes back after the
        // idle delay and reads its gate row again.
        if (!gateAllowsPush)
        {
            return new NextTurn(TimeSpan.FromMilliseconds(5000), false);
        }

        // Skipped because the circuit was open. Waking exactly when the open window ends
        // turns the first request after recovery into the half-open probe — waking sooner
        // would find the circuit still open and spin on it.
        if (push is null && _circuit.State == SyncCircuitState.Open)
        {
            TimeSpan remaining = _circuit.RemainingOpen;
            // An elapsed or negative remaining window is clamped to 1 ms, which keeps the wait
            // positive.
            return new NextTurn(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1), false);
        }

        // A transport failure backs off rather than free-spins against a dead service. Work
        // that was done this turn schedules the next one at once; an upload that was NOT
        // attempted must not, or an idle device with something queued spins the core.
        if (push?.Failure is not null)
        {
            return new NextTurn(TimeSpan.FromMilliseconds(2000), false);
        }

        // HasMore alone is enough. A pull that received nothing but reports more pending still
        // goes again at once.
        if ((push?.Attempted ?? false) || pull.Received || pull.HasMore)
        {
            return new NextTurn(TimeSpan.Zero, false);
        }

        // The idle floor comes from the host's control plane. The fallback only applies when
        // no cadence is wired.
        return new NextTurn(_cadence?.IdleDelay ?? TimeSpan.FromMilliseconds(2000), true);
    }
}

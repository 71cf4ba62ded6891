using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Integrity;

/// <summary>
/// What a scheduler pass did, reported up through <see cref="IntegrityAuditScheduler.NextTurnAsync"/>
/// so a test can wait for a pass it knows exists rather than racing a timer. <see cref="Deferred"/>
/// is a turn that stopped early because writes were not fully allowed or a restore was in progress.
/// </summary>
internal readonly record struct IntegrityAuditTurn(
    bool Deferred,
    bool BatchPassRan,
    bool CustomerPassRan,
    int BatchDiscrepancies,
    int CustomerDiscrepancies);

/// <summary>
/// Runs the two audit passes on their own without anyone asking for them.
/// 
/// <list type="bullet">
/// <item>A balance pass every <see cref="IntegrityAuditSchedule.QuietIntervalMs"/>, and every
/// <see cref="IntegrityAuditSchedule.BusyIntervalMs"/> while a cash session is open.</item>
/// <item>A customer-balance pass on the same schedule.</item>
/// <item>Nothing while writes are not fully allowed or a restore is in progress.</item>
/// </list>
/// <para>
/// Both passes correct the rows they find drifted, and the outcome of each pass is logged.
/// </para>
/// </summary>
internal sealed class IntegrityAuditScheduler : BackgroundService
{
    /// <summary>
    /// When each scheduled audit last started, how many cash sessions are open and whether a
    /// restore is in progress, read in one round trip so a pass is decided on one reading.
    /// </summary>
    internal const string DueFactsSql =
        """
        SELECT
          (SELECT MAX(started_at_utc) FROM integrity_checks
            WHERE check_type = 'BatchBalanceRebuild'    AND trigger_reason = 'Scheduled'),
          (SELECT MAX(started_at_utc) FROM integrity_checks
            WHERE check_type = 'CustomerBalanceRebuild' AND trigger_reason = 'Scheduled'),
          (SELECT COUNT(*) FROM cash_sessions WHERE status = 'Open'),
          (SELECT restore_in_progress FROM sync_gate WHERE id = 1);
        """;

    private readonly IntegrityAuditService _audit;
    private readonly IMainDbConnectionSource _connections;
    private readonly IWriteGuard _guard;
    private readonly IClock _clock;
    private readonly ILogger<IntegrityAuditScheduler> _log;
    private readonly int _pollIntervalMs;

    // Replaced whenever a turn finishes: a TaskCompletionSource resolves only once, so each caller
    // of NextTurnAsync waits for the turn that ends after it asked.
    private volatile TaskCompletionSource<IntegrityAuditTurn> _turnSignal = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public IntegrityAuditScheduler(
        IntegrityAuditService audit,
        IMainDbConnectionSource connections,
        IWriteGuard guard,
        IClock clock,
        ILogger<IntegrityAuditScheduler> log,
        int pollIntervalMs = IntegrityAuditSchedule.PollIntervalMs)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(guard);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _audit = audit;
        _connections = connections;
        _guard = guard;
        _clock = clock;
        _log = log;
        _pollIntervalMs = pollIntervalMs;
    }

    /// <exception cref="OperationCanceledException">The host is shutting down.</exception>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields so the host's start-up is not held by this method's synchronous part before the
        // first await.
        await Task.Yield();

        while (!stoppingToken.IsCancellationRequested)
        {
            // Sleeps before the first turn as well, so nothing runs in the first poll interval
            // after start.
            if (!await SleepAsync(stoppingToken).ConfigureAwait(false)) return;

            try
            {
                var turn = await RunDueAsync(stoppingToken).ConfigureAwait(false);
                SignalTurn(turn, null);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                // A failed turn is logged and the loop continues, so one bad pass never stops
                // later ones.
                _log.LogError(e,
                    "integrity.scheduler_failed: the audit pass did not complete. Selling is unaffected and the next turn is in {Delay} ms.",
                    _pollIntervalMs);
                // A waiting caller sees the failure as a faulted task rather than a default turn.
                SignalTurn(default, e);
            }
        }
    }

    /// <summary>
    /// The next turn of the scheduler, whether it ran a pass or had nothing due. Turn-based rather
    /// than clock-based so a test can wait for a known number of rounds without mapping that onto a
    /// polling interval.
    /// </summary>
    internal Task<IntegrityAuditTurn> NextTurnAsync() => _turnSignal.Task;

    private void SignalTurn(IntegrityAuditTurn turn, Exception? fault)
    {
        // The new source is installed before the old one resolves, so a continuation that
        // immediately calls NextTurnAsync gets the following turn, not this finished one.
        var finished = _turnSignal;
        _turnSignal = new TaskCompletionSource<IntegrityAuditTurn>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // TrySet is used because each source is resolved once here and never reused.
        if (fault is null) finished.TrySetResult(turn);
        else finished.TrySetException(fault);
    }

    /// <summary>
    /// One turn's worth of the scheduler, separated from the loop so a test can run exactly the
    /// decision a turn would make without waiting on the poll interval.
    /// </summary>
    internal async Task<IntegrityAuditTurn> RunDueAsync(CancellationToken cancellationToken)
    {
        // Both checks are taken at the moment of the pass, not carried over from an earlier turn.
        if (_guard.Mode != WriteMode.Normal) return new IntegrityAuditTurn(true, false, false, 0, 0);

        // The restore flag is read from the database after the in-memory write mode, so a turn
        // costs no query while writes are restricted.
        var facts = await ReadDueFactsAsync(cancellationToken).ConfigureAwait(false);
        if (facts.RestoreInProgress) return new IntegrityAuditTurn(true, false, false, 0, 0);

        // One reading of the clock serves both passes, so the customer pass is judged against the
        // same instant even if the balance pass took a while.
        long now = _clock.UnixMillisecondsUtc();
        bool batchRan = false, customerRan = false;
        int batchDrift = 0, customerDrift = 0;

        if (IntegrityAuditSchedule.IsDue(now, facts.LastBatchPassAtUtc, facts.DrawerIsOpen))
        {
            // autoCorrect: a balance that disagrees with the ledger is re-derived, not only reported.
            var pass = await _audit.AuditAsync(
                IntegrityAuditSchedule.TriggerReason, autoCorrect: true, cancellationToken)
                .ConfigureAwait(false);

            batchRan = true;
            // Only drift is counted here; negative batches are reported in the log but not in the
            // turn.
            batchDrift = pass.Discrepancies.Count;
            ReportBatch(pass);
        }

        // Again, because the write mode may have changed while the balance pass ran.
        if (_guard.Mode != WriteMode.Normal)
            return new IntegrityAuditTurn(true, batchRan, false, batchDrift, 0);

        // The customer pass uses the drawer state and last-run time read before the balance pass
        // ran.
        if (IntegrityAuditSchedule.IsDue(now, facts.LastCustomerPassAtUtc, facts.DrawerIsOpen))
        {
            // The customer balances, re-derived from sales less payments where they have drifted.
            var drifted = await _audit.AuditCustomerBalancesAsync(
                IntegrityAuditSchedule.TriggerReason, autoCorrect: true, cancellationToken)
                .ConfigureAwait(false);

            customerRan = true;
            customerDrift = drifted.Count;
            // This pass returns drifted rows only, so the row count checked is not known for its
            // log line.
            ReportCustomers(drifted.Count);
        }

        return new IntegrityAuditTurn(
            Deferred: false, batchRan, customerRan, batchDrift, customerDrift);
    }

    /// <summary>
    /// Both the clean and drifted cases state the row count and duration so successive passes can
    /// be compared from the logs.
    /// </summary>
    private void ReportBatch(IntegrityAuditResult result)
    {
        // A clean pass is still logged, once per interval rather than once per poll.
        if (result.Discrepancies.Count == 0 && result.NegativeBatches.Count == 0)
        {
            _log.LogInformation(
                "integrity.batch_pass: {Rows} batches checked, no drift. {Duration} ms.",
                result.RowsChecked, result.DurationMs);
            return;
        }

        _log.LogWarning(
            "integrity.batch_drift: {Drift} of {Rows} batch balances disagreed with their ledger and were re-derived; {Negative} now sum below zero. The rows and their before/after values are in integrity_checks.discrepancy_detail for this pass. {Duration} ms.",
            result.Discrepancies.Count, result.RowsChecked,
            result.NegativeBatches.Count, result.DurationMs);
    }

    private void ReportCustomers(int drift)
    {
        if (drift == 0)
        {
            _log.LogInformation("integrity.customer_pass: no balance drift.");
            return;
        }

        _log.LogWarning(
            "integrity.customer_drift: {Drift} customer balance(s) disagreed with the sales-less-payments ledger and were re-derived. Each id and its before/after value is in integrity_checks.discrepancy_detail for this pass.",
            drift);
    }

    /// <summary>
    /// The figures a pass is due by, read in one round trip.
    /// </summary>
    internal async Task<IntegrityAuditDueFacts> ReadDueFactsAsync(CancellationToken cancellationToken)
    {
        // Opens a read connection only; nothing in this method writes.
        var conn = _connections.OpenRead();
        await using var connScope = conn.ConfigureAwait(false);
        var cmd = conn.CreateCommand();
        await using var cmdScope = cmd.ConfigureAwait(false);
        cmd.CommandText = DueFactsSql;

        var reader =
            await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);

        // No row at all is treated as a restore in progress, so the turn is deferred.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            return new IntegrityAuditDueFacts(null, null, false, true);

        // MAX over no matching rows is NULL, which becomes null and makes that pass due.
        long? batchAt = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        long? customerAt = reader.IsDBNull(1) ? null : reader.GetInt64(1);
        // A count of zero open sessions, or a NULL, counts as no drawer open.
        bool drawerOpen = !reader.IsDBNull(2) && reader.GetInt64(2) > 0;
        // A missing sync_gate row gives NULL here and counts as no restore; only exactly 1 counts
        // as restoring.
        bool restoring = !reader.IsDBNull(3) && reader.GetInt64(3) == 1;

        return new IntegrityAuditDueFacts(batchAt, customerAt, drawerOpen, restoring);
    }

    private async Task<bool> SleepAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation during the wait ends the loop without running a turn.
            await Task.Delay(_pollIntervalMs, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return false;
        }

        // Covers cancellation arriving just as the delay completed.
        return !stoppingToken.IsCancellationRequested;
    }
}

using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The sole steward of the persisted <c>sync_gate</c> state and of the loopback write guard.
/// This class is the one place the decision in <c>SyncGate.ModeFor</c> is turned into a
/// physical consequence — and from that moment the process-wide writer (the <c>WriteGuard</c>) is
/// driven by the same state.
/// </summary>
/// <remarks>
/// <para>
/// It writes through the write gate (WriteIntent.On("sync_gate")) and reads through the read
/// source — it never writes the gate guard-only. It must not be a critical writer: the process
/// monitor calls it when the worker is dead, and it cannot block waiting for a lease the dead
/// worker is holding (doc 20 §3 — the condition that must be hunted down before any supposed
/// liveness assurance is trustworthy).
/// </para>
/// <para>
/// <b>The mode is evaluated in memory, before the database is touched.</b> The guard is set only
/// after the gate state has been stored.
/// A crash between the two is not an accident this class prevents: startup re-derives the guard
/// from the database before anything else writes.
/// </para>
/// </remarks>
public sealed class SyncGateWriter : ISyncGateWriter
{
    /// <summary>The <c>alert_type</c> raised for a stalled sync worker (severity 'warning').</summary>
    public const string SyncStalledAlert = "SyncStalled";

    /// <summary>The <c>alert_type</c> raised for a dead sync worker (severity 'critical'). It is
    /// raised alongside, not as a substitute for, <see cref="SyncStalledAlert"/>: a worker that
    /// dies leaves its last stall unresolved, and dismissing one must not silently hide the other.</summary>
    public const string SyncDeadAlert = "SyncDead";

    /// <summary>The restoration window of the emergency bypass: 24 hours, in milliseconds.</summary>
    public const long EmergencyWindowMs = 24L * 60 * 60 * 1000;

    /// <summary>
    /// Sets recovery_pull_required only when entering awaiting_recovery_pull and otherwise keeps
    /// the stored flag, so applying any other state never clears a pending pull; only
    /// CompleteRecoverySql resets it to 0.
    /// </summary>
    private const string ApplySql = """
        UPDATE sync_gate
           SET gate_state             = @state,
               local_writes_blocked   = @blocked,
               block_reason           = @reason,
               recovery_pull_required = CASE WHEN @state = 'awaiting_recovery_pull'
                                             THEN 1 ELSE recovery_pull_required END,
               updated_at_utc         = @now
         WHERE id = 1;
        """;

    private const string CompleteRecoverySql = """
        UPDATE sync_gate
           SET gate_state                     = 'normal',
               local_writes_blocked           = 0,
               block_reason                   = '',
               recovery_pull_required         = 0,
               recovery_pull_completed_at_utc = @now,
               emergency_bypass_at_utc        = NULL,
               emergency_bypass_by_user_id    = NULL,
               restore_in_progress            = 0,
               restore_session_id             = '',
               restore_chunk_done             = 0,
               restore_chunk_total            = 0,
               updated_at_utc                 = @now
         WHERE id = 1;
        """;

    /// <summary>
    /// Unlike completion, this leaves recovery_pull_required and the restore fields untouched, so
    /// the pending pull survives the bypass and a later CompleteRecoveryAsync still clears it.
    /// </summary>
    private const string BypassRecoverySql = """
        UPDATE sync_gate
           SET gate_state                  = 'normal',
               local_writes_blocked        = 0,
               block_reason                = '',
               emergency_bypass_at_utc     = @now,
               emergency_bypass_by_user_id = @owner,
               updated_at_utc              = @now
         WHERE id = 1;
        """;

    /// <summary>
    /// The IS NOT NULL guard makes this a no-op when no bypass was ever stamped or after
    /// CompleteRecoverySql cleared it; the caller still re-reads the gate, so the returned mode
    /// reflects whatever state was left.
    /// </summary>
    private const string ResumeUnderBypassSql = """
        UPDATE sync_gate
           SET gate_state           = 'normal',
               local_writes_blocked = 0,
               block_reason         = '',
               updated_at_utc       = @now
         WHERE id = 1
           AND emergency_bypass_at_utc IS NOT NULL;
        """;

    /// <summary>
    /// INSERT ... SELECT with NOT EXISTS inserts zero rows while an undismissed alert of the same
    /// type exists, so the affected-row count is 1 only when this call created the alert. If no
    /// devices row has is_this_device = 1, the subquery yields NULL for branch_id.
    /// </summary>
    private const string RaiseAlertSql = """
        INSERT INTO alerts (id, branch_id, alert_type, severity, entity_type, title_ar, body_ar,
                            created_at_utc)
        SELECT @id, (SELECT branch_id FROM devices WHERE is_this_device = 1),
               @type, @severity, 'sync', @title, @body, @now
         WHERE NOT EXISTS (
                   SELECT 1 FROM alerts
                    WHERE alert_type = @type AND dismissed_at_utc IS NULL);
        """;

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _reads;
    private readonly IWriteGuard _guard;
    private readonly IClock _clock;

    public SyncGateWriter(IMainDbWriteGate gate, IMainDbConnectionSource reads, IWriteGuard guard, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(guard);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _reads = reads;
        _guard = guard;
        _clock = clock;
    }

    /// <summary>The write mode a gate state implies — the same numbers as the SQL CASE in
    /// <c>000_reference_data_core.sql</c>. Exposed so a test can pin the two decisions together.</summary>
    public static WriteMode WriteModeFor(string gateState) => gateState switch
    {
        "normal"                            => WriteMode.Normal,
        "awaiting_baseline"                 => WriteMode.Normal,
        "sync_unauthenticated"              => WriteMode.Normal,
        "sync_revoked"                      => WriteMode.Normal,
        "tenant_suspended"                  => WriteMode.Normal,
        "halted_security"                   => WriteMode.Normal,
        "halted_integrity"                  => WriteMode.Normal,
        "awaiting_activation"               => WriteMode.Restricted,
        "awaiting_recovery_pull"            => WriteMode.Restricted,
        "hard_lock"                         => WriteMode.Restricted,
        _ => WriteMode.Restricted, // unreachable through ApplyAsync, which validates first
    };

    /// <summary>The ten values <c>sync_gate.gate_state</c> admits — a literal CHECK there.</summary>
    public static bool IsKnownGateState(string gateState) => gateState switch
    {
        "normal" or "awaiting_activation" or "awaiting_baseline" or "awaiting_recovery_pull"
            or "sync_revoked" or "hard_lock" or "tenant_suspended" or "halted_integrity"
            or "halted_security" or "sync_unauthenticated" => true,
        _ => false,
    };

    // ---- The decision becoming an instruction (doc 03 §2.4) ---------------

    /// <summary>
    /// Stores <paramref name="gateState"/> — with the reason, the blocked flag and the clock —
    /// and puts the write guard into the mode that state demands, as one
    /// persisted decision. See the class documentation for the crash argument.
    /// </summary>
    public async Task<WriteMode> ApplyAsync(string gateState, string reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gateState);
        if (!IsKnownGateState(gateState))
        {
            throw new ArgumentOutOfRangeException(nameof(gateState), gateState,
                "Not one of the ten values sync_gate.gate_state admits.");
        }

        var mode = WriteModeFor(gateState);
        var allowed = mode == WriteMode.Normal;
        // Only blocked states fall back to the state name. Normal states store the given reason or
        // an empty string, so a null reason never reaches the non-null parameter.
        var storedReason = !allowed && string.IsNullOrWhiteSpace(reason)
            ? gateState // hard_lock's CHECK insists on a non-empty reason; the state itself is it
            : reason ?? string.Empty;

        // One timestamp is taken before the gate, so updated_at_utc reflects the decision time
        // rather than however long the lease wait took.
        var now = _clock.UnixMillisecondsUtc();

        await _gate.ExecuteAsync(
            WriteIntent.On("sync_gate"),
            async (connection, ct) =>
            {
                await using var command = WriteGate.CreateCommand(connection);
                // normal_since_utc / hard_locked_since_utc are stamped by the migration's
                // triggers — this statement must not carry their values (039).
                command.CommandText = ApplySql;
                command.Parameters.Add(new SqliteParameter("@state", gateState));
                command.Parameters.Add(new SqliteParameter("@blocked", allowed ? 0 : 1));
                command.Parameters.Add(new SqliteParameter("@reason", storedReason));
                command.Parameters.Add(new SqliteParameter("@now", now));
                return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);

        // The guard changes only after ExecuteAsync returns. If the write throws or is cancelled,
        // the guard keeps its previous mode and stays consistent with the unchanged row.
        SetGuard(mode, storedReason);
        return mode;
    }

    /// <summary>
    /// Reads the stored gate state and puts the guard into exactly the mode it implies. This is
    /// the startup step: the guard is in-memory, so a restart begins at Normal and must be
    /// corrected from the database before the warden or the UI is allowed to write.
    /// </summary>
    public async Task<WriteMode> SynchroniseFromDatabaseAsync(
        CancellationToken cancellationToken = default)
    {
        // The stored state passes WriteModeFor without IsKnownGateState; any unlisted value falls
        // to the Restricted default, so an unexpected row blocks writes rather than allowing them.
        var gateState = await OutboxFlusher.ReadGateStateAsync(_reads, cancellationToken)
            .ConfigureAwait(false);
        var mode = WriteModeFor(gateState);
        // The stored state string doubles as the guard reason, because the stored block_reason is
        // not read here.
        SetGuard(mode, gateState);
        return mode;
    }

    // ---- Alert liveness (doc 04 §11.5) ------------------------------------

    /// <summary>
    /// Ensures exactly one unresolved alert of <paramref name="alertType"/> exists for this
    /// device's branch. "Every tick re-raises unless an unresolved alert of that type exists" —
    /// a stalled worker must keep announcing itself, while a string of ticks produces one alert,
    /// not a flood. Returns <c>true</c> when this call created the alert.
    /// </summary>
    public async Task<bool> RaiseSyncAlertAsync(string alertType, string severity,
        string titleAr, string bodyAr, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alertType);

        // A fresh id is generated on every call even when the insert is skipped; the discarded id
        // is never stored.
        var alertId = Ids.NewId();
        var now = _clock.UnixMillisecondsUtc();

        var inserted = await _gate.ExecuteAsync(
            WriteIntent.On("alerts"),
            async (connection, ct) =>
            {
                await using var command = WriteGate.CreateCommand(connection);
                // branch_id is taken from this device's row. The NOT EXISTS
                // runs inside the statement — check and insert cannot be separated by a tick that
                // raced this one, because the gate serializes the two.
                command.CommandText = RaiseAlertSql;
                command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(alertId)));
                command.Parameters.Add(new SqliteParameter("@type", alertType));
                command.Parameters.Add(new SqliteParameter("@severity", severity));
                command.Parameters.Add(new SqliteParameter("@title", titleAr));
                command.Parameters.Add(new SqliteParameter("@body", bodyAr));
                command.Parameters.Add(new SqliteParameter("@now", now));
                return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);

        // ExecuteNonQueryAsync reports affected rows: 0 means an unresolved alert of this type
        // already existed, 1 means this call inserted it.
        return inserted == 1;
    }

    // ---- Recovery and the emergency bypass -------------------------------

    /// <summary>True while <paramref name="nowUtc"/> lies within <see cref="EmergencyWindowMs"/>
    /// after <paramref name="stampedAtUtc"/>; a stamp in the future counts as closed.</summary>
    public static bool EmergencyWindowIsOpen(long stampedAtUtc, long nowUtc)
    {
        // Example: a stamp at 1000 and now at 86,400,999 gives elapsed 86,399,999, which is still
        // open; one millisecond later elapsed equals EmergencyWindowMs and the window is closed. A
        // negative elapsed, from a stamp ahead of the clock, is closed.
        var elapsed = nowUtc - stampedAtUtc;
        return elapsed >= 0L && elapsed < EmergencyWindowMs;
    }

    /// <summary>Returns the gate to normal after a completed recovery pull, clearing the bypass
    /// and restore bookkeeping.</summary>
    public Task<WriteMode> CompleteRecoveryAsync(CancellationToken cancellationToken = default)
        => RunGateStatementAsync(CompleteRecoverySql, null, cancellationToken);

    /// <summary>Opens the gate under the emergency bypass, stamping when and by whom.</summary>
    public Task<WriteMode> BypassRecoveryAsync(Guid ownerUserId, CancellationToken cancellationToken = default)
        => RunGateStatementAsync(BypassRecoverySql, command =>
        {
            // The owner is bound explicitly as a Blob in the same big-endian byte form used for
            // alert ids.
            command.Parameters.Add(new SqliteParameter("@owner", SqliteType.Blob)
            {
                Value = GuidBigEndian.ToBytes(ownerUserId),
            });
        }, cancellationToken);

    /// <summary>Re-opens the gate only when an emergency bypass has been stamped.</summary>
    public Task<WriteMode> ResumeUnderEmergencyBypassAsync(CancellationToken cancellationToken = default)
        => RunGateStatementAsync(ResumeUnderBypassSql, null, cancellationToken);

    private async Task<WriteMode> RunGateStatementAsync(string sql, Action<SqliteCommand>? bind,
        CancellationToken cancellationToken)
    {
        var now = _clock.UnixMillisecondsUtc();

        await _gate.ExecuteAsync(
            WriteIntent.On("sync_gate"),
            async (connection, ct) =>
            {
                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText = sql;
                command.Parameters.Add(new SqliteParameter("@now", now));
                bind?.Invoke(command);
                return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);

        // Re-reading rather than assuming normal covers ResumeUnderBypassSql matching no row: the
        // guard then follows the unchanged stored state.
        return await SynchroniseFromDatabaseAsync(cancellationToken).ConfigureAwait(false);
    }

    private void SetGuard(WriteMode mode, string reason)
    {
        // The concrete WriteGuard receives the reason through SetMode; any other IWriteGuard gets
        // only the mode and the reason is dropped.
        if (_guard is WriteGuard writeGuard)
        {
            writeGuard.SetMode(mode, reason);
            return;
        }

        _guard.Mode = mode;
    }
}

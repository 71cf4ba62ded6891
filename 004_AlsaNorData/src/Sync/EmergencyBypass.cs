/*
 * Lets an approver unblock selling on a device whose sync gate is still waiting for a recovery
 * pull, and leaves a record of having done so. AuthoriseAsync checks its conditions in a fixed
 * order: the typed confirmation word, then whether recovery is pending, then the approval PIN,
 * then Owner role. Each failure returns its own outcome and message. Only after all checks pass
 * does it open the gate through ISyncGateWriter and call RecordAsync. RecordAsync writes an outbox
 * event and a Critical audit row carrying the same JSON payload, both inside one write-gate
 * callback on a single connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The documented override for the sealed sync gate (E.8's `sync.recovery_bypassed`).
///
/// Requires the word «موافق» typed out, an approval PIN, and Owner-level
/// authority; refuses when no recovery is waiting. Every use is itself a
/// Critical audit row and a sync event, so the cloud keeps a record that
/// this device traded under `sync.recovery_bypassed` while behind.
/// </summary>
public sealed class EmergencyBypass
{
    /// <summary>The exact word the approver must type to confirm.</summary>
    public const string ConfirmationWord = "موافق";

    /// <summary>
    /// The consequence sentence returned to the approver once the bypass is authorised.
    /// </summary>
    public const string ConsequenceAr =
        "سيبدأ البيع قبل استلام ما كُتب على الويب. قد تظهر فروق في المخزون تحتاج مراجعة.";

    /// <summary>
    /// Refusal texts returned in EmergencyBypassResult; the PIN refusal instead forwards the
    /// authenticator's own message.
    /// </summary>
    const string RequiredAr = "لا يوجد استرجاع معلّق على هذا الجهاز.";
    const string NotConfirmedAr = "اكتب كلمة «موافق» للتأكيد.";
    const string NotOwnerAr = "وضع الطوارئ يتطلب إذن المالك.";

    /// <summary>
    /// _pins serves both the PIN check and the role lookup, _reads supplies a read-only connection
    /// for the pre-check, and _gate runs the recording writes.
    /// </summary>
    readonly IPinAuthenticator _pins;
    readonly ISyncGateWriter _gateWriter;
    readonly IMainDbWriteGate _gate;
    readonly IMainDbConnectionSource _reads;
    readonly IClock _clock;
    readonly ILogger<EmergencyBypass> _log;

    public EmergencyBypass(
        IPinAuthenticator pins, ISyncGateWriter gateWriter, IMainDbWriteGate gate,
        IMainDbConnectionSource reads, IClock clock, ILogger<EmergencyBypass> log)
    {
        ArgumentNullException.ThrowIfNull(pins);
        ArgumentNullException.ThrowIfNull(gateWriter);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);

        _pins = pins;
        _gateWriter = gateWriter;
        _gate = gate;
        _reads = reads;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Authorises "sell before the cloud's data arrives" — and refuses, with
    /// the canonical text, when nothing is waiting or the approver cannot
    /// prove they are the Owner.
    /// </summary>
    public async Task<EmergencyBypassResult> AuthoriseAsync(
        Guid ownerUserId, string pin, string typedConfirmation,
        CancellationToken cancellationToken = default)
    {
        // Runs before any database access. Surrounding whitespace is trimmed, but the comparison
        // is ordinal, so the word must match code point for code point; a null confirmation yields
        // null and fails.
        if (!string.Equals(typedConfirmation?.Trim(), ConfirmationWord, StringComparison.Ordinal))
        {
            return new EmergencyBypassResult(EmergencyBypassOutcome.NotConfirmed, NotConfirmedAr);
        }

        (bool recoveryRequired, long lastKnownServerSeq, long lastPulledServerSeq) =
            await ReadExpectationAsync(cancellationToken).ConfigureAwait(false);

        // Covers both a missing sync_gate row and a flag other than 1; in either case the PIN is
        // never checked.
        if (!recoveryRequired)
        {
            return new EmergencyBypassResult(EmergencyBypassOutcome.NothingToBypass, RequiredAr);
        }

        // A null PIN is passed as an empty string, so the authenticator always receives a string
        // and decides the outcome itself.
        PinVerifyResult verification =
            await _pins.VerifyApprovalPinAsync(ownerUserId, pin ?? string.Empty, cancellationToken)
                .ConfigureAwait(false);

        // Every non-Ok outcome is reported as PinRejected with the authenticator's own Arabic
        // text.
        if (verification.Outcome != PinVerifyOutcome.Ok)
        {
            return new EmergencyBypassResult(EmergencyBypassOutcome.PinRejected, verification.MessageAr);
        }

        // The role is read only after the PIN succeeds; a null role (no active role) also fails
        // the Owner comparison below.
        PosRole? role = await _pins.ReadActiveRoleAsync(ownerUserId, cancellationToken)
            .ConfigureAwait(false);

        if (role != PosRole.Owner)
        {
            // E.8 requires Owner-level authority; any other role is refused.
            _log.LogWarning(
                "sync.recovery_bypassed: refused — user {User} holds {Role}, and E.8 requires Owner.",
                ownerUserId, role);

            return new EmergencyBypassResult(EmergencyBypassOutcome.NotOwner, NotOwnerAr);
        }

        // The gate is opened before the event and audit row are written, so recording happens only
        // for a bypass that was actually applied.
        await _gateWriter.BypassRecoveryAsync(ownerUserId, cancellationToken).ConfigureAwait(false);

        // The outbox event, and then the on-device audit row behind it.
        await RecordAsync(ownerUserId, lastKnownServerSeq, lastPulledServerSeq, cancellationToken)
            .ConfigureAwait(false);

        // ...and a warning in the log.
        _log.LogWarning(
            "sync.recovery_bypassed: user {User} authorised trading before the cloud's data arrived. " +
            "The 24-hour window starts now; {Banner}",
            ownerUserId, "تم تجاوز الاسترجاع مؤقتًا — بانتظار بيانات السحابة");

        // Success returns the consequence sentence rather than a refusal text.
        return new EmergencyBypassResult(EmergencyBypassOutcome.Authorised, ConsequenceAr);
    }

    /// <summary>
    /// The timestamp and ids are taken once, so the outbox event and the audit row share the same
    /// time, and the payload built here is reused verbatim in both.
    /// </summary>
    private Task RecordAsync(
        Guid ownerUserId, long lastKnownServerSeq, long lastPulledServerSeq,
        CancellationToken cancellationToken)
    {
        long now = _clock.UnixMillisecondsUtc();

        Guid eventId = Ids.NewId();
        Guid auditId = Ids.NewId();

        var payload = new CanonicalJsonBuilder()
            .Add("event", "sync.recovery_bypassed")
            .AddId("authorised_by_user_id", ownerUserId)
            .Add("authorised_at_utc", now)
            .Add("last_known_server_seq", lastKnownServerSeq)
            .Add("last_pulled_server_seq", lastPulledServerSeq);

        // expected_events is added only when a server sequence is known. For example, known 500
        // and pulled 470 gives 30. If pulled exceeds known, Math.Max clamps the value to 0.
        if (lastKnownServerSeq > 0)
        {
            payload.Add("expected_events", Math.Max(0, lastKnownServerSeq - lastPulledServerSeq));
        }

        string payloadJson = payload.Build();

        // Declares the tables touched inside the callback below, including audit_chain, which
        // AuditLogWriter is expected to extend.
        var intent = WriteIntent.On(
            "outbox_messages",
            "sync_gate",
            "audit_log",
            "audit_chain");

        // Both appends share one connection and one ExecuteAsync call; the callback's true result
        // is discarded because RecordAsync returns only the Task.
        return _gate.ExecuteAsync(intent, async (connection, ct) =>
        {
            // Device, branch and instance ids are read through the same write connection, inside
            // the callback, rather than through _reads.
            OutboxContext context = await ReadContextAsync(
                connection, ownerUserId, now, ct).ConfigureAwait(false);

            // EntityId reuses the event id, because the bypass has no other aggregate to point
            // at.
            await OutboxWriter.AppendAsync(connection, context, new OutboxRow(
                Id: eventId,
                EntityType: "SyncRecovery",
                EntityId: eventId,
                Operation: OutboxOperation.Insert,
                LedgerClass: "audit",
                ParentType: "SyncRecovery",
                ParentId: eventId,
                PayloadJson: payloadJson,
                DependsOn: [],
                Priority: 100), ct).ConfigureAwait(false);

            // The business date comes from a BusinessCalendar built on the same clock. BeforeJson
            // is empty because there is no prior state; AfterJson repeats the outbox payload.
            await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                Id: auditId,
                OccurredAtUnixMs: now,
                BusinessDate: new BusinessCalendar(_clock, "Asia/Baghdad", 120).BusinessDate(),
                AppUserId: ownerUserId,
                DeviceId: context.DeviceId,
                Action: "EmergencyModeUsed",
                Severity: "Critical",
                EntityType: "sync_gate",
                EntityId: null,
                BeforeJson: string.Empty,
                AfterJson: payloadJson,
                AmountImpactMinor: null,
                Note: "sync.recovery_bypassed: selling resumed before the cloud restore."), ct)
                .ConfigureAwait(false);

            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the recovery flag, the last known server sequence and the highest pulled sequence,
    /// in that order, from the single sync_gate row with id 1.
    /// </summary>
    private async Task<(bool, long, long)> ReadExpectationAsync(CancellationToken cancellationToken)
    {
        var connection = _reads.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        var command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = ReadSeqSql;

        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);

        // With no sync_gate row, the result reads as nothing pending, with both sequences 0.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            return (false, 0L, 0L);
        }

        // Column order matches ReadSeqSql; the flag counts as set only when it equals exactly 1.
        return (reader.GetInt64(0) == 1L, reader.GetInt64(1), reader.GetInt64(2));
    }

    /// <summary>
    /// The subquery takes the maximum pulled sequence across all sync_state rows, falling back to 0
    /// when that table is empty.
    /// </summary>
    const string ReadSeqSql = "SELECT recovery_pull_required,\r\n       last_known_server_seq,\r\n       (SELECT COALESCE(MAX(last_pulled_server_seq), 0) FROM sync_state)\r\n  FROM sync_gate WHERE id = 1;";

    /// <summary>
    /// This device's id, branch id, and database-instance id — read through
    /// the same write connection that records the bypass.
    /// </summary>
    private static async Task<OutboxContext> ReadContextAsync(
        SqliteConnection connection, Guid actorUserId, long now, CancellationToken cancellationToken)
    {
        // The command comes from WriteGate on the supplied connection rather than from a new read
        // connection.
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = "SELECT (SELECT id        FROM devices WHERE is_this_device = 1),\r\n       (SELECT branch_id FROM devices WHERE is_this_device = 1),\r\n       db_instance_id\r\n  FROM sync_gate WHERE id = 1;";

        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);

        // A missing row throws here, inside the write callback, so the exception leaves
        // ExecuteAsync before any outbox or audit row is appended.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "sync_gate holds no row; the bypass cannot be recorded.");
        }

        // Ids are stored as byte blobs and decoded as big-endian GUIDs; the device id is kept
        // because it feeds both DeviceId and DeviceWireId.
        Guid deviceId = GuidBigEndian.FromBytes((byte[])reader[0]);

        // Each bypass gets a fresh TxnId; NowUtcMs reuses the caller's timestamp so the context
        // agrees with the payload.
        return new OutboxContext(
            DeviceId: deviceId,
            DeviceWireId: DeviceIdentity.ToWireId(deviceId),
            BranchId: GuidBigEndian.FromBytes((byte[])reader[1]),
            DbInstanceId: GuidBigEndian.FromBytes((byte[])reader[2]),
            TxnId: TxnId.New(),
            NowUtcMs: now,
            ActorUserId: actorUserId);
    }
}

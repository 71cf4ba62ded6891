/*
 * Turns a drawer-kick request into database rows inside one write-gate callback. RecordAsync fixes
 * the audit id, movement id, transaction id and clock instant before the callback, so every row it
 * writes carries the same instant. Inside the callback it reads tenant settings and device
 * identity, derives the business date through FixedInstantClock, then asks IsOpenAsync whether the
 * request's session is Open. Only a yes leads to InsertDrawerOpenMovementAsync and an outbox
 * append, while the audit append runs on every path. Ids are bound as GuidBigEndian byte blobs
 * throughout.
 */
namespace AlsaNor.Data.Sales;

using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;

/// <summary>
/// Records a cash-drawer kick with no sale (أهم مسار 10), as a
/// <see cref="CashMovementType.DrawerOpenNoSale"/> movement.
///
/// Writes through one write-gate call:
///  1. An optional <c>cash_movements</c> row, <c>DrawerOpenNoSale</c>, for the
///     cashier's drawer session — written only when the kick happened while a
///     session is Open. Outside any session, only the audit entry below is
///     written: there is no session for the row to belong to.
///  2. The sync outbox row for that movement — only when the cash movement was
///     written at all.
///  3. An <see cref="AuditAction.EmergencyModeUsed"/> audit entry, Warning
///     severity, ALWAYS — every kick, in or out of a session, leaves a trail;
///     the entry's reason carries <see cref="DrawerKickRequest.NoteAr"/> as-is.
/// </summary>
public sealed class DrawerOpenRecorder : IDrawerOpenRecorder
{
    /// <summary>
    /// Entity type stamped on the audit entry; that entry's entity id is the request's DocumentId,
    /// not the movement id.
    /// </summary>
    public const string EntityType = "cash_drawer";

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public DrawerOpenRecorder(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <inheritdoc />
    public Task RecordAsync(DrawerKickRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.NoteAr, nameof(request));

        // This id becomes the audit entry's id and is also the seed for the movement id derived
        // below, so the movement and the audit entry each get their own id from one draw.
        var id = AlsaNor.Core.Ids.Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        var movementId = SaleContextReader.DerivedId(id, nowUtcMs, "draweropen");
        var txnId = TxnId.New();

        return _gate.ExecuteAsync(
            WriteIntent.On("cash_movements", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
                var (deviceId, branchId, _, dbInstanceId, deviceWireId) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
                // business_date is the clock reading converted with the day
                // cutoff (never the raw UTC timestamp).
                var businessDate = new BusinessCalendar(
                        new FixedInstantClock(nowUtcMs),
                        settings.TimeZoneId,
                        settings.DayCutoffMinutes)
                    .BusinessDate();

                // The drawer row is written only while a session is Open for the
                // cashier; outside that, the audit entry alone is the trail.
                var recordedInTheDrawer = request.CashSessionId is { } sessionId
                    && await IsOpenAsync(connection, sessionId, ct).ConfigureAwait(false);
                if (recordedInTheDrawer)
                {
                    // Inside this branch CashSessionId is known to have a value, because
                    // recordedInTheDrawer can only be true after the pattern match above
                    // succeeded, which is what lets the null-forgiving .Value hold.
                    await InsertDrawerOpenMovementAsync(
                        connection, movementId, branchId, request.CashSessionId!.Value,
                        request.ActingAppUserId, deviceId, nowUtcMs, ct).ConfigureAwait(false);

                    // The outbox context reuses the pre-drawn txnId and instant, and the row is
                    // parented to the CashSession by the session id; its payload mirrors the
                    // inserted row with amount 0 and the business date, and the trailing arguments
                    // follow OutboxRow's constructor order.
                    var context = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, request.ActingAppUserId);
                    await OutboxWriter.AppendAsync(connection, context, new OutboxRow(
                        movementId,
                        "CashMovement",
                        movementId,
                        OutboxOperation.Insert,
                        "money",
                        "CashSession",
                        request.CashSessionId.Value,
                        new CanonicalJsonBuilder()
                            .AddId("cash_movement_id", movementId)
                            .AddId("branch_id", branchId)
                            .AddId("cash_session_id", request.CashSessionId.Value)
                            .Add("movement_type", nameof(CashMovementType.DrawerOpenNoSale))
                            .Add("amount", 0L)
                            .Add("business_date", businessDate)
                            .Build(),
                        [],
                        100), ct).ConfigureAwait(false);
                }

                // Runs on both paths. The note appends the reason, the approver id in D format and
                // the drawer outcome to the Arabic note, so a kick with no open session ends with
                // drawer=no open session). Before and after JSON are empty and there is no amount
                // impact, since the kick moves no cash.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    Id: id,
                    OccurredAtUnixMs: nowUtcMs,
                    BusinessDate: businessDate,
                    AppUserId: request.ActingAppUserId,
                    DeviceId: deviceId,
                    Action: nameof(AuditAction.EmergencyModeUsed),
                    Severity: nameof(AuditSeverity.Warning),
                    EntityType: EntityType,
                    EntityId: request.DocumentId,
                    BeforeJson: string.Empty,
                    AfterJson: string.Empty,
                    AmountImpactMinor: null,
                    Note: $"{request.NoteAr} (reason={request.Reason}, " +
                        $"approved_by={request.ApprovedByAppUserId:D}, " +
                        $"drawer={(recordedInTheDrawer ? nameof(CashMovementType.DrawerOpenNoSale) : "no open session")})"),
                    ct).ConfigureAwait(false);

                // The 0 exists only as the callback's result; RecordAsync hands back the gate's
                // task as a plain Task.
                return 0;
            },
            cancellationToken);
    }

    /// <summary>
    /// Reads the session's status by its big-endian blob id. ExecuteScalarAsync gives null when no
    /// row matches, and the as-cast gives null for a non-text status; both of these, and any status
    /// other than Open, return false.
    /// </summary>
    private static async Task<bool> IsOpenAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Guid cashSessionId,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT status FROM cash_sessions WHERE id = @sessionId;";
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@sessionId", Microsoft.Data.Sqlite.SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(cashSessionId),
        });
        var status = await command.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
        return status is not null
            && status == nameof(CashSessionStatus.Open);
    }

    private static async Task InsertDrawerOpenMovementAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Guid movementId,
        Guid branchId,
        Guid cashSessionId,
        Guid appUserId,
        Guid deviceId,
        long nowUtcMs,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        // Movement type and amount are literals here, matching the DrawerOpenNoSale and 0 pair in
        // the outbox payload; @now fills both occurred_at_utc and created_at_utc with the one
        // instant.
        command.CommandText = """
            INSERT INTO cash_movements
                (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
                 app_user_id, device_id, created_at_utc)
            VALUES
                (@id, @branchId, @sessionId, 'DrawerOpenNoSale', 0, @now, @userId, @deviceId, @now);
            """;
        command.Parameters.Add(Blob("@id", movementId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@sessionId", cashSessionId));
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@userId", appUserId));
        command.Parameters.Add(Blob("@deviceId", deviceId));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds a Guid in the GuidBigEndian byte form, the same form IsOpenAsync uses for the session
    /// lookup.
    /// </summary>
    private static Microsoft.Data.Sqlite.SqliteParameter Blob(string name, Guid id)
        => new(name, Microsoft.Data.Sqlite.SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>
    /// Pins BusinessCalendar to the instant already read in RecordAsync, so the business date comes
    /// from the stored timestamp instead of a second clock read that could land on the other side
    /// of the day cutoff.
    /// </summary>
    private sealed class FixedInstantClock : IClock
    {
        private long ms;

        public FixedInstantClock(long ms)
        {
            this.ms = ms;
        }

        public long UnixMillisecondsUtc() => ms;
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Hr;

/// <summary>
/// Grants a cash advance to an employee, S036.
/// </summary>
/// <remarks>
/// <para>
/// The doctrine: an advance is a <b>PayOut of the petty cash</b>, recorded exactly like a
/// PaidOut expense -- a negative <c>cash_movements</c> row stamped with the session it happened
/// in, so the session still reconciles to zero at closing (§12.4). The movement and the advance
/// row are written in one transaction; either both land or neither does.
/// </para>
/// <para>
/// The grant needs a <b>trading day that is open</b>. An advance with no session to count it
/// against would put cash in an employee's hand that no closing could ever see, and the drawer
/// would not balance. <c>RequireOpenCashSessionAsync</c> enforces that.
/// </para>
/// <para>
/// It <b>syncs</b> -- an advance affects both the drawer and payroll, so Central must see it.
/// It is sent as a money-class cash movement routed to its cash session. S036-S038.
/// </para>
/// </remarks>
public sealed class EmployeeAdvanceService
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public EmployeeAdvanceService(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _clock = clock;
    }

    /// <summary>The outbox entity type for a cash advance.</summary>
    public const string EntityType = "employee_advance";

    /// <summary>
    /// Grants an advance: records it, and takes the cash out of the open drawer, in one
    /// transaction, outboxed and audited.
    /// </summary>
    /// <param name="employeeId">The employee receiving the advance.</param>
    /// <param name="cashSessionId">The open trading day the cash comes from.</param>
    /// <param name="amountMinor">The amount, in the currency's minor units; greater than zero.</param>
    /// <param name="noteAr">The reason, as the owner wrote it. When empty, the drawer movement carries a default reason.</param>
    /// <param name="actingAppUserId">Who is granting it.</param>
    /// <param name="cancellationToken">Cancels before the transaction begins.</param>
    public Task<GrantedAdvance> GrantAsync(
        Guid employeeId,
        Guid cashSessionId,
        long amountMinor,
        string noteAr,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // A null note is refused; an empty one is allowed and handled below.
        ArgumentNullException.ThrowIfNull(noteAr);
        // Zero or negative amounts are rejected before any write; a negative here would turn the
        // PayOut into a pay-in.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amountMinor);

        // All ids and the timestamp are fixed before the gate runs, so a retried delegate writes
        // the same ids and one instant throughout the movement, advance, outbox and audit rows.
        var advanceId = Ids.NewId();
        var movementId = Ids.NewId();
        var messageId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // Every table the delegate writes is declared up front; a new write target must be added
        // to this list too.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "employee_advances", "cash_movements",
                "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                // Permission is checked inside the write gate, before anything is read or written,
                // so a refused actor leaves no rows behind.
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, ct).ConfigureAwait(false);
                var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
                var (deviceId, branchId, _, dbInstanceId, deviceWireId) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // The business date comes from the same captured instant, so it always agrees with
                // occurred_at_utc and respects the tenant's time zone and day cutoff rather than
                // the UTC calendar day.
                var businessCalendar = new BusinessCalendar(
                    new FixedInstantPayrollClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
                var businessDate = businessCalendar.BusinessDate();

                // The session check runs inside the gate, after the branch is read, so the session
                // must be open and belong to this device's branch at the moment of writing, not
                // merely when the caller chose it.
                await SaleContextReader.RequireOpenCashSessionAsync(connection, cashSessionId, branchId, ct).ConfigureAwait(false);

                // An empty note falls back to a default reason for the drawer and payload, while
                // the advance row stores the note exactly as given, empty included.
                var drawerReason = noteAr.Length == 0 ? "سلفة موظف" : noteAr;

                // The cash leaves the drawer exactly as a PaidOut does: a negative movement,
                // stamped with the session. This is what keeps the session balancing.
                var movement = WriteGate.CreateCommand(connection);
                await using (movement.ConfigureAwait(false))
                {
                    movement.CommandText =
                        """
                        INSERT INTO cash_movements
                            (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
                             reference_doc_type, reference_doc_id, reason, app_user_id, device_id,
                             created_at_utc)
                        VALUES
                            (@id, @branch, @session, 'PayOut', @amount, @now,
                             'Manual', @advance, @reason, @user, @device, @now);
                        """;

                    movement.Parameters.Add(Blob("@id", movementId));
                    movement.Parameters.Add(Blob("@branch", branchId));
                    movement.Parameters.Add(Blob("@session", cashSessionId));
                    // The movement stores the negated amount so a PayOut subtracts from the
                    // session total; an amount of 5000 is written here as -5000 while the advance
                    // row keeps 5000.
                    movement.Parameters.Add(new SqliteParameter("@amount", -amountMinor));
                    movement.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    // The movement points back at the advance row, which is inserted next; the
                    // advance in turn references this movement.
                    movement.Parameters.Add(Blob("@advance", advanceId));
                    movement.Parameters.Add(new SqliteParameter("@reason", drawerReason));
                    movement.Parameters.Add(Blob("@user", actingAppUserId));
                    movement.Parameters.Add(Blob("@device", deviceId));

                    await movement.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                var advance = WriteGate.CreateCommand(connection);
                await using (advance.ConfigureAwait(false))
                {
                    advance.CommandText =
                        """
                        INSERT INTO employee_advances
                            (id, branch_id, employee_id, cash_session_id, cash_movement_id, amount,
                             note_ar, occurred_at_utc, business_date, granted_by_user_id, device_id,
                             created_at_utc)
                        VALUES
                            (@id, @branch, @employee, @session, @movement, @amount,
                             @note, @now, @date, @user, @device, @now);
                        """;

                    advance.Parameters.Add(Blob("@id", advanceId));
                    advance.Parameters.Add(Blob("@branch", branchId));
                    advance.Parameters.Add(Blob("@employee", employeeId));
                    advance.Parameters.Add(Blob("@session", cashSessionId));
                    advance.Parameters.Add(Blob("@movement", movementId));
                    // The advance row keeps the positive amount; the drawer sign lives only on the
                    // movement, so readers of this table need not negate it.
                    advance.Parameters.Add(new SqliteParameter("@amount", amountMinor));
                    advance.Parameters.Add(new SqliteParameter("@note", noteAr));
                    advance.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    advance.Parameters.Add(new SqliteParameter("@date", businessDate));
                    advance.Parameters.Add(Blob("@user", actingAppUserId));
                    advance.Parameters.Add(Blob("@device", deviceId));

                    await advance.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // The payload carries the negative amount and the default-substituted note, so
                // Central sees the drawer movement as it was written, keyed to the advance through
                // ref_id.
                var payload = new CanonicalJsonBuilder()
                    .AddId("employee_advance_id", advanceId)
                    .AddId("cash_movement_id", movementId)
                    .AddId("branch_id", branchId)
                    .AddId("cash_session_id", cashSessionId)
                    .AddId("employee_id", employeeId)
                    .Add("movement_type", "PayOut")
                    .Add("amount", -amountMinor)
                    .Add("business_date", businessDate)
                    .Add("note", drawerReason)
                    .AddId("granted_by_user_id", actingAppUserId)
                    .Add("ref_type", "Manual")
                    .AddId("ref_id", advanceId)
                    .Build();

                // The outbox row and everything above share this connection inside the gate, so
                // the message exists only if both inserts succeed.
                var context = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, actingAppUserId);
                await OutboxWriter.AppendAsync(
                    connection,
                    context,
                    new OutboxRow(
                        Id: messageId,
                        EntityType: "CashMovement",
                        EntityId: movementId,
                        Operation: OutboxOperation.Insert,
                        LedgerClass: "money",
                        ParentType: "CashSession",
                        ParentId: cashSessionId,
                        PayloadJson: payload,
                        DependsOn: Array.Empty<Guid>(),
                        Priority: 100),
                    ct).ConfigureAwait(false);

                await AuditLogWriter.AppendAsync(
                    connection,
                    new Core.Audit.AuditEntry(
                        Id: SaleContextReader.DerivedId(advanceId, nowUtcMs, "advance-audit"),
                        OccurredAtUnixMs: nowUtcMs,
                        BusinessDate: businessDate,
                        AppUserId: actingAppUserId,
                        DeviceId: deviceId,
                        Action: AuditAction.EmergencyModeUsed,
                        Severity: AuditSeverity.Warning,
                        EntityType: EntityType,
                        EntityId: advanceId,
                        BeforeJson: string.Empty,
                        AfterJson: payload,
                        AmountImpactMinor: -amountMinor,
                        Note: FormattableString.Invariant($"Employee advance granted: {amountMinor} milli to {employeeId:D}.")),
                    ct).ConfigureAwait(false);

                return new GrantedAdvance(advanceId, movementId, amountMinor);
            },
            cancellationToken);
    }

    /// <summary>A <see cref="SqliteParameter"/> for a UUID, always the storage layout.</summary>
    private static SqliteParameter Blob(string name, Guid value)
        => new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };
}

/// <summary>The result of granting an advance.</summary>
public sealed record GrantedAdvance(Guid AdvanceId, Guid CashMovementId, long AmountMinor);

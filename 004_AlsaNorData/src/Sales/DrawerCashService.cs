using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Records cash that enters or leaves the drawer outside a sale (a pay-in, a hand-over, a bank
/// drop): one signed <c>cash_movements</c> row in the open session, its outbox row and a Warning
/// audit entry, in one write. A movement is never edited; it is corrected by an opposite one.
/// </summary>
public sealed class DrawerCashService
{
    public const string EntityType = "cash_movement";

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public DrawerCashService(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>The Arabic name of a kind of drawer movement.</summary>
    public static string LabelAr(DrawerCashKind kind) => kind switch
    {
        DrawerCashKind.PayIn => "إيداع في الدرج",
        DrawerCashKind.Handover => "تسليم نقد",
        DrawerCashKind.BankDrop => "إيداع في المصرف",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Every drawer cash kind must name its label."),
    };

    /// <summary>Records the movement in the open session.</summary>
    /// <exception cref="CashSessionNotOpenException">The session is missing or closed.</exception>
    public Task<RecordedDrawerCash> RecordAsync(DrawerCashRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(request.AmountMinor, nameof(request));
        ArgumentException.ThrowIfNullOrWhiteSpace(request.NoteAr, nameof(request));
        Guid movementId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        long signed = request.IsInflow ? request.AmountMinor : checked(-request.AmountMinor);
        string movementType = request.Kind.ToString();

        return _gate.ExecuteAsync(
            WriteIntent.On("cash_movements", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
                (Guid deviceId, Guid branchId, _, Guid dbInstanceId, string deviceWireId) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
                await SaleContextReader.RequireOpenCashSessionAsync(connection, request.CashSessionId, branchId, ct).ConfigureAwait(false);
                string businessDate = new BusinessCalendar(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes)
                    .BusinessDate();

                await using (SqliteCommand command = WriteGate.CreateCommand(connection))
                {
                    command.CommandText = """
                        INSERT INTO cash_movements
                            (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
                             reference_doc_type, reason, app_user_id, device_id, created_at_utc)
                        VALUES (@id, @branch, @session, @type, @amount, @now, 'Manual', @reason, @user, @device, @now);
                        """;
                    command.Parameters.Add(Blob("@id", movementId));
                    command.Parameters.Add(Blob("@branch", branchId));
                    command.Parameters.Add(Blob("@session", request.CashSessionId));
                    command.Parameters.Add(new SqliteParameter("@type", movementType));
                    command.Parameters.Add(new SqliteParameter("@amount", signed));
                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    command.Parameters.Add(new SqliteParameter("@reason", request.NoteAr.Trim()));
                    command.Parameters.Add(Blob("@user", request.AppUserId));
                    command.Parameters.Add(Blob("@device", deviceId));
                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                string payload = new CanonicalJsonBuilder()
                    .AddId("cash_movement_id", movementId)
                    .AddId("branch_id", branchId)
                    .AddId("cash_session_id", request.CashSessionId)
                    .Add("movement_type", movementType)
                    .Add("amount", signed)
                    .Add("business_date", businessDate)
                    .Add("note", request.NoteAr.Trim())
                    .AddId("app_user_id", request.AppUserId)
                    .AddId("approved_by_user_id", request.ApprovedByUserId)
                    .Add("ref_type", "Manual")
                    .Build();
                OutboxContext outbox = new(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, request.AppUserId);
                await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                    movementId, "CashMovement", movementId, OutboxOperation.Insert, "money", "CashSession", request.CashSessionId,
                    payload, [], 100), ct).ConfigureAwait(false);

                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    Id: SaleContextReader.DerivedId(movementId, nowUtcMs, "drawer-cash-audit"),
                    OccurredAtUnixMs: nowUtcMs,
                    BusinessDate: businessDate,
                    AppUserId: request.AppUserId,
                    DeviceId: deviceId,
                    Action: nameof(AuditAction.EmergencyModeUsed),
                    Severity: nameof(AuditSeverity.Warning),
                    EntityType: EntityType,
                    EntityId: movementId,
                    BeforeJson: string.Empty,
                    AfterJson: payload,
                    AmountImpactMinor: signed,
                    Note: string.Create(CultureInfo.InvariantCulture,
                        $"Drawer {movementType}: {signed} milli, approved_by={request.ApprovedByUserId:D}.")), ct).ConfigureAwait(false);

                return new RecordedDrawerCash(movementId, signed);
            },
            cancellationToken);
    }

    private static SqliteParameter Blob(string name, Guid id) => new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>Pins the business date to the instant the movement is stamped with.</summary>
    private sealed class FixedInstantClock : IClock
    {
        private readonly long _ms;

        public FixedInstantClock(long ms) => _ms = ms;

        public long UnixMillisecondsUtc() => _ms;
    }
}

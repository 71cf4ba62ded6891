using Microsoft.Data.Sqlite;
using System.Collections.Frozen;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One signed stock correction. <see cref="QtyDelta"/> positive adds units back onto the
/// batch, negative removes them; it is expressed in base units, the
/// same convention <see cref="StockMovementWriter"/> uses.
///
/// <para><see cref="ReasonCode"/> is mandatory and validated against
/// <see cref="StockCorrectionReasons.All"/> before anything else runs, because
/// <c>stock_movements.reason_code</c> has no CHECK and a correction posted blank is
/// unauditable. <see cref="Notes"/> stays free-form for the detail the fixed
/// vocabulary is meant to replace, not to exclude.</para>
///
/// <para><see cref="ApprovedByUserId"/> is nullable and deliberately unguarded
/// here. The service records what it is handed and owns neither the role policy nor the
/// signature flow; the caller applies that before constructing this.</para>
/// </summary>
public sealed record StockCorrectionRequest(
    Guid ItemBatchId,
    long QtyDelta,
    string ReasonCode,
    string? Notes,
    Guid AppUserId,
    Guid? ApprovedByUserId);

/// <summary>
/// The fixed vocabulary for <see cref="StockCorrectionRequest.ReasonCode"/>, kept in code
/// rather than in a table: a table a settings editor may edit would silently invalidate
/// every correction already posted.
///
/// <para>Codes travel as stable identifiers. Arabic is a display concern, so
/// <see cref="ArabicFor"/> is the single place the wording lives.</para>
/// </summary>
public static class StockCorrectionReasons
{
    public const string Damage = "Damage";
    public const string Theft = "Theft";
    public const string Miscount = "Miscount";
    public const string Expiry = "Expiry";
    public const string Recall = "Recall";
    public const string Correction = "Correction";

    /// <summary>Reason codes in the order the correction screen lists them.</summary>
    public static IReadOnlyList<string> Ordered { get; } = new[] { Miscount, Damage, Expiry, Recall, Theft, Correction };

    /// <summary>
    /// Lookup is ordinal, so "damage" or " Damage" is rejected rather than normalised.
    /// </summary>
    public static IReadOnlySet<string> All { get; } = Ordered.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// An unknown code falls through and is shown as the code itself instead of throwing.
    /// </summary>
    public static string ArabicFor(string code) => code switch
    {
        Miscount => "خطأ في العدّ",
        Damage => "تلف",
        Expiry => "انتهاء صلاحية",
        Recall => "سحب من السوق",
        Theft => "سرقة/فقدان",
        Correction => "تصحيح إدخال سابق",
        _ => code,
    };
}

/// <summary>Raised before anything is posted, so no partial correction rows exist.</summary>
public sealed class InvalidStockCorrectionReasonException : ArgumentException
{
    /// <summary>
    /// The message lists every valid code in screen order so the rejected value can be compared
    /// directly.
    /// </summary>
    public InvalidStockCorrectionReasonException(string value)
        : base(FormattableString.Invariant(
            $"'{value}' is not a stock correction reason. stock_movements.reason_code carries no CHECK, so this list is the only enforcement there is: {string.Join(", ", StockCorrectionReasons.Ordered)}."),
            nameof(StockCorrectionRequest.ReasonCode))
    {
        Value = value;
    }

    public string Value { get; }

    public string ArabicMessage => FormattableString.Invariant(
        $"اختر سبب التصحيح. لا يُسجَّل أي تعديل على الرصيد بدون سبب مكتوب.");
}

/// <summary>
/// Signed stock corrections.
///
/// <para><b>MONEY.</b> A correction moves a balance, so it writes <c>stock_movements</c> and
/// the <c>item_batches</c> balance, audits with severity <c>Warning</c>,
/// and emits a <c>money</c> outbox row.</para>
/// </summary>
public sealed class StockCorrectionService
{
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly Core.Time.IClock _clock;

    public StockCorrectionService(IMainDbWriteGate gate, IMainDbConnectionSource connections, Core.Time.IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// All validation throws here, before the write gate is entered, so a rejected request never
    /// touches the database.
    /// </summary>
    public Task<Guid> CorrectAsync(StockCorrectionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Null, empty and whitespace reasons fail here with ArgumentException before the
        // vocabulary check.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ReasonCode, nameof(request));

        if (!StockCorrectionReasons.All.Contains(request.ReasonCode))
        {
            throw new InvalidStockCorrectionReasonException(request.ReasonCode);
        }

        // Zero is refused here, not left to the CHECK, so it fails before a sequence number is
        // drawn.
        if (request.QtyDelta == 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request), request.QtyDelta, "A correction of zero units corrects nothing; stock_movements carries CHECK (qty_delta <> 0) as well.");
        }

        // Ids and the timestamp are fixed outside the gate so the movement, outbox row and audit
        // entry all share one movement id, transaction id and instant.
        var movementId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        // The intent must name every table the core writes; adding a write in CorrectCoreAsync
        // means adding its table here.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "stock_movements", "item_batches", "number_sequences",
                "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            (connection, ct) => CorrectCoreAsync(connection, request, movementId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<Guid> CorrectCoreAsync(
        SqliteConnection connection,
        StockCorrectionRequest request,
        Guid movementId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        var (deviceId, branchId, _, dbInstanceId, deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // The business date is computed from the same captured instant, so a correction posted
        // across the day cutoff lands on one consistent date.
        var businessDate = new BusinessCalendar(
                new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes)
            .BusinessDate();

        // A missing batch throws here, before a sequence number is allocated or any row is
        // written.
        var (itemId, unitCostMilli) = await ReadBatchAsync(connection, request.ItemBatchId, ct).ConfigureAwait(false);

        // The sign alone picks the movement type: +5 gives AdjustmentIn, -5 gives AdjustmentOut;
        // QtyDelta is never zero by this point.
        var movementType = request.QtyDelta > 0 ? "AdjustmentIn" : "AdjustmentOut";
        var seq = await NumberSequenceAllocator
            .NextValueAsync(connection, NumberSequences.DeviceSeqStockMovements, string.Empty, nowUtcMs, ct)
            .ConfigureAwait(false);

        // The movement serves as its own reference line, so RefLineId equals movementId and RefId
        // stays null.
        await StockMovementWriter.ApplyAsync(connection, new MovementRequest(
            movementId, branchId, movementType, itemId, request.ItemBatchId,
            request.QtyDelta, unitCostMilli, 0,
            SourceDocType: "Adjustment", SourceDocId: null, SourceDocLineId: movementId,
            ReasonCode: request.ReasonCode, Notes: request.Notes ?? string.Empty,
            AppUserId: request.AppUserId, ApprovedByUserId: request.ApprovedByUserId,
            DeviceId: deviceId, DeviceSequence: seq, OccurredAtUtc: nowUtcMs,
            BusinessDate: businessDate, MovementRole: "Main"), ct).ConfigureAwait(false);

        // The outbox row carries the txnId fixed before the gate, tying it to this one write.
        var outbox = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, request.AppUserId);
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            Id: movementId,
            EntityType: "StockMovement",
            EntityId: movementId,
            Operation: OutboxOperation.Insert,
            LedgerClass: "money",
            ParentType: "StockMovement",
            ParentId: movementId,
            PayloadJson: new CanonicalJsonBuilder()
                .AddId("movement_id", movementId)
                .AddId("branch_id", branchId)
                .AddId("item_batch_id", request.ItemBatchId)
                .AddId("item_id", itemId)
                .Add("qty_delta", request.QtyDelta)
                .Add("unit_cost", unitCostMilli)
                .Add("reason", request.ReasonCode)
                .Add("note", request.Notes)
                .Add("movement_type", movementType)
                .Add("ref_type", "Adjustment")
                .AddId("ref_line_id", movementId)
                .Add("business_date", businessDate)
                .AddId("approved_by_user_id", request.ApprovedByUserId)
                .Build(),
            DependsOn: [request.ItemBatchId],
            Priority: 100), ct).ConfigureAwait(false);

        // The audit id is derived from the movement id and instant, so the same movement and time
        // always yield the same audit id.
        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
            Id: SaleContextReader.DerivedId(movementId, nowUtcMs, "audit"),
            OccurredAtUnixMs: nowUtcMs,
            BusinessDate: businessDate,
            AppUserId: request.AppUserId,
            DeviceId: deviceId,
            Action: "StockAdjusted",
            Severity: "Warning",
            EntityType: "item_batch",
            EntityId: request.ItemBatchId,
            BeforeJson: string.Empty,
            AfterJson: string.Empty,
            AmountImpactMinor: checked(request.QtyDelta * unitCostMilli),
            Note: FormattableString.Invariant($"Corrected batch {request.ItemBatchId} by {request.QtyDelta} base unit(s), reason {request.ReasonCode}.")), ct).ConfigureAwait(false);

        return movementId;
    }

    /// <summary>
    /// Returns the batch's item id and unit cost in milli-units, or throws ArgumentException when
    /// the batch does not exist.
    /// </summary>
    private static async Task<(Guid ItemId, long UnitCostMilli)> ReadBatchAsync(
        SqliteConnection connection, Guid itemBatchId, CancellationToken cancellationToken)
    {
        var balance = await BatchCostReader.TryReadAsync(connection, itemBatchId, cancellationToken).ConfigureAwait(false)
                      ?? throw new ArgumentException(
                          FormattableString.Invariant($"Batch {itemBatchId} does not exist; there is no balance to correct."),
                          nameof(itemBatchId));
        return balance;
    }

    /// <summary>
    /// Freezes the calendar at the instant captured before the gate, so the business date cannot
    /// drift from nowUtcMs.
    /// </summary>
    private sealed class FixedInstantClock(long ms) : Core.Time.IClock
    {
        public long UnixMillisecondsUtc() => ms;
    }
}

/// <summary>One location's due-for-count entry.</summary>
public sealed record StockCountDue(
    string LocationCode,
    int BatchCount,
    long ValueOnHandMilli,
    long UnitsMovedRecently,
    int? DaysSinceLastCounted,
    long Priority);

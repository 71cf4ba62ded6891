using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Sync;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Core.Time;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// Item-batch persistence:
/// <list type="bullet">
/// <item>reads — the allocation candidates (ordered
/// <c>nearest-expiry-first, then FIFO</c>), one lot's live on-hand,
/// the branch's shelves and its correctable lots.</item>
/// <item>writes — a received batch with its <c>PurchaseIn</c>
/// movement and master outbox row, and a batch's shelf location.
/// Writes run as delegates of the write gate.</item>
/// </list>
/// </summary>
public sealed class ItemBatchStore
{
    // The distinct, non-blank shelf labels of this branch's lots of one item
    // that still hold stock.
    internal const string ShelvesSql =
        "SELECT DISTINCT b.location_code\n" +
        "  FROM item_batches b\n" +
        " WHERE b.branch_id = @branchId\n" +
        "   AND b.item_id = @itemId\n" +
        "   AND b.is_deleted = 0\n" +
        "   AND b.status = 'Active'\n" +
        "   AND b.qty_on_hand_base > 0\n" +
        "   AND b.location_code <> ''\n" +
        " ORDER BY b.location_code ASC;";

    // The lots of one item that can be corrected, EMPTY ones INCLUDED
    // (status Depleted).
    private const string CorrectableSql =
        "SELECT b.id, b.item_id, b.batch_no, b.expiry_date, b.status, b.qty_on_hand_base,\n" +
        "       b.purchase_price\n" +
        "  FROM item_batches b\n" +
        " WHERE b.branch_id = @branchId\n" +
        "   AND b.item_id = @itemId\n" +
        "   AND b.is_deleted = 0\n" +
        "   AND b.status IN ('Active','Depleted')\n" +
        " ORDER BY b.expiry_date ASC, b.received_at_utc ASC, b.id ASC;";

    // THIS BRANCH's own active lots of one item with stock on hand.
    private const string CandidatesSql =
        "SELECT b.id, b.item_id, b.batch_no, b.expiry_date, b.qty_on_hand_base, b.received_at_utc,\n" +
        "       b.purchase_price, b.sale_price, b.pack_sale_price, b.location_code\n" +
        "  FROM item_batches b\n" +
        " WHERE b.branch_id = @branchId\n" +
        "   AND b.item_id = @itemId\n" +
        "   AND b.is_deleted = 0\n" +
        "   AND b.status = 'Active'\n" +
        "   AND b.qty_on_hand_base > 0\n" +
        " ORDER BY b.expiry_date ASC, b.received_at_utc ASC, b.id ASC;";

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public ItemBatchStore(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    // Caller-connection overload: the caller supplies an <b>OPEN</b>
    // connection.
    public static async Task<IReadOnlyList<BatchSnapshot>> ReadAllocationCandidatesAsync(
        SqliteConnection connection,
        Guid branchId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The command comes from WriteGate.CreateCommand on the caller's connection, so it can run
        // inside a gated write as well as on a plain read.
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = CandidatesSql;
        command.Parameters.Add(new SqliteParameter("@branchId", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(branchId),
        });
        command.Parameters.Add(new SqliteParameter("@itemId", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(itemId),
        });

        var snapshots = new List<BatchSnapshot>();
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column order must match CandidatesSql's SELECT list: prices are read as Int64 and
            // location_code as a string.
            snapshots.Add(new BatchSnapshot(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                GuidBigEndian.FromBytes((byte[])reader[1]),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetInt64(6),
                reader.GetInt64(7),
                reader.GetInt64(8),
                reader.GetString(9)));
        }

        return snapshots;
    }

    // Owning overload: opens a gated read connection, delegates to the
    // caller-connection overload above, disposes.
    public async Task<IReadOnlyList<BatchSnapshot>> ReadAllocationCandidatesAsync(
        Guid branchId,
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        // The connection is disposed when this method returns; the list is fully read before then.
        await using SqliteConnection connection = _connections.OpenRead();
        return await ReadAllocationCandidatesAsync(connection, branchId, itemId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one lot's on-hand by id alone, with no branch, status or deletion filter.
    /// </summary>
    public async Task<long> ReadOnHandAsync(
        Guid itemBatchId,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT qty_on_hand_base FROM item_batches WHERE id = @id;";
        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(itemBatchId),
        });

        object? scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A batch id with no row reads as 0 on hand, the same as an emptied lot.
        return scalar is null ? 0 : (long)scalar;
    }

    /// <summary>
    /// Builds the business date for an instant from the tenant's time zone and day cutoff; the
    /// fixed clock makes the calendar see exactly the instant passed in.
    /// </summary>
    private static async Task<string> BusinessDateAsync(
        SqliteConnection connection,
        long nowUtcMs,
        CancellationToken ct)
    {
        TenantSettings tenant = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        return new BusinessCalendar(
            new FixedInstant(nowUtcMs), tenant.TimeZoneId, tenant.DayCutoffMinutes).BusinessDate();
    }

    // Sets a batch's shelf location (a plain string, never a movement).
    // Gated + audited; false when the batch is missing or not updated.
    public Task<bool> SetLocationAsync(
        Guid itemBatchId,
        string locationCode,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(locationCode);
        // Only the trimmed label is stored and compared, so surrounding spaces never create a
        // second shelf label.
        string trimmed = locationCode.Trim();
        // The audit id is made once per call, outside the delegate.
        Guid auditId = Ids.NewId();
        return _gate.ExecuteAsync(
            WriteIntent.On("item_batches", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                // One timestamp serves the row's updated_at_utc, the audit OccurredAtUtc and the
                // business date, so all three describe the same instant.
                long now = _clock.UnixMillisecondsUtc();
                string old;
                await using (SqliteCommand read = WriteGate.CreateCommand(connection))
                {
                    read.CommandText =
                        "SELECT location_code FROM item_batches\n" +
                        " WHERE id = @id AND is_deleted = 0;";
                    read.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob)
                    {
                        Value = GuidBigEndian.ToBytes(itemBatchId),
                    });
                    // A missing or deleted batch yields no scalar and the call returns false.
                    object? cur = await read.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    if (cur is null)
                    {
                        return false;
                    }
                    old = (string)cur;
                }
                // An unchanged location, compared ordinally after trimming, returns true without
                // touching the row or writing an audit entry; "A1 " against stored "A1" counts as
                // unchanged.
                if (string.Equals(old, trimmed, StringComparison.Ordinal))
                {
                    return true;
                }

                await using (SqliteCommand update = WriteGate.CreateCommand(connection))
                {
                    update.CommandText =
                        "UPDATE item_batches\n" +
                        "   SET location_code = @location,\n" +
                        "       updated_at_utc = @now, row_version = row_version + 1\n" +
                        " WHERE id = @id AND is_deleted = 0;";
                    update.Parameters.Add(new SqliteParameter("@location", trimmed));
                    update.Parameters.Add(new SqliteParameter("@now", now));
                    update.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob)
                    {
                        Value = GuidBigEndian.ToBytes(itemBatchId),
                    });
                    // Anything other than exactly one updated row is reported as false, and no
                    // audit entry is written for it.
                    if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                    {
                        return false;
                    }
                }
                // The audit entry takes its branch from this device's identity, not from the batch
                // row.
                var device = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
                await AuditLogWriter.AppendAsync(connection, new AlsaNor.Core.Audit.AuditEntry(
                    Id: auditId,
                    OccurredAtUnixMs: now,
                    BusinessDate: await BusinessDateAsync(connection, now, ct).ConfigureAwait(false),
                    AppUserId: actingAppUserId,
                    DeviceId: device.Item1,
                    Action: "StockAdjusted",
                    Severity: "Info",
                    EntityType: "item_batches",
                    EntityId: itemBatchId,
                    BeforeJson: "{\"location_code\":\"" + old + "\"}",
                    AfterJson: "{\"location_code\":\"" + trimmed + "\"}",
                    AmountImpactMinor: null,
                    Note: "batch location corrected"), ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Returns an empty list when no stocked active lot of the item has a shelf label.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadShelvesAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        // Shelves are limited to this device's own branch, read from the same connection.
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = ShelvesSql;
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@itemId", itemId));
        var shelves = new List<string>();
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            shelves.Add(reader.GetString(0));
        }
        return shelves;
    }

    /// <summary>
    /// Lists this branch's lots of one item, emptied ones included, nearest expiry first, with
    /// received time and id breaking ties.
    /// </summary>
    public async Task<IReadOnlyList<CorrectableBatch>> ReadCorrectableBatchesAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = CorrectableSql;
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@itemId", itemId));
        var rows = new List<CorrectableBatch>();
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column order must match CorrectableSql: status comes before quantity, and purchase
            // price is last.
            rows.Add(new CorrectableBatch(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                GuidBigEndian.FromBytes((byte[])reader[1]),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt64(5),
                reader.GetInt64(6)));
        }
        return rows;
    }

    public Task<Guid> ReceiveAsync(
        NewBatch batch,
        OutboxContext context,
        Guid appUserId,
        string businessDate,
        CancellationToken cancellationToken = default)
    {
        // WithActor runs before the null check on context, so a null context would fail there
        // rather than at the ThrowIfNull below.
        context = context.WithActor(appUserId);
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(context);
        // A receipt must add at least one base unit; zero or negative quantities are refused
        // before any write is queued.
        ArgumentOutOfRangeException.ThrowIfLessThan(batch.QtyBase, 1L);

        // Both ids are made before the gate runs, so the returned batch id, the movement's
        // ItemBatchId and the outbox event id all agree.
        Guid batchId = Ids.NewId();
        Guid movementId = Ids.NewId();
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "item_batches", "stock_movements", "number_sequences",
                "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                // The row is inserted with qty_on_hand_base 0 and qty_received_base set; the
                // PurchaseIn movement written below is what raises on-hand, so inserting the
                // quantity here as well would count the receipt twice.
                await using (SqliteCommand insert = WriteGate.CreateCommand(connection))
                {
                    insert.CommandText =
                        "INSERT INTO item_batches\n" +
                        "    (id, branch_id, item_id, batch_no, expiry_date, purchase_price, sale_price,\n" +
                        "     pack_sale_price, units_per_pack_snapshot, qty_received_base, qty_on_hand_base,\n" +
                        "     received_at_utc, created_at_utc, updated_at_utc)\n" +
                        "VALUES\n" +
                        "    (@id, @branchId, @itemId, @batchNo, @expiry, @purchase, @sale,\n" +
                        "     @packSale, @unitsPerPack, @qty, 0, @now, @now, @now);";
                    insert.Parameters.Add(Blob("@id", batchId));
                    insert.Parameters.Add(Blob("@branchId", context.BranchId));
                    insert.Parameters.Add(Blob("@itemId", batch.ItemId));
                    insert.Parameters.Add(new SqliteParameter("@batchNo", batch.BatchNo));
                    insert.Parameters.Add(new SqliteParameter("@expiry", batch.ExpiryDate));
                    insert.Parameters.Add(new SqliteParameter("@purchase", batch.PurchasePriceMilli));
                    insert.Parameters.Add(new SqliteParameter("@sale", batch.SalePriceMilli));
                    insert.Parameters.Add(new SqliteParameter("@packSale", batch.PackSalePriceMilli));
                    insert.Parameters.Add(new SqliteParameter("@unitsPerPack", batch.UnitsPerPackSnapshot));
                    insert.Parameters.Add(new SqliteParameter("@qty", batch.QtyBase));
                    insert.Parameters.Add(new SqliteParameter("@now", context.NowUtcMs));
                    await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // The sequence number is taken inside the same gated delegate as the movement it
                // numbers, so each stock movement on this device gets its own LocalSeq.
                long seq = await NumberSequenceAllocator.NextValueAsync(
                    connection, NumberSequences.DeviceSeqStockMovements, periodKey: string.Empty,
                    nowUtcMs: context.NowUtcMs, ct).ConfigureAwait(false);
                await StockMovementWriter.ApplyAsync(connection, new MovementRequest(
                    MovementId: movementId,
                    BranchId: context.BranchId,
                    MovementType: "PurchaseIn",
                    ItemId: batch.ItemId,
                    ItemBatchId: batchId,
                    QtyDelta: batch.QtyBase,
                    UnitCostMilli: batch.PurchasePriceMilli,
                    UnitPriceMilli: 0,
                    SourceDocType: "PurchaseInvoice",
                    SourceDocId: null,
                    SourceDocLineId: movementId,
                    ReasonCode: string.Empty,
                    Notes: string.Empty,
                    AppUserId: appUserId,
                    null,
                    context.DeviceId,
                    DeviceSequence: seq,
                    OccurredAtUtc: context.NowUtcMs,
                    BusinessDate: businessDate,
                    MovementRole: "Main"), ct).ConfigureAwait(false);

                // The payload carries the received quantity and the receive time, not the live
                // on-hand, so its values stay fixed for this batch.
                var payload = new CanonicalJsonBuilder()
                    .AddId("batch_id", batchId)
                    .AddId("branch_id", context.BranchId)
                    .AddId("item_id", batch.ItemId)
                    .Add("batch_no", batch.BatchNo)
                    .Add("expiry_date", batch.ExpiryDate)
                    .Add("purchase_price", batch.PurchasePriceMilli)
                    .Add("sale_price", batch.SalePriceMilli)
                    .Add("pack_sale_price", batch.PackSalePriceMilli)
                    .Add("qty_received_base", batch.QtyBase)
                    .Add("units_per_pack_snapshot", (long)batch.UnitsPerPackSnapshot)
                    .Add("received_at_utc", context.NowUtcMs)
                    .Build();
                // The outbox event id is the batch id itself, so one received batch maps to
                // exactly one master Upsert event.
                await OutboxWriter.AppendAsync(
                    connection,
                    context,
                    new OutboxRow(
                        Id: batchId,
                        EntityType: "ItemBatch",
                        EntityId: batchId,
                        Operation: OutboxOperation.Insert,
                        LedgerClass: "master",
                        ParentType: "ItemBatch",
                        ParentId: batchId,
                        PayloadJson: payload,
                        DependsOn: Array.Empty<Guid>(),
                        Priority: 100),
                    ct).ConfigureAwait(false);

                return batchId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Every Guid key is stored as a big-endian blob; reads and writes must use the same
    /// GuidBigEndian conversion or lookups will miss.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>
    /// A clock frozen at one instant, so BusinessCalendar reads the same time the write used.
    /// </summary>
    private sealed class FixedInstant : IClock
    {
        private readonly long _unixMs;

        public FixedInstant(long unixMs) => _unixMs = unixMs;

        public long UnixMillisecondsUtc() => _unixMs;
    }
}

/*
 * Records a return of stock to a supplier in the main database. The public entry point checks the
 * request, fixes the ids and the clock instant, and hands one delegate to the write gate. Inside
 * it, the delegate numbers the return, inserts a Draft header, then for each line reduces the
 * batch, writes a stock movement and inserts the line. It then posts the header with the summed
 * total. Last, it queues outbox rows for the header, each line and each movement, adds an audit
 * entry and returns the id, number and total.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Purchasing;

/// <summary>
/// Returns stock to a supplier: posts the return document with its lines and moves each batch out
/// of stock. The return is settled by credit note, by replacement or by cash, or it is left pending.
/// </summary>
public sealed class SupplierReturnService
{
    /// <summary>
    /// Writes the header, its lines and one outward stock movement per line in a single write.
    /// Nothing is written unless every batch involved still holds the quantity being returned.
    /// Every row goes to the outbox under the <c>money</c> policy.
    /// </summary>
    public Task<SupplierReturnResult> ReturnAsync(
        SupplierReturnRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request fails here, before any id is drawn, the clock is read or the gate is
        // entered.
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs outside the gate, so a malformed request is rejected without opening a
        // write.
        Validate(request);

        // The id, transaction id and instant are captured once outside the lambda, so the delegate
        // works only with these fixed values.
        Guid supplierReturnId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        // The intent lists the three return tables and item_batches, plus the tables behind the
        // sequence allocator, the outbox writer and the audit writer that the delegate calls.
        var intent = WriteIntent.On(
            "supplier_returns", "supplier_return_lines", "stock_movements", "item_batches",
            "number_sequences", "outbox_messages", "sync_gate",
            "audit_log", "audit_chain");

        // The task returned here is the gate's, so any exception thrown inside ReturnCoreAsync
        // reaches the caller through it.
        return _gate.ExecuteAsync(
            intent,
            (connection, ct) => ReturnCoreAsync(connection, request, supplierReturnId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    /// <summary>
    /// The same movement type goes into the stock_movements row and into the StockMovement outbox
    /// payload, so both carry the same value.
    /// </summary>
    private const string SupplierReturnMovementType = "ReturnToSupplier";

    // WHERE qty + delta >= 0: the rows == 1 check below turns a batch that no longer holds
    // the quantity into an error rather than a negative balance.
    private const string GuardedUpdateSql = """
        UPDATE item_batches
           SET qty_on_hand_base          = qty_on_hand_base + @delta,
               is_negative               = CASE WHEN qty_on_hand_base + @delta < 0 THEN 1 ELSE 0 END,
               status                    = CASE
                                             WHEN status NOT IN ('Active','Depleted') THEN status
                                             WHEN qty_on_hand_base + @delta <= 0      THEN 'Depleted'
                                             ELSE 'Active'
                                           END,
               row_version               = row_version + 1,
               balance_recomputed_at_utc = @now,
               updated_at_utc            = @now
         WHERE id = @batchId
           AND qty_on_hand_base + @delta >= 0;
        """;

    /// <summary>
    /// Request values are compared with Array.IndexOf, which uses ordinary string equality.
    /// Matching is therefore exact and case-sensitive, and "expiry" is rejected.
    /// </summary>
    private static readonly string[] Reasons =
        ["Expiry", "NearExpiry", "Damage", "Recall", "WrongItem", "Overstock", "Other"];

    private static readonly string[] SettlementTypes =
        ["CreditNote", "Replacement", "Cash", "Pending"];

    /// <summary>
    /// _gate carries the write; _clock is read once per return to get the instant used for every
    /// timestamp in it.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public SupplierReturnService(
        IMainDbWriteGate gate,
        IMainDbConnectionSource connections,
        IClock clock)
    {
        // Each dependency is checked as the service is built, so a missing one fails here and not
        // on the first return.
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    private static void Validate(SupplierReturnRequest request)
    {
        // An empty return is rejected outright. Otherwise it would post a header with a total of
        // zero and no movements.
        if (request.Lines.Count == 0)
        {
            throw new ArgumentException("A supplier return must have at least one line.", nameof(request));
        }

        if (Array.IndexOf(Reasons, request.Reason) < 0)
        {
            // The exception is given the field name, the rejected value and the full allowed list.
            throw new InvalidSupplierReturnFieldException("reason", request.Reason, Reasons);
        }

        if (Array.IndexOf(SettlementTypes, request.SettlementType) < 0)
        {
            throw new InvalidSupplierReturnFieldException("settlement_type", request.SettlementType, SettlementTypes);
        }

        // Each line must return at least one base unit. This also guarantees that every delta
        // built later from QtyBase is strictly negative: for example, QtyBase 5 gives -5.
        foreach (SupplierReturnLineRequest line in request.Lines)
        {
            if (line.QtyBase < 1)
            {
                throw new ArgumentException(
                    FormattableString.Invariant($"A returned line must send back at least one base unit; {line.QtyBase} was given."),
                    nameof(request));
            }
        }
    }

    /// <summary>
    /// Runs inside the gate on the gate's connection. The steps are ordered: number, Draft header,
    /// per-line stock change and line, post, outbox, audit. Any throw stops the sequence at that
    /// point.
    /// </summary>
    private static async Task<SupplierReturnResult> ReturnCoreAsync(
        SqliteConnection connection,
        SupplierReturnRequest request,
        Guid supplierReturnId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        // Tenant settings supply the time zone and day cutoff, and the device identity supplies
        // the terminal code and the outbox identity fields; both are read through the same
        // connection.
        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
        (Guid deviceId, Guid branchId, string terminalCode, Guid appInstallId, string schemaVersion) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, cancellationToken).ConfigureAwait(false);

        // The calendar runs on a clock pinned to nowUtcMs, so the business date and the invoice
        // period key match the timestamps written on every row of this return.
        var calendar = new BusinessCalendar(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        string businessDate = calendar.BusinessDate();

        // This is a money event (each line is priced off the batch's own unit cost),
        // so it goes out under the money policy.
        var outbox = new OutboxContext(deviceId, schemaVersion, branchId, appInstallId, txnId, nowUtcMs, request.AppUserId);

        // The formatted return number is drawn from the SupplierReturn sequence, keyed by this
        // terminal's code and the current invoice period.
        string returnNumber = await NumberSequenceAllocator.NextFormattedAsync(
            connection, NumberSequences.SupplierReturn, terminalCode,
            calendar.InvoicePeriodKey(), nowUtcMs, cancellationToken).ConfigureAwait(false);

        // The header must exist before any line is inserted. It starts as Draft so that
        // PostHeadAsync can later match it on that status.
        await InsertDraftHeadAsync(
            connection, request, supplierReturnId, branchId, deviceId,
            returnNumber, businessDate, nowUtcMs, cancellationToken)
            .ConfigureAwait(false);

        // The resolved lines are kept so the outbox step can reuse exactly the ids, costs and
        // totals that were written to the tables.
        var resolved = new List<ResolvedLine>(request.Lines.Count);
        long total = 0;

        for (int i = 0; i < request.Lines.Count; i++)
        {
            SupplierReturnLineRequest line = request.Lines[i];

            (Guid itemId, long unitCostMilli) = await ReadBatchCostAsync(connection, line.ItemBatchId, cancellationToken).ConfigureAwait(false);
            // For example, 3 units at a unit cost of 12500 give 37500. Overflow throws instead of
            // wrapping to a wrong amount.
            long lineTotalMilli = checked(line.QtyBase * unitCostMilli);

            // Line and movement ids are derived from the return id and the instant, with an index
            // tag ("line:0", "mv:0", and so on), so each line's two ids get distinct inputs.
            var row = new ResolvedLine(
                SaleContextReader.DerivedId(supplierReturnId, nowUtcMs, FormattableString.Invariant($"line:{i}")),
                SaleContextReader.DerivedId(supplierReturnId, nowUtcMs, FormattableString.Invariant($"mv:{i}")),
                line.ItemBatchId, itemId, line.QtyBase, unitCostMilli, lineTotalMilli);
            resolved.Add(row);
            // The running total is also checked, so a sum of many large lines cannot wrap
            // silently.
            total = checked(total + lineTotalMilli);

            // The batch is reduced before the line row is inserted, so a failed stock guard throws
            // before that line exists. If two lines name the same batch, the second is checked
            // against the balance the first left. For a batch holding 8 with two lines of 5, the
            // first leaves 3 and the second fails.
            await ApplyOutwardMovementAsync(
                connection, row, request.Reason, supplierReturnId, branchId,
                request.AppUserId, deviceId, nowUtcMs, businessDate, cancellationToken)
                .ConfigureAwait(false);

            // Line numbers are 1-based, so the first request line is stored as line_no 1.
            await InsertLineAsync(
                connection, row, supplierReturnId, branchId, i + 1, nowUtcMs, cancellationToken)
                .ConfigureAwait(false);
        }

        // Posting comes after the loop so the header receives the complete total of all lines.
        await PostHeadAsync(connection, supplierReturnId, total, request.AppUserId, nowUtcMs, cancellationToken).ConfigureAwait(false);

        // The header goes out first so every line and movement can refer to it.
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            Id: supplierReturnId, EntityType: "SupplierReturn", EntityId: supplierReturnId,
            Operation: OutboxOperation.Insert, LedgerClass: "money", ParentType: "SupplierReturn",
            ParentId: supplierReturnId,
            PayloadJson: new CanonicalJsonBuilder()
                .AddId("supplier_return_id", supplierReturnId).AddId("branch_id", branchId)
                .AddId("supplier_id", request.SupplierId).Add("return_number", returnNumber)
                .Add("return_date", businessDate).Add("business_date", businessDate)
                .Add("reason", request.Reason).Add("settlement_type", request.SettlementType)
                .Add("credit_note_no", request.CreditNoteNo).Add("total_amount", total)
                .Build(),
            DependsOn: [], 100), cancellationToken).ConfigureAwait(false);

        // For each line, the line row is queued before its movement row, and the movement depends
        // on both the header and its batch.
        foreach (ResolvedLine row in resolved)
        {
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                Id: row.LineId, EntityType: "SupplierReturnLine", EntityId: row.LineId,
                Operation: OutboxOperation.Insert, LedgerClass: "money", ParentType: "SupplierReturn",
                ParentId: supplierReturnId,
                PayloadJson: new CanonicalJsonBuilder()
                    .AddId("supplier_return_line_id", row.LineId).AddId("supplier_return_id", supplierReturnId)
                    .AddId("item_id", row.ItemId).AddId("item_batch_id", row.ItemBatchId)
                    .Add("qty_base", row.QtyBase).Add("unit_cost", row.UnitCostMilli)
                    .Add("line_total_amount", row.LineTotalMilli)
                    .Build(),
                DependsOn: [supplierReturnId], 100), cancellationToken).ConfigureAwait(false);

            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                Id: row.MovementId, EntityType: "StockMovement", EntityId: row.MovementId,
                Operation: OutboxOperation.Insert, LedgerClass: "money", ParentType: "SupplierReturn",
                ParentId: supplierReturnId,
                PayloadJson: new CanonicalJsonBuilder()
                    .AddId("movement_id", row.MovementId).AddId("branch_id", branchId)
                    .AddId("item_batch_id", row.ItemBatchId).AddId("item_id", row.ItemId)
                    .Add("qty_delta", checked(0L - row.QtyBase)).Add("unit_cost", row.UnitCostMilli)
                    .Add("movement_type", SupplierReturnMovementType).Add("reason", request.Reason)
                    .Add("ref_type", "SupplierReturn").AddId("ref_id", supplierReturnId)
                    .Add("business_date", businessDate).AddId("ref_line_id", row.LineId)
                    .Build(),
                DependsOn: [supplierReturnId, row.ItemBatchId], 100), cancellationToken).ConfigureAwait(false);
        }

        // The audit entry is recorded as a Warning, with an amount equal to the negated total. For
        // example, a total of 37500 is logged as -37500, with the lot count and return number in
        // its text.
        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
            Id: SaleContextReader.DerivedId(supplierReturnId, nowUtcMs, "audit"), OccurredAtUnixMs: nowUtcMs, BusinessDate: businessDate,
            AppUserId: request.AppUserId, DeviceId: deviceId, Action: "StockAdjusted",
            Severity: "Warning", EntityType: "supplier_return", EntityId: supplierReturnId,
            string.Empty, string.Empty, checked(0L - total),
            FormattableString.Invariant($"Returned {resolved.Count} lot(s) to the supplier on {returnNumber}, reason {request.Reason}.")),
            cancellationToken).ConfigureAwait(false);

        // The result echoes the generated id, the allocated number and the posted total.
        return new SupplierReturnResult(supplierReturnId, returnNumber, total);
    }

    /// <summary>
    /// Turns a missing batch (a null result from the reader) into an ArgumentException that names
    /// the batch id; a found batch is returned unchanged.
    /// </summary>
    private static async Task<(Guid ItemId, long UnitCostMilli)> ReadBatchCostAsync(
        SqliteConnection connection,
        Guid itemBatchId,
        CancellationToken cancellationToken)
    {
        (Guid ItemId, long UnitCostMilli)? batch = await BatchCostReader.TryReadAsync(connection, itemBatchId, cancellationToken).ConfigureAwait(false);

        if (batch is not { } found)
        {
            throw new ArgumentException(FormattableString.Invariant($"Batch {itemBatchId} does not exist; nothing can be returned from it."), nameof(itemBatchId));
        }

        return found;
    }

    /// <summary>
    /// Performs three steps in order: the guarded balance update, then a device sequence value,
    /// then the movement insert. The sequence is drawn only after the guard passes.
    /// </summary>
    private static async Task ApplyOutwardMovementAsync(
        SqliteConnection connection,
        ResolvedLine line,
        string reason,
        Guid supplierReturnId,
        Guid branchId,
        Guid appUserId,
        Guid deviceId,
        long nowUtcMs,
        string businessDate,
        CancellationToken cancellationToken)
    {
        // QtyBase is at least 1 after validation, so the negation is always negative and cannot
        // overflow.
        long delta = checked(0L - line.QtyBase);

        await using (SqliteCommand updateCommand = WriteGate.CreateCommand(connection))
        {
            // In the guarded SQL, a batch holding 5 and returning 5 ends at 0 and becomes
            // Depleted; returning 2 leaves 3 and Active. Statuses other than Active or Depleted
            // are kept as they are.
            updateCommand.CommandText = GuardedUpdateSql;
            updateCommand.Parameters.Add(new SqliteParameter("@delta", delta));
            updateCommand.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            updateCommand.Parameters.Add(Blob("@batchId", line.ItemBatchId));

            int affected = await updateCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // Zero rows means either that the batch id matched nothing or that the balance would
            // have gone below zero; both throw the stock guard exception with the batch and the
            // quantity.
            if (affected != 1)
            {
                throw new SupplierReturnStockGuardException(line.ItemBatchId, line.QtyBase);
            }
        }

        // Each movement takes the next value of the device's stock-movement sequence, which is
        // passed an empty key.
        long deviceSeq = await NumberSequenceAllocator.NextValueAsync(
            connection, NumberSequences.DeviceSeqStockMovements, string.Empty, nowUtcMs, cancellationToken).ConfigureAwait(false);

        // The sale price is written as zero on this movement. The value is carried at the batch's unit cost
        // only.
        await StockMovementWriter.InsertOnlyAsync(
            connection,
            new MovementRequest(
                MovementId: line.MovementId, BranchId: branchId, MovementType: SupplierReturnMovementType,
                ItemId: line.ItemId, ItemBatchId: line.ItemBatchId, QtyDelta: delta,
                UnitCostMilli: line.UnitCostMilli, UnitPriceMilli: 0,
                SourceDocType: "SupplierReturn", SourceDocId: supplierReturnId, SourceDocLineId: line.LineId,
                ReasonCode: reason, Notes: string.Empty, AppUserId: appUserId, ApprovedByUserId: null,
                DeviceId: deviceId, DeviceSequence: deviceSeq, OccurredAtUtc: nowUtcMs,
                BusinessDate: businessDate, MovementRole: "Main"),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts the header with status Draft, and return_date and business_date both set to the
    /// business date. A null credit note number or null notes is stored as an empty string.
    /// </summary>
    private static async Task InsertDraftHeadAsync(
        SqliteConnection connection,
        SupplierReturnRequest request,
        Guid supplierReturnId,
        Guid branchId,
        Guid deviceId,
        string returnNumber,
        string businessDate,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            INSERT INTO supplier_returns
                (id, branch_id, return_number, supplier_id, purchase_invoice_id,
                 return_date, business_date, reason, status, credit_note_no, settlement_type,
                 device_id, created_by_user_id, notes, created_at_utc, updated_at_utc)
            VALUES
                (@id, @branchId, @returnNumber, @supplierId, @purchaseInvoiceId,
                 @businessDate, @businessDate, @reason, 'Draft', @creditNoteNo, @settlementType,
                 @deviceId, @userId, @notes, @now, @now);
            """;
        command.Parameters.Add(Blob("@id", supplierReturnId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(new SqliteParameter("@returnNumber", returnNumber));
        command.Parameters.Add(Blob("@supplierId", request.SupplierId));
        // An absent purchase invoice is stored as SQL NULL, not as an empty blob.
        command.Parameters.Add(NullableBlob("@purchaseInvoiceId", request.PurchaseInvoiceId));
        command.Parameters.Add(new SqliteParameter("@businessDate", businessDate));
        command.Parameters.Add(new SqliteParameter("@reason", request.Reason));
        command.Parameters.Add(new SqliteParameter("@creditNoteNo", request.CreditNoteNo ?? string.Empty));
        command.Parameters.Add(new SqliteParameter("@settlementType", request.SettlementType));
        command.Parameters.Add(Blob("@deviceId", deviceId));
        command.Parameters.Add(Blob("@userId", request.AppUserId));
        command.Parameters.Add(new SqliteParameter("@notes", request.Notes ?? string.Empty));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one supplier_return_lines row from the resolved line, so the stored cost and total
    /// are exactly those the outbox sends.
    /// </summary>
    private static async Task InsertLineAsync(
        SqliteConnection connection,
        ResolvedLine line,
        Guid supplierReturnId,
        Guid branchId,
        int lineNo,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            INSERT INTO supplier_return_lines
                (id, branch_id, supplier_return_id, line_no, item_id, item_batch_id,
                 qty_base, unit_cost, line_total_amount, created_at_utc, updated_at_utc)
            VALUES
                (@id, @branchId, @returnId, @lineNo, @itemId, @batchId,
                 @qtyBase, @unitCost, @lineTotal, @now, @now);
            """;
        command.Parameters.Add(Blob("@id", line.LineId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@returnId", supplierReturnId));
        command.Parameters.Add(new SqliteParameter("@lineNo", lineNo));
        command.Parameters.Add(Blob("@itemId", line.ItemId));
        command.Parameters.Add(Blob("@batchId", line.ItemBatchId));
        command.Parameters.Add(new SqliteParameter("@qtyBase", line.QtyBase));
        command.Parameters.Add(new SqliteParameter("@unitCost", line.UnitCostMilli));
        command.Parameters.Add(new SqliteParameter("@lineTotal", line.LineTotalMilli));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves the header from Draft to Posted, setting the total, the posting user and the posting
    /// time, and bumps row_version.
    /// </summary>
    private static async Task PostHeadAsync(SqliteConnection connection, Guid supplierReturnId, long total, Guid appUserId, long nowUtcMs, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        // The Draft guard makes rows == 1 a hard check.
        command.CommandText = """
            UPDATE supplier_returns
               SET total_amount      = @total,
                   status            = 'Posted',
                   posted_at_utc     = @now,
                   posted_by_user_id = @userId,
                   row_version       = row_version + 1,
                   updated_at_utc    = @now
             WHERE id = @id AND status = 'Draft';
            """;
        command.Parameters.Add(new SqliteParameter("@total", total));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@userId", appUserId));
        command.Parameters.Add(Blob("@id", supplierReturnId));

        int affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The check fails both when the id matches no row and when the row is no longer Draft.
        if (affected != 1)
        {
            throw new InvalidOperationException(
                FormattableString.Invariant($"Supplier return {supplierReturnId} was not a Draft when its own transaction tried to post it; nothing was returned."));
        }
    }

    /// <summary>
    /// Every Guid parameter in this class is bound through Blob or NullableBlob, so all ids use the
    /// same byte order from GuidBigEndian.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    private static SqliteParameter NullableBlob(string name, Guid? id) =>
        new(name, SqliteType.Blob) { Value = id is { } real ? GuidBigEndian.ToBytes(real) : DBNull.Value };

    /// <summary>
    /// Holds what is computed once per request line (derived ids, item, quantity, batch cost and
    /// line total) for use by the table inserts, the movement and the outbox payloads.
    /// </summary>
    private sealed record ResolvedLine(
        Guid LineId,
        Guid MovementId,
        Guid ItemBatchId,
        Guid ItemId,
        long QtyBase,
        long UnitCostMilli,
        long LineTotalMilli);

    /// <summary>
    /// A clock that returns the same instant on every call, used so that the calendar's answers
    /// line up with nowUtcMs.
    /// </summary>
    private sealed class FixedInstantClock : IClock
    {
        private readonly long _ms;

        public FixedInstantClock(long ms) => _ms = ms;

        public long UnixMillisecondsUtc() => _ms;
    }
}

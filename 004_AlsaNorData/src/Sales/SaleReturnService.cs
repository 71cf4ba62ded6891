using System.Data.Common;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Time;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Sales;

/// <summary>
/// The atomic return write (§6.13) — a return against an earlier cash sale, its lines, the
/// stock movements that bring the goods back, the cash refund and the outbox rows that ship
/// each one.
/// </summary>
/// <remarks>
/// <para>
/// <b>One transaction, several outcomes a caller can tell apart.</b> A return against a sale
/// that still has unpaid credit is refused with
/// <see cref="CreditSaleReturnNotSupportedException"/>; a <c>Credit</c> refund method is
/// refused with <see cref="UnsupportedRefundMethodException"/>. A plain
/// <see cref="InvalidOperationException"/> is reserved for the errors the caller genuinely
/// cannot act on (a line that doesn't belong to the sale, a claim of more than was sold).
/// </para>
/// <para>
/// <b>Every returned line comes back into stock.</b> A line that is not restocked is then
/// written off again as damage, so it never re-enters sellable stock.
/// </para>
/// </remarks>
public sealed class SaleReturnService
{
    /// <summary>The movement type that brings a returned line back into stock.</summary>
    private const string RestockMovementType = "SaleReturnIn";

    /// <summary>The movement type that writes off a returned line that is not restocked.</summary>
    private const string WriteOffMovementType = "DamageOut";

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    /// <summary>Everything this service knows how to refund a sale against; nothing else.</summary>
    private static readonly HashSet<string> RefundMethods = new(StringComparer.Ordinal)
    {
        "Cash", "Card", "Credit", "Exchange",
    };

    /// <summary>Every condition a returned line can be recorded under.</summary>
    private static readonly HashSet<string> ItemConditions = new(StringComparer.Ordinal)
    {
        "Sellable", "Damaged", "Expired", "Opened",
    };

    /// <summary>The row <c>sale_returns.status</c> holds until a return is reversed.</summary>
    private const string CompletedReturnStatus = "Completed";

    /// <summary>Creates the service from the store's single write lock and its connection source.</summary>
    public SaleReturnService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// Writes a return and reverses the stock it brings back, atomically: one
    /// <c>sale_returns</c> header, its lines, a return <c>cash_movements</c> row when the
    /// cashier refunds cash, the stock movements, and the outbox rows that ship each one —
    /// or nothing at all.
    /// </summary>
    /// <param name="request">The return; nothing is written for any part of this one if it is refused.</param>
    /// <param name="cancellationToken">Cancels the write before it begins; once it does, the transaction stands or rolls back whole.</param>
    /// <returns>The allocated identity and the refund settled on this return.</returns>
    /// <exception cref="CreditSaleReturnNotSupportedException">The original sale was taken on credit and part of it is still owed.</exception>
    /// <exception cref="UnsupportedRefundMethodException">The refund method is <c>Credit</c>, which has no cash to return.</exception>
    /// <exception cref="InvalidOperationException">A line does not belong to the sale, or claims more than the original sold.</exception>
    /// <exception cref="ArgumentException">A refund method or item condition is not in its fixed vocabulary.</exception>
    public Task<SaleReturnResult> ReturnAsync(SaleReturnRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checked before the gate is entered, so an empty return never takes the write lock.
        if (request.Lines.Count == 0)
        {
            throw new ArgumentException("A return must have at least one line.", nameof(request));
        }

        Validate(request);

        // Identity, transaction id and timestamp are fixed once outside the gate, so every derived
        // id and every row in this return shares the same instant.
        var returnId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // Every table touched below is declared up front; a table written here but missing from
        // this list would fall outside the declared intent.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                new[]
                {
                    "sale_returns",
                    "sale_return_lines",
                    "cash_movements",
                    "stock_movements",
                    "item_batches",
                    "number_sequences",
                    "outbox_messages",
                    "sync_gate",
                }),
            (connection, ct) => SaleReturnService.ReturnCoreAsync(
                connection, request, returnId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    /// <summary>Checks the request before anything opens a transaction, so a bad refund method throws without the store ever taking its lock.</summary>
    private static void Validate(SaleReturnRequest request)
    {
        if (!SaleReturnService.RefundMethods.Contains(request.RefundMethod))
        {
            throw new ArgumentException(
                $"Refund method '{request.RefundMethod}' is not one of 'Cash', 'Card', 'Credit' or "
                + "'Exchange'.",
                nameof(request));
        }
        // Credit is in the vocabulary so it gets its own exception instead of the generic argument
        // error; the membership check must run first for that distinction to hold.
        if (string.Equals(request.RefundMethod, "Credit", StringComparison.Ordinal))
        {
            throw new UnsupportedRefundMethodException(request.RefundMethod);
        }

        foreach (var line in request.Lines)
        {
            if (!SaleReturnService.ItemConditions.Contains(line.ItemCondition))
            {
                throw new ArgumentException(
                    $"Item condition '{line.ItemCondition}' is not one of 'Sellable', 'Damaged', "
                    + "'Expired' or 'Opened'.",
                    nameof(request));
            }
            // Only sellable goods may be restocked; damaged, expired or opened goods are still
            // brought in and then written off below.
            if (line.Restock
                && !string.Equals(line.ItemCondition, "Sellable", StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"A line in condition '{line.ItemCondition}' cannot be restocked; only "
                    + "'Sellable' goods go back on the shelf.",
                    nameof(request));
            }
        }
    }

    /// <summary>§6.13 origin check, returning the original sale's total.</summary>
    private static async Task<long> RefuseReturnAgainstACreditSaleAsync(
        SqliteConnection connection,
        Guid saleId,
        CancellationToken ct)
    {
        using (var op = WriteGate.CreateCommand(connection))
        {
            op.CommandText = SaleReturnService.SaleHeadSql;
            op.Parameters.Add(SaleReturnService.Blob("@saleId", saleId));
            using var reader = await op.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // No sale row yields a paid total of zero; the apportioned shares are then all
                // zero and the per-line lookup below refuses any line, since none can belong to a
                // missing sale.
                return 0L;
            }

            var credit = reader.GetInt64(0);
            // Any outstanding credit refuses the whole return before anything is written, so a
            // partly unpaid sale can never be refunded in cash.
            if (credit > 0L)
            {
                throw new CreditSaleReturnNotSupportedException(saleId, credit);
            }

            return reader.GetInt64(1);
        }
    }

    /// <summary>
    /// The apportionment of the original sale's paid total over its invoice lines.
    /// </summary>
    private static async Task<Dictionary<Guid, long>> ReadPaidSharesAsync(
        SqliteConnection connection,
        Guid saleId,
        long paidTotalMinor,
        CancellationToken ct)
    {
        var weights = new List<TotalsLine>();
        using (var op = WriteGate.CreateCommand(connection))
        {
            op.CommandText = SaleReturnService.InvoiceLinesSql;
            op.Parameters.Add(SaleReturnService.Blob("@saleId", saleId));
            using var reader = await op.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                weights.Add(
                    new TotalsLine(
                        GuidBigEndian.FromBytes((byte[])reader[0]),
                        reader.GetInt64(1),
                        0L));
            }
        }

        // Shares are computed over every line of the sale at once, so they add up to the paid
        // total; a line's share depends on the whole invoice, not only on the returned line.
        var shares = SaleTotalsCalculator.Apportion(weights, paidTotalMinor);
        var bySale = new Dictionary<Guid, long>(weights.Count);
        for (var i = 0; i < weights.Count; i++)
        {
            // Indexed by position, which relies on the shares coming back in the same order as the
            // weights.
            bySale[weights[i].SaleLineId] = shares[i];
        }

        return bySale;
    }

    /// <summary>
    /// Reads the original sale's lines once, checks each returned one belongs to it and has
    /// that much left unreturned, and totals the refund (§6.13). A partial return refunds a
    /// share of the line's paid total, so it can never credit more than was paid for the line.
    /// </summary>
    private static async Task<SaleReturnResult> ReturnCoreAsync(
        SqliteConnection connection,
        SaleReturnRequest request,
        Guid returnId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        var paidTotalMinor = await SaleReturnService.RefuseReturnAgainstACreditSaleAsync(
                connection,
                request.OriginalSaleId,
                ct)
            .ConfigureAwait(false);

        var paidShares = await SaleReturnService.ReadPaidSharesAsync(
                connection, request.OriginalSaleId, paidTotalMinor, ct)
            .ConfigureAwait(false);

        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        var (deviceId, branchId, deviceCode, dbInstanceId, deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

        // The calendar is pinned to the same instant as the rows, so the business date cannot
        // drift from the stored timestamps near the day cutoff.
        var calendar = new BusinessCalendar(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        var businessDate = calendar.BusinessDate();
        // The cash session must be open and on this device's branch before any number is allocated
        // or row written.
        await SaleContextReader
            .RequireOpenCashSessionAsync(connection, request.CashSessionId, branchId, ct).ConfigureAwait(false);

        var outbox = new OutboxContext(
            deviceId,
            deviceWireId,
            branchId,
            dbInstanceId,
            txnId,
            nowUtcMs,
            request.AppUserId);

        // Both numbers are allocated inside the transaction, so a refused or rolled-back return
        // consumes no sequence values.
        var returnNumber = await NumberSequenceAllocator.NextFormattedAsync(
                connection, NumberSequences.SaleReturn, deviceCode, calendar.InvoicePeriodKey(), nowUtcMs, ct)
            .ConfigureAwait(false);
        var returnSeq = await NumberSequenceAllocator.NextValueAsync(
                connection, NumberSequences.DeviceSeqSaleReturns, string.Empty, nowUtcMs, ct)
            .ConfigureAwait(false);

        var totalRefund = 0L;
        var resolved = new List<ResolvedLine>();
        var claimed = new Dictionary<Guid, long>(); // qty_base already returned this call, per original line

        var lineNo = 0;
        for (var i = 0; i < request.Lines.Count; i++)
        {
            var line = request.Lines[i];
            // A zero or negative quantity would produce a zero or negative refund and an inverted
            // stock movement, so it is refused outright.
            if (line.QtyBase <= 0L)
            {
                throw new InvalidOperationException(
                    $"A returned line must give back at least one base unit; {line.QtyBase} was asked for.");
            }

            using (var op = WriteGate.CreateCommand(connection))
            {
                op.CommandText = SaleReturnService.OriginalLineSql;
                op.Parameters.Add(SaleReturnService.Blob("@lineId", line.OriginalSaleLineId));
                op.Parameters.Add(SaleReturnService.Blob("@saleId", request.OriginalSaleId));
                using var reader = await op.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (!await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    // The lookup filters on both ids, so a line from another sale is reported as
                    // not belonging rather than silently refunded.
                    throw new InvalidOperationException(
                        $"Sale line {line.OriginalSaleLineId} does not belong to sale {request.OriginalSaleId}.");
                }

                var soldQty = reader.GetInt64(4);
                // The database sum only counts returns already committed, so quantities claimed
                // earlier in this same request are added on; without that, two request lines
                // naming one sale line could together return more than was sold.
                var alreadyReturned = checked(reader.GetInt64(5) + claimed.GetValueOrDefault(line.OriginalSaleLineId));
                // Equality is allowed: returning exactly the remaining quantity is valid, and
                // checked arithmetic turns an overflowing claim into an exception rather than a
                // wrapped, passing comparison.
                if (checked(alreadyReturned + line.QtyBase) > soldQty)
                {
                    throw new InvalidOperationException(
                        $"Cannot return {line.QtyBase} of a line that sold {soldQty}: {alreadyReturned} of "
                        + "them already came back.");
                }

                // Recorded only after the check passes, so the running total always reflects
                // accepted quantities.
                claimed[line.OriginalSaleLineId] = claimed.GetValueOrDefault(line.OriginalSaleLineId)
                                                   + line.QtyBase;

                // The refund is the line's apportioned share of the paid total, scaled by the
                // fraction of the sold quantity returned and truncated toward zero; Int128 keeps
                // the product from overflowing before the division. With a share of 1000 and 3 of
                // 7 units returned, the refund is 1000 * 3 / 7 = 428. Summed over partial returns
                // of one line, the truncated amounts never exceed the share.
                var refundShare = (long)(paidShares[line.OriginalSaleLineId] * (Int128)line.QtyBase / soldQty);

                resolved.Add(
                    new ResolvedLine(
                        SaleContextReader.DerivedId(returnId, nowUtcMs, $"rline:{i}"),
                        line.OriginalSaleLineId,
                        GuidBigEndian.FromBytes((byte[])reader[0]),
                        GuidBigEndian.FromBytes((byte[])reader[1]),
                        line.QtyBase,
                        reader.GetInt64(2),
                        reader.GetInt64(3),
                        refundShare,
                        line.Restock));
            }

            // Checked so a total refund that would overflow a long aborts the transaction instead
            // of wrapping.
            totalRefund = checked(totalRefund + resolved[^1].RefundMinor);
        }

        // The header is written after every line is validated, so a refusal on any line leaves
        // nothing behind.
        await SaleReturnService
            .InsertSaleReturnAsync(
                connection,
                returnId,
                branchId,
                returnNumber,
                returnSeq,
                request,
                totalRefund,
                nowUtcMs,
                businessDate,
                deviceId,
                ct)
            .ConfigureAwait(false);

        await OutboxWriter
            .AppendAsync(
                connection,
                outbox,
                new OutboxRow(
                    returnId,
                    "SaleReturn",
                    returnId,
                    AlsaNor.Core.Sync.OutboxOperation.Insert,
                    "money",
                    "SaleReturn",
                    returnId,
                    new CanonicalJsonBuilder()
                        .AddId("sale_return_id", returnId)
                        .AddId("branch_id", branchId)
                        .AddId("original_sale_id", request.OriginalSaleId)
                        .AddId("cash_session_id", request.CashSessionId)
                        .AddId("customer_id", request.CustomerId)
                        .Add("return_number", returnNumber)
                        .Add("business_date", businessDate)
                        .Add("total_refund_amount", totalRefund)
                        .Add("refund_method", request.RefundMethod)
                        .Add("reason", request.Reason)
                        .Add("status", SaleReturnService.CompletedReturnStatus)
                        .Build(),
                    new[] { request.OriginalSaleId },
                    10),
                ct)
            .ConfigureAwait(false);

        // Every returned line comes back into stock; a line that is not restocked is then
        // written off again as damage.
        for (var i = 0; i < resolved.Count; i++)
        {
            var line = resolved[i];
            // Request lines and resolved lines share the same index, since each request line adds
            // exactly one resolved entry.
            var itemCondition = request.Lines[i].ItemCondition;

            await SaleReturnService
                .InsertSaleReturnLineAsync(
                    connection,
                    returnId,
                    branchId,
                    ++lineNo,
                    line,
                    itemCondition,
                    nowUtcMs,
                    ct)
                .ConfigureAwait(false);

            var returnLineId = line.LineId;
            await OutboxWriter
                .AppendAsync(
                    connection,
                    outbox,
                    new OutboxRow(
                        returnLineId,
                        "SaleReturnLine",
                        returnLineId,
                        AlsaNor.Core.Sync.OutboxOperation.Insert,
                        "money",
                        "SaleReturn",
                        returnId,
                        new CanonicalJsonBuilder()
                            .AddId("sale_return_line_id", returnLineId)
                            .AddId("branch_id", branchId)
                            .AddId("sale_return_id", returnId)
                            .AddId("original_sale_line_id", line.OriginalSaleLineId)
                            .AddId("item_id", line.ItemId)
                            .AddId("item_batch_id", line.BatchId)
                            .Add("line_no", (long)lineNo)
                            .Add("qty_base", line.Qty)
                            .Add("unit_price", line.UnitPrice)
                            .Add("refund_amount", line.RefundMinor)
                            .Add("restock", line.Restock)
                            .Add("item_condition", itemCondition)
                            .Build(),
                        new[] { returnId },
                        10),
                    ct)
                .ConfigureAwait(false);

            // Each movement gets its own device sequence value; the write-off below takes another
            // one.
            var logSeq = await NumberSequenceAllocator
                .NextValueAsync(
                    connection, NumberSequences.DeviceSeqStockMovements, string.Empty, nowUtcMs, ct)
                .ConfigureAwait(false);
            // Derived ids are deterministic from the return id, instant and index, so the restock
            // and write-off of one line never collide.
            var movementId = SaleContextReader.DerivedId(returnId, nowUtcMs, $"rmv:{i}");

            await StockMovementWriter
                .ApplyAsync(
                    connection,
                    new MovementRequest(
                        movementId,
                        branchId,
                        SaleReturnService.RestockMovementType,
                        line.ItemId,
                        line.BatchId,
                        line.Qty,
                        line.UnitCost,
                        line.UnitPrice,
                        "SaleReturn",
                        returnId,
                        line.LineId,
                        request.Reason,
                        Notes: string.Empty,
                        request.AppUserId,
                        ApprovedByUserId: null,
                        deviceId,
                        logSeq,
                        nowUtcMs,
                        businessDate,
                        "Main"),
                    ct)
                .ConfigureAwait(false);

            await OutboxWriter
                .AppendAsync(
                    connection,
                    outbox,
                    SaleReturnService.MovementEnvelope(
                        movementId,
                        branchId,
                        line.BatchId,
                        line.ItemId,
                        line.Qty,
                        returnId,
                        line.LineId,
                        SaleReturnService.RestockMovementType,
                        line.UnitCost,
                        line.UnitPrice,
                        request.Reason,
                        businessDate),
                    ct)
                .ConfigureAwait(false);

            // The restock is always applied first, so the write-off removes stock that is known to
            // have just come back rather than driving the batch below what it held.
            if (line.Restock is not true)
            {
                // Goods that cannot be resold leave stock again as a damage write-off; the
                // return line itself still records restock=false and the condition text.
                var writeOffLogSeq = await NumberSequenceAllocator
                    .NextValueAsync(
                        connection, NumberSequences.DeviceSeqStockMovements, string.Empty, nowUtcMs, ct)
                    .ConfigureAwait(false);
                var writeOffId = SaleContextReader.DerivedId(returnId, nowUtcMs, $"rdmg:{i}");

                await StockMovementWriter
                    .ApplyAsync(
                        connection,
                        new MovementRequest(
                            writeOffId,
                            branchId,
                            SaleReturnService.WriteOffMovementType,
                            line.ItemId,
                            line.BatchId,
                            checked(0L - line.Qty),
                            line.UnitCost,
                            line.UnitPrice,
                            "SaleReturn",
                            returnId,
                            line.LineId,
                            request.Reason,
                            Notes: string.Empty,
                            request.AppUserId,
                            ApprovedByUserId: null,
                            deviceId,
                            writeOffLogSeq,
                            nowUtcMs,
                            businessDate,
                            "Main"),
                        ct)
                    .ConfigureAwait(false);

                await OutboxWriter
                    .AppendAsync(
                        connection,
                        outbox,
                        SaleReturnService.MovementEnvelope(
                            writeOffId,
                            branchId,
                            line.BatchId,
                            line.ItemId,
                            checked(0L - line.Qty),
                            returnId,
                            line.LineId,
                            SaleReturnService.WriteOffMovementType,
                            line.UnitCost,
                            line.UnitPrice,
                            request.Reason,
                            businessDate),
                        ct)
                    .ConfigureAwait(false);
            }
        }

        // A cash refund leaves the drawer now, not when the session closes (§5.8) — one row
        // whatever the number of lines, because cash_movements is per refund, not per line.
        if (string.Equals(request.RefundMethod, "Cash", StringComparison.Ordinal) && totalRefund > 0L)
        {
            var cashMovementId = SaleContextReader.DerivedId(returnId, nowUtcMs, "refund");
            await SaleReturnService
                .InsertRefundCashMovementAsync(
                    connection,
                    cashMovementId,
                    branchId,
                    request,
                    returnId,
                    totalRefund,
                    deviceId,
                    nowUtcMs,
                    ct)
                .ConfigureAwait(false);

            await OutboxWriter
                .AppendAsync(
                    connection,
                    outbox,
                    new OutboxRow(
                        cashMovementId,
                        "CashMovement",
                        cashMovementId,
                        AlsaNor.Core.Sync.OutboxOperation.Insert,
                        "money",
                        "SaleReturn",
                        returnId,
                        new CanonicalJsonBuilder()
                            .AddId("cash_movement_id", cashMovementId)
                            .AddId("branch_id", branchId)
                            .AddId("cash_session_id", request.CashSessionId)
                            .Add("movement_type", "RefundOut")
                            .Add("amount", checked(0L - totalRefund))
                            .Add("ref_type", "SaleReturn")
                            .AddId("ref_id", returnId)
                            .Add("note", request.Reason)
                            .Build(),
                        new[] { returnId },
                        10),
                    ct)
                .ConfigureAwait(false);
        }

        return new SaleReturnResult(returnId, returnNumber, totalRefund);
    }

    /// <summary>The stock-movement outbox row shared by the restock and write-off movements.</summary>
    private static OutboxRow MovementEnvelope(
        Guid movementId,
        Guid branchId,
        Guid batchId,
        Guid itemId,
        long qtyDelta,
        Guid returnId,
        Guid returnLineId,
        string movementType,
        long unitCost,
        long unitPrice,
        string reason,
        string businessDate) =>
        new(
            movementId,
            "StockMovement",
            movementId,
            AlsaNor.Core.Sync.OutboxOperation.Insert,
            "money",
            "SaleReturn",
            returnId,
            new CanonicalJsonBuilder()
                .AddId("movement_id", movementId)
                .AddId("branch_id", branchId)
                .AddId("item_batch_id", batchId)
                .AddId("item_id", itemId)
                .Add("qty_delta", qtyDelta)
                .Add("unit_cost", unitCost)
                .Add("unit_price", unitPrice)
                .Add("movement_type", movementType)
                .Add("reason", reason)
                .Add("ref_type", "SaleReturn")
                .AddId("ref_id", returnId)
                .Add("business_date", businessDate)
                .AddId("ref_line_id", returnLineId)
                .Build(),
            new[] { returnId, batchId },
            10);

    /// <summary>Writes the <c>sale_returns</c> header; kept separate from the lines so <see cref="ReturnCoreAsync"/> reads top-to-bottom.</summary>
    private static async Task InsertSaleReturnAsync(
        SqliteConnection connection,
        Guid returnId,
        Guid branchId,
        string returnNumber,
        long returnSeq,
        SaleReturnRequest request,
        long totalRefund,
        long nowUtcMs,
        string businessDate,
        Guid deviceId,
        CancellationToken cancellationToken)
    {
        using var op = WriteGate.CreateCommand(connection);
        op.CommandText = """
INSERT INTO sale_returns
    (id, branch_id, return_number, device_sequence, original_sale_id,
     return_datetime_utc, business_date, cash_session_id, app_user_id, customer_id,
     device_id, reason, total_refund_amount, refund_method, status,
     created_at_utc, updated_at_utc)
VALUES
    (@id, @branchId, @returnNumber, @deviceSeq, @saleId,
     @now, @businessDate, @sessionId, @userId, @customerId,
     @deviceId, @reason, @refund, @method, @status,
     @now, @now);
""";
        op.Parameters.Add(SaleReturnService.Blob("@id", returnId));
        op.Parameters.Add(SaleReturnService.Blob("@branchId", branchId));
        op.Parameters.Add(new SqliteParameter("@returnNumber", returnNumber));
        op.Parameters.Add(new SqliteParameter("@deviceSeq", returnSeq));
        op.Parameters.Add(SaleReturnService.Blob("@saleId", request.OriginalSaleId));
        op.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        op.Parameters.Add(new SqliteParameter("@businessDate", businessDate));
        op.Parameters.Add(SaleReturnService.Blob("@sessionId", request.CashSessionId));
        op.Parameters.Add(SaleReturnService.Blob("@userId", request.AppUserId));
        op.Parameters.Add(SaleReturnService.NullableBlob("@customerId", request.CustomerId));
        op.Parameters.Add(SaleReturnService.Blob("@deviceId", deviceId));
        op.Parameters.Add(new SqliteParameter("@reason", request.Reason));
        op.Parameters.Add(new SqliteParameter("@refund", totalRefund));
        op.Parameters.Add(new SqliteParameter("@method", request.RefundMethod));
        op.Parameters.Add(new SqliteParameter("@status", SaleReturnService.CompletedReturnStatus));
        await op.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes one <c>sale_return_lines</c> row, with its <c>restock</c> flag and <c>item_condition</c>.</summary>
    private static async Task InsertSaleReturnLineAsync(
        SqliteConnection connection,
        Guid returnId,
        Guid branchId,
        int lineNo,
        ResolvedLine line,
        string itemCondition,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        using var op = WriteGate.CreateCommand(connection);
        op.CommandText = """
INSERT INTO sale_return_lines
    (id, branch_id, sale_return_id, line_no, original_sale_line_id, item_id,
     item_batch_id, qty_base, unit_price, refund_amount, restock, item_condition,
     created_at_utc)
VALUES
    (@id, @branchId, @returnId, @lineNo, @saleLineId, @itemId,
     @batchId, @qty, @unitPrice, @refund, @restock, @condition,
     @now);
""";
        op.Parameters.Add(SaleReturnService.Blob("@id", line.LineId));
        op.Parameters.Add(SaleReturnService.Blob("@branchId", branchId));
        op.Parameters.Add(SaleReturnService.Blob("@returnId", returnId));
        op.Parameters.Add(new SqliteParameter("@lineNo", lineNo));
        op.Parameters.Add(SaleReturnService.Blob("@saleLineId", line.OriginalSaleLineId));
        op.Parameters.Add(SaleReturnService.Blob("@itemId", line.ItemId));
        op.Parameters.Add(SaleReturnService.Blob("@batchId", line.BatchId));
        op.Parameters.Add(new SqliteParameter("@qty", line.Qty));
        op.Parameters.Add(new SqliteParameter("@unitPrice", line.UnitPrice));
        op.Parameters.Add(new SqliteParameter("@refund", line.RefundMinor));
        // Written as the integer 1 or 0 because the column stores the flag as an integer.
        op.Parameters.Add(new SqliteParameter("@restock", line.Restock != false ? 1 : 0));
        op.Parameters.Add(new SqliteParameter("@condition", itemCondition));
        op.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        await op.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A negative <c>RefundOut</c> cash movement for a cash refund, dated the moment the
    /// return is written, not when the session closes (§5.8).
    /// </summary>
    private static async Task InsertRefundCashMovementAsync(
        SqliteConnection connection,
        Guid cashMovementId,
        Guid branchId,
        SaleReturnRequest request,
        Guid returnId,
        long refundMinor,
        Guid deviceId,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        using var op = WriteGate.CreateCommand(connection);
        op.CommandText = """
INSERT INTO cash_movements
    (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
     reference_doc_type, reference_doc_id, reason, app_user_id, device_id, created_at_utc)
VALUES
    (@id, @branchId, @sessionId, 'RefundOut', @amount, @now,
     'SaleReturn', @returnId, @reason, @userId, @deviceId, @now);
""";
        op.Parameters.Add(SaleReturnService.Blob("@id", cashMovementId));
        op.Parameters.Add(SaleReturnService.Blob("@branchId", branchId));
        op.Parameters.Add(SaleReturnService.Blob("@sessionId", request.CashSessionId));
        op.Parameters.Add(new SqliteParameter("@amount", checked(0L - refundMinor)));
        op.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        op.Parameters.Add(SaleReturnService.Blob("@returnId", returnId));
        op.Parameters.Add(new SqliteParameter("@reason", request.Reason));
        op.Parameters.Add(SaleReturnService.Blob("@userId", request.AppUserId));
        op.Parameters.Add(SaleReturnService.Blob("@deviceId", deviceId));
        await op.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A GUID parameter stored as a 16-byte big-endian blob.</summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>A nullable GUID blob parameter, for <c>customer_id</c> — NULL when the return has no customer.</summary>
    private static SqliteParameter NullableBlob(string name, Guid? id) =>
        id is { } value
            ? SaleReturnService.Blob(name, value)
            : new SqliteParameter(name, SqliteType.Blob) { Value = DBNull.Value };

    /// <summary>The original line's item, batch, price, cost snapshot and quantity, plus how much of it has already come back.</summary>
    private const string OriginalLineSql = """
SELECT sl.item_id, sl.item_batch_id, sl.unit_price, sl.unit_cost_snapshot, sl.qty_base,
       (SELECT COALESCE(SUM(rl.qty_base), 0)
          FROM sale_return_lines rl
         WHERE rl.original_sale_line_id = sl.id)
  FROM sale_lines sl
 WHERE sl.id = @lineId AND sl.sale_id = @saleId;
""";

    /// <summary>Every line of the original sale with its total, for apportioning its paid total over them (§6.13).</summary>
    private const string InvoiceLinesSql =
        "SELECT sl.id, sl.line_total_amount FROM sale_lines sl WHERE sl.sale_id = @saleId;";

    /// <summary>The origin check (§6.13): how much of the original sale is still owed on credit, and its total.</summary>
    private const string SaleHeadSql = "SELECT s.credit_amount, s.total_amount FROM sales s WHERE s.id = @saleId;";

    /// <summary>One returned line, resolved against the original sale line it comes from.</summary>
    private sealed record ResolvedLine(
        Guid LineId,
        Guid OriginalSaleLineId,
        Guid ItemId,
        Guid BatchId,
        long Qty,
        long UnitPrice,
        long UnitCost,
        long RefundMinor,
        bool Restock);

    /// <summary>A clock pinned to one instant, so the business date matches the return's own timestamp.</summary>
    private sealed class FixedInstantClock : IClock
    {
        /// <summary>
        /// Returns only the fixed instant, so every call during one return sees the same time.
        /// </summary>
        public FixedInstantClock(long ms) => this._ms = ms;
        private readonly long _ms;
        public long UnixMillisecondsUtc() => this._ms;
    }
}

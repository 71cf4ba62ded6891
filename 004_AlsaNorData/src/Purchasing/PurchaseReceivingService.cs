/*
 * Records a supplier delivery as a posted purchase invoice and offers a read-only check for a
 * likely duplicate before it. ReceiveAsync validates the request outside the write gate, then
 * fixes the invoice id, a transaction id and one instant, and hands ReceiveCoreAsync to the gate
 * with the tables it writes. Inside, ReceiveCoreAsync reads the tenant settings and device
 * identity, prices every line and resolves its shelf, then inserts a Draft head. For each line it
 * writes a batch, its movements and the line itself, then posts the head and appends outbox rows
 * and one audit entry. Every row id comes from the invoice id and that instant, and
 * PreviewLikelyDuplicateAsync reuses the same invoice-total formula without writing.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Time;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Sync;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Purchasing;

/// <summary>
/// Receives one supplier's delivery: writes a posted purchase-invoice head and its lines, and for
/// every line a batch, the arrival movement and — when the supplier bonused stock — a second
/// bonus arrival movement, all in one transaction that posts the invoice and queues its sync rows.
/// </summary>
public sealed class PurchaseReceivingService
{
    /// <summary>
    /// SQLite's primary result code for a constraint violation; it is paired with a message check
    /// so only the supplier-reference collision is translated.
    /// </summary>
    private const int SqliteConstraintErrorCode = 19;

    /// <summary>
    /// Runs the receipt's delegate on a connection, so every insert and update below happens inside
    /// the one gated unit of work.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    /// <summary>
    /// Used only by the duplicate preview, which reads outside the write gate.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;
    /// <summary>
    /// Read once per receipt; the single reading is then carried into every row and into the
    /// business calendar.
    /// </summary>
    private readonly IClock _clock;

    public PurchaseReceivingService(
        IMainDbWriteGate gate,
        IMainDbConnectionSource connections,
        IClock clock)
    {
        // All three dependencies are required, so a missing one fails at construction and not
        // halfway through a receipt.
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// The divisor the value paid is spread over. Bonus is real stock the pharmacy took in at no
    /// extra cost while short-dated, slow or both, and lowering every line's unit cost by how much
    /// of a consignment was free keeps the books saying what the stock is genuinely worth.
    /// </summary>
    /// <remarks>
    /// The division rounds half up, so a line worth 1001 milli over two received units records 501
    /// rather than the exact 500.5. The drift is at most half a milli per line — an invisible
    /// fraction of a cent — and it never compounds.
    /// </remarks>
    internal static long EffectiveUnitCostMilli(long lineTotalMilli, long divisor)
        => checked(lineTotalMilli + divisor / 2) / divisor;

    /// <summary>
    /// Whether an unsaved delivery that carries no supplier reference looks like one already on
    /// the books — the advisory that runs before the receipt. It only reports; nothing is written.
    /// </summary>
    public Task<LikelyDuplicateDelivery?> PreviewLikelyDuplicateAsync(
        ReceivingRequest request,
        CancellationToken cancellationToken = default)
    {
        // This preview does not call Validate, so it reports on whatever figures it is given,
        // including negative ones.
        ArgumentNullException.ThrowIfNull(request);

        // A blank-lined request has nothing to compare, and a delivery that carries a supplier
        // reference is left to the unique index at insert time. So the reader only ever sees
        // requests whose reference is null or whitespace.
        if (request.Lines.Count == 0 || !string.IsNullOrWhiteSpace(request.SupplierInvoiceNo))
        {
            // Null means no likely duplicate, the same answer the reader gives when nothing
            // matches.
            return Task.FromResult<LikelyDuplicateDelivery?>(null);
        }

        // The subtotal is summed exactly as ReceiveCoreAsync sums it, so the total compared here
        // is the total a receipt would post.
        var subtotal = 0L;
        foreach (var line in request.Lines)
        {
            // Checked addition turns an overflowing sum into an OverflowException instead of a
            // wrapped total that could match an unrelated invoice.
            subtotal = checked(subtotal + LineTotalMilli(line));
        }

        // Same formula as the posted total: subtotal 11500, discount 1000 and charges 250 give
        // 10750.
        var total = checked(subtotal - request.InvoiceDiscountMinor + request.OtherChargesMinor);
        // The reader matches on supplier, invoice date, reference, line count and total; the line
        // contents themselves are not compared.
        return new LikelyDuplicateDeliveryReader(_connections).FindAsync(
            request.SupplierId,
            request.InvoiceDate,
            request.SupplierInvoiceNo,
            request.Lines.Count,
            total,
            cancellationToken);
    }

    /// <summary>
    /// Returns the new invoice id, its allocated number, the posted total and the batch ids in line
    /// order.
    /// </summary>
    public Task<ReceivingResult> ReceiveAsync(
        ReceivingRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Runs before the gate is entered, so a malformed request throws ArgumentException without
        // waiting for or holding the write gate.
        Validate(request);

        // These three values are fixed before the delegate runs and are captured by the lambda, so
        // every row the transaction writes shares the same invoice id, transaction id and
        // timestamp.
        var purchaseInvoiceId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // The list names the tables the receipt touches, both directly and through the sequence,
        // movement, outbox and audit writers it calls.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "purchase_invoices",
                "purchase_invoice_lines",
                "stock_movements",
                "item_batches",
                "number_sequences",
                "outbox_messages",
                "sync_gate",
                "audit_log",
                "audit_chain"),
            (connection, ct) => ReceiveCoreAsync(connection, request, purchaseInvoiceId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    /// <summary>
    /// Refuses a delivery whose own figures are impossible before it touches the write gate, so a
    /// caller's malformed request is a clean argument error and never an anonymous CHECK failure
    /// thrown from inside the transaction.
    /// </summary>
    private static void Validate(ReceivingRequest request)
    {
        // An empty delivery would post an invoice with no lines, no batches and no stock.
        if (request.Lines.Count == 0)
        {
            throw new ArgumentException("A delivery must have at least one line.", nameof(request));
        }

        // Only invoice-level amounts are checked here; whether the discount exceeds the subtotal
        // depends on the line totals and is checked inside the transaction.
        if (request.InvoiceDiscountMinor < 0 || request.OtherChargesMinor < 0)
        {
            throw new ArgumentException(
                "An invoice discount and other charges are both amounts owed, never negative.",
                nameof(request));
        }

        // A line's identity is its item, batch number and expiry together. The same batch number
        // with a different expiry counts as a different line, and the string parts compare
        // ordinally, so case matters.
        var identity = new HashSet<(Guid ItemId, string BatchNo, string ExpiryDate)>(request.Lines.Count);
        foreach (var line in request.Lines)
        {
            // HashSet.Add returns false on the second occurrence, so the error names the first
            // repeated line found in request order.
            if (!identity.Add((line.ItemId, line.BatchNo, line.ExpiryDate)))
            {
                // Duplicates are rejected before any quantity or price check, so a request with
                // both faults reports the duplicate.
                throw new DuplicateBatchLineException(line.ItemId, line.BatchNo, line.ExpiryDate);
            }
        }

        // The checks run per line in this order, so the first failing rule on the first bad line
        // decides which message the caller sees.
        foreach (var line in request.Lines)
        {
            // A line that brings in no base units would either divide by zero when the effective
            // cost is spread over received plus bonus, or write a zero-quantity movement that moves
            // no stock at all.
            if (line.QtyBase < 1)
            {
                throw new ArgumentException(
                    FormattableString.Invariant($"A received line must bring in at least one base unit; {line.QtyBase} was given."),
                    nameof(request));
            }

            // UnitsPerPackAtPurchase must be at least 1 because it is written as the batch's
            // pack-size snapshot; QtyPacks may be zero.
            if (line.BonusQtyBase < 0 || line.QtyPacks < 0 || line.UnitsPerPackAtPurchase < 1)
            {
                throw new ArgumentException(
                    "Bonus quantity and pack count cannot be negative and a pack holds at least one unit.",
                    nameof(request));
            }

            // Every amount is checked for sign before LineTotalMilli runs, so the
            // worth-less-than-nothing test below only has to catch a discount larger than the
            // gross.
            if (line.UnitCostMilli < 0
                || line.LineDiscountMinor < 0
                || line.SalePriceAtReceiptMilli < 0
                || line.PackSalePriceAtReceiptMilli < 0)
            {
                throw new ArgumentException(
                    "No price or cost on a received line may be negative.",
                    nameof(request));
            }

            // Example: 10 units at 1200 milli with a discount of 500 is worth 11500 and passes,
            // while a discount of 12500 gives minus 500 and is refused. An overflowing product
            // throws OverflowException here instead of an ArgumentException.
            if (LineTotalMilli(line) < 0)
            {
                // A line worth less than nothing would have the pharmacy paid to take the stock,
                // and must not be recorded silently as a negative purchase.
                throw new ArgumentException(
                    FormattableString.Invariant($"Line discount {line.LineDiscountMinor} exceeds what the line costs ")
                    + FormattableString.Invariant($"({line.QtyBase} x {line.UnitCostMilli} milli); a line cannot be worth less than nothing."),
                    nameof(request));
            }
        }
    }

    /// <summary>
    /// Gross quantity times unit cost, less the line discount; bonus units are not charged and do
    /// not enter this total.
    /// </summary>
    private static long LineTotalMilli(ReceivingLine line)
        => checked(line.QtyBase * line.UnitCostMilli - line.LineDiscountMinor);

    /// <summary>
    /// The newest non-empty storage location among the item's batches in the branch, or empty when
    /// none has one — a received line never invents a location that was not read from a source
    /// already on the device.
    /// </summary>
    internal static async Task<string> ReadHomeLocationAsync(
        SqliteConnection connection,
        Guid branchId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        // The command comes from the write gate's factory, so it runs on the gated connection and
        // sees rows written earlier in the same transaction.
        var command = WriteGate.CreateCommand(connection);
        await using var commandDisposal = command.ConfigureAwait(false);
        // received_at_utc descending picks the most recently received batch, and id breaks ties
        // between batches received at the same instant. Soft-deleted batches and empty locations
        // are skipped.
        command.CommandText =
            """
            SELECT location_code
              FROM item_batches
             WHERE branch_id = @branchId
               AND item_id = @itemId
               AND is_deleted = 0
               AND location_code <> ''
             ORDER BY received_at_utc DESC, id DESC
             LIMIT 1;
            """;
        // Ids are bound through Blob so they compare in the same byte layout the batch rows are
        // written with.
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@itemId", itemId));

        // ExecuteScalar yields null when no row matches, which fails the pattern and gives the
        // empty string.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string location
            ? location
            : string.Empty;
    }

    /// <summary>
    /// Called by the gate with its connection. Everything from the settings read to the audit entry
    /// runs in order on that connection, and an exception at any step ends the receipt before it
    /// returns.
    /// </summary>
    private static async Task<ReceivingResult> ReceiveCoreAsync(
        SqliteConnection connection,
        ReceivingRequest request,
        Guid purchaseInvoiceId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        // Tenant settings supply the currency decimals, time zone and day cutoff used below.
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // The device identity supplies the branch the stock lands in and the device code that
        // scopes the invoice number.
        var (deviceId, branchId, deviceCode, tenantId, tenantCode) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

        // This runs here rather than in Validate because the currency's decimal count is only
        // known after the tenant settings are read from the database.
        RequireWholeDisplayUnits(request, settings.CurrencyDecimals);

        // Built on the receipt's fixed instant, so the business date and invoice period come from
        // the same moment every row is stamped with.
        var calendar = new BusinessCalendar(
            new FixedInstantClock(nowUtcMs),
            settings.TimeZoneId,
            settings.DayCutoffMinutes);
        var businessDate = calendar.BusinessDate();
        // One outbox context is shared by every outbox row of this receipt, tying them to the same
        // transaction id, device and user.
        var outbox = new OutboxContext(deviceId, tenantCode, branchId, tenantId, txnId, nowUtcMs, request.AppUserId);

        // Every row id below is derived from the invoice id rather than minted at random, so the
        // same invoice always names the same lines, batches and movements.
        var resolved = new List<ResolvedLine>(request.Lines.Count);
        var subtotal = 0L;
        // This loop only computes and reads. No batch of this receipt exists yet, so a fallback
        // location always comes from batches received before this delivery.
        for (var index = 0; index < request.Lines.Count; index++)
        {
            var line = request.Lines[index];
            var lineTotal = LineTotalMilli(line);
            // The divisor counts bonus units, spreading the line's cost over everything received.
            // Example: 11500 over 10 paid plus 2 bonus gives (11500 + 6) / 12 = 958 milli per
            // unit.
            var effectiveCost = EffectiveUnitCostMilli(lineTotal, checked(line.QtyBase + line.BonusQtyBase));

            // A typed location wins after trimming; one made only of spaces counts as none and
            // falls back to the item's most recent shelf in the branch.
            var location = line.LocationCode.Trim().Length > 0
                ? line.LocationCode.Trim()
                : await ReadHomeLocationAsync(connection, branchId, line.ItemId, ct).ConfigureAwait(false);

            // The labels line:N and batch:N differ by role and index, so every line and batch of
            // the invoice gets its own id, and a given index always maps to the same pair.
            resolved.Add(new ResolvedLine(
                SaleContextReader.DerivedId(purchaseInvoiceId, nowUtcMs, FormattableString.Invariant($"line:{index}")),
                SaleContextReader.DerivedId(purchaseInvoiceId, nowUtcMs, FormattableString.Invariant($"batch:{index}")),
                line,
                lineTotal,
                effectiveCost)
            {
                LocationCode = location,
            });
            // Checked so that a subtotal too large for a long throws instead of wrapping into a
            // small or negative total.
            subtotal = checked(subtotal + lineTotal);
        }

        // Example: subtotal 500, discount 800 and charges 100 give minus 200, which is refused
        // here before the first row is inserted.
        var total = checked(subtotal - request.InvoiceDiscountMinor + request.OtherChargesMinor);
        if (total < 0)
        {
            throw new InvalidOperationException(
                FormattableString.Invariant($"An invoice discount of {request.InvoiceDiscountMinor} milli exceeds a subtotal of {subtotal} plus ")
                + FormattableString.Invariant($"{request.OtherChargesMinor} of other charges; the pharmacy cannot owe less than nothing for a delivery."));
        }

        // The number is drawn only after the figures are accepted, and it is scoped to the device
        // code and the calendar's invoice period.
        var invoiceNumber = await NumberSequenceAllocator.NextFormattedAsync(
            connection, NumberSequences.PurchaseInvoice, deviceCode, calendar.InvoicePeriodKey(), nowUtcMs, ct).ConfigureAwait(false);

        // The head goes in as Draft without amounts; PostHeadAsync fills them and flips the status
        // once every line is written.
        await InsertDraftHeadAsync(
            connection, request, purchaseInvoiceId, branchId, deviceId, invoiceNumber, businessDate, nowUtcMs, ct).ConfigureAwait(false);

        // Collected in line order so the result lists batch ids in the same order as the request
        // lines.
        var batchIds = new List<Guid>(resolved.Count);
        var movements = new List<MovementRow>();
        // For each line the batch row is written first, so its id exists before the movements that
        // name it. The line row comes after them.
        for (var index = 0; index < resolved.Count; index++)
        {
            var line = resolved[index];

            // The batch is inserted with zero on hand; the received quantity is carried by the
            // movements applied next.
            await InsertBatchAsync(connection, line, request.SupplierId, branchId, nowUtcMs, ct).ConfigureAwait(false);
            batchIds.Add(line.BatchId);

            // The main and bonus labels give the two movements of one line distinct ids, derived
            // the same way as the line and batch ids.
            var mainMovementId = SaleContextReader.DerivedId(
                purchaseInvoiceId, nowUtcMs, FormattableString.Invariant($"main:{index}"));
            // The paid quantity moves in as PurchaseIn with the Main role, at the line's effective
            // unit cost rather than its invoice unit cost.
            var main = new MovementRow(mainMovementId, line, line.Source.QtyBase, "PurchaseIn", "Main");
            await ApplyMovementAsync(
                connection, line, main.MovementId, main.MovementType, main.MovementRole, main.QtyDelta,
                purchaseInvoiceId, branchId, request.AppUserId, deviceId, nowUtcMs, businessDate, ct).ConfigureAwait(false);
            movements.Add(main);

            // A bonus movement is written only for a positive bonus, so a line without one
            // produces a single movement.
            if (line.Source.BonusQtyBase > 0)
            {
                var bonusMovementId = SaleContextReader.DerivedId(
                    purchaseInvoiceId, nowUtcMs, FormattableString.Invariant($"bonus:{index}"));
                // Example: 10 paid and 2 bonus give movements of +10 and +2, matching the batch's
                // received quantity of 12, both at 958 milli.
                var bonus = new MovementRow(bonusMovementId, line, line.Source.BonusQtyBase, "PurchaseBonusIn", "Bonus");
                await ApplyMovementAsync(
                    connection, line, bonus.MovementId, bonus.MovementType, bonus.MovementRole, bonus.QtyDelta,
                    purchaseInvoiceId, branchId, request.AppUserId, deviceId, nowUtcMs, businessDate, ct).ConfigureAwait(false);
                movements.Add(bonus);
            }

            // Line numbers are one-based in request order.
            await InsertLineAsync(connection, line, purchaseInvoiceId, branchId, index + 1, nowUtcMs, ct).ConfigureAwait(false);
        }

        // Posting comes after every line, batch and movement, so a failure in any of them leaves
        // nothing posted.
        await PostHeadAsync(
            connection, purchaseInvoiceId, subtotal, request.InvoiceDiscountMinor,
            request.OtherChargesMinor, total, request.AppUserId, nowUtcMs, ct).ConfigureAwait(false);

        // The head's outbox row depends on nothing and carries the same money figures just posted.
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            Id: purchaseInvoiceId,
            EntityType: "PurchaseInvoice",
            EntityId: purchaseInvoiceId,
            Operation: OutboxOperation.Insert,
            LedgerClass: "money",
            ParentType: "PurchaseInvoice",
            ParentId: purchaseInvoiceId,
            PayloadJson: new CanonicalJsonBuilder()
                .AddId("purchase_invoice_id", purchaseInvoiceId)
                .AddId("branch_id", branchId)
                .AddId("supplier_id", request.SupplierId)
                .Add("invoice_number", invoiceNumber)
                .Add("supplier_invoice_no", request.SupplierInvoiceNo)
                .Add("invoice_date", request.InvoiceDate)
                .Add("business_date", businessDate)
                .Add("subtotal_amount", subtotal)
                .Add("discount_amount", request.InvoiceDiscountMinor)
                .Add("other_charges_amount", request.OtherChargesMinor)
                .Add("total_amount", total)
                .Build(),
            DependsOn: [],
            Priority: 100), ct).ConfigureAwait(false);

        foreach (var line in resolved)
        {
            // Each line's row depends on the head, so it is ordered after the invoice it belongs
            // to.
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                Id: line.LineId,
                EntityType: "PurchaseInvoiceLine",
                EntityId: line.LineId,
                Operation: OutboxOperation.Insert,
                LedgerClass: "money",
                ParentType: "PurchaseInvoice",
                ParentId: purchaseInvoiceId,
                PayloadJson: new CanonicalJsonBuilder()
                    .AddId("purchase_invoice_line_id", line.LineId)
                    .AddId("purchase_invoice_id", purchaseInvoiceId)
                    .AddId("item_id", line.Source.ItemId)
                    .AddId("item_batch_id", line.BatchId)
                    .Add("qty_base", line.Source.QtyBase)
                    .Add("bonus_qty_base", line.Source.BonusQtyBase)
                    .Add("unit_cost", line.Source.UnitCostMilli)
                    .Add("effective_unit_cost", line.EffectiveUnitCostMilli)
                    .Add("line_discount_amount", line.Source.LineDiscountMinor)
                    .Add("line_total_amount", line.LineTotalMilli)
                    .Build(),
                DependsOn: [purchaseInvoiceId],
                Priority: 100), ct).ConfigureAwait(false);

            // Unlike the line and movement rows, the batch row is in the master ledger class. Its
            // purchase price is the effective unit cost, and its received quantity includes bonus
            // units, as in the batch insert.
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                Id: line.BatchId,
                EntityType: "ItemBatch",
                EntityId: line.BatchId,
                Operation: OutboxOperation.Insert,
                LedgerClass: "master",
                ParentType: "PurchaseInvoice",
                ParentId: purchaseInvoiceId,
                PayloadJson: new CanonicalJsonBuilder()
                    .AddId("batch_id", line.BatchId)
                    .AddId("branch_id", branchId)
                    .AddId("item_id", line.Source.ItemId)
                    .Add("batch_no", line.Source.BatchNo)
                    .Add("expiry_date", line.Source.ExpiryDate)
                    .Add("purchase_price", line.EffectiveUnitCostMilli)
                    .Add("sale_price", line.Source.SalePriceAtReceiptMilli)
                    .Add("pack_sale_price", line.Source.PackSalePriceAtReceiptMilli)
                    .Add("location_code", line.LocationCode)
                    .Add("qty_received_base", checked(line.Source.QtyBase + line.Source.BonusQtyBase))
                    .Build(),
                DependsOn: [purchaseInvoiceId],
                Priority: 100), ct).ConfigureAwait(false);
        }

        // Movements are queued in the order they were applied, main before bonus within each line.
        foreach (var movement in movements)
        {
            // Each movement row depends on both the head and its batch, so it cannot be ordered
            // ahead of the batch it moves stock into.
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                Id: movement.MovementId,
                EntityType: "StockMovement",
                EntityId: movement.MovementId,
                Operation: OutboxOperation.Insert,
                LedgerClass: "money",
                ParentType: "PurchaseInvoice",
                ParentId: purchaseInvoiceId,
                PayloadJson: new CanonicalJsonBuilder()
                    .AddId("movement_id", movement.MovementId)
                    .AddId("branch_id", branchId)
                    .AddId("item_batch_id", movement.Line.BatchId)
                    .AddId("item_id", movement.Line.Source.ItemId)
                    .Add("qty_delta", movement.QtyDelta)
                    .Add("unit_cost", movement.Line.EffectiveUnitCostMilli)
                    .Add("movement_type", movement.MovementType)
                    .Add("movement_role", movement.MovementRole)
                    .Add("ref_type", "PurchaseInvoice")
                    .AddId("ref_id", purchaseInvoiceId)
                    .Add("business_date", businessDate)
                    .AddId("ref_line_id", movement.Line.LineId)
                    .Build(),
                DependsOn: [purchaseInvoiceId, movement.Line.BatchId],
                Priority: 100), ct).ConfigureAwait(false);
        }

        // The audit id uses its own audit label, and the amount recorded is the posted invoice
        // total.
        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
            Id: SaleContextReader.DerivedId(purchaseInvoiceId, nowUtcMs, "audit"),
            OccurredAtUnixMs: nowUtcMs,
            BusinessDate: businessDate,
            AppUserId: request.AppUserId,
            DeviceId: deviceId,
            Action: "StockAdjusted",
            Severity: "Info",
            EntityType: "purchase_invoice",
            EntityId: purchaseInvoiceId,
            BeforeJson: string.Empty,
            AfterJson: string.Empty,
            AmountImpactMinor: total,
            Note: FormattableString.Invariant($"Received {resolved.Count} line(s) on purchase invoice {invoiceNumber}.")), ct).ConfigureAwait(false);

        // Invoice id, allocated number, posted total and the batch ids in line order.
        return new ReceivingResult(purchaseInvoiceId, invoiceNumber, total, batchIds);
    }

    /// <summary>
    /// The invoice discount and every line discount must land on a whole display unit for the
    /// pharmacy's own currency, or the codec refuses it here — clean, before anything is written.
    /// </summary>
    private static void RequireWholeDisplayUnits(ReceivingRequest request, int currencyDecimals)
    {
        // The invoice discount is checked first, then each line discount in request order, so the
        // first amount that is not a whole display unit is the one reported.
        HandEnteredMoney.RequireWholeDisplayUnits(
            SaleMoneyInput.InvoiceDiscount, request.InvoiceDiscountMinor, currencyDecimals);

        foreach (var line in request.Lines)
        {
            HandEnteredMoney.RequireWholeDisplayUnits(
                SaleMoneyInput.LineDiscount, line.LineDiscountMinor, currencyDecimals);
        }
    }

    /// <summary>
    /// Writes the head with identity, dates and status only. Its amounts are written afterwards by
    /// PostHeadAsync.
    /// </summary>
    private static async Task InsertDraftHeadAsync(
        SqliteConnection connection,
        ReceivingRequest request,
        Guid purchaseInvoiceId,
        Guid branchId,
        Guid deviceId,
        string invoiceNumber,
        string businessDate,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandDisposal = command.ConfigureAwait(false);
        // received_at_utc, created_at_utc and updated_at_utc all take the receipt's one instant.
        command.CommandText =
            """
            INSERT INTO purchase_invoices
                (id, branch_id, invoice_number, supplier_invoice_no, supplier_id,
                 invoice_date, due_date, received_at_utc, business_date, status,
                 device_id, created_by_user_id, notes, created_at_utc, updated_at_utc)
            VALUES
                (@id, @branchId, @invoiceNumber, @supplierInvoiceNo, @supplierId,
                 @invoiceDate, @dueDate, @now, @businessDate, 'Draft',
                 @deviceId, @userId, @notes, @now, @now);
            """;
        command.Parameters.Add(Blob("@id", purchaseInvoiceId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(new SqliteParameter("@invoiceNumber", invoiceNumber));
        command.Parameters.Add(new SqliteParameter("@supplierInvoiceNo", request.SupplierInvoiceNo));
        command.Parameters.Add(Blob("@supplierId", request.SupplierId));
        command.Parameters.Add(new SqliteParameter("@invoiceDate", request.InvoiceDate));
        // A missing due date is stored as SQL NULL rather than an empty string.
        command.Parameters.Add(new SqliteParameter("@dueDate", request.DueDate ?? (object)DBNull.Value));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@businessDate", businessDate));
        command.Parameters.Add(Blob("@deviceId", deviceId));
        command.Parameters.Add(Blob("@userId", request.AppUserId));
        // Absent notes are stored as an empty string, not NULL.
        command.Parameters.Add(new SqliteParameter("@notes", request.Notes ?? string.Empty));

        // The catch filter passes every other SqliteException through unchanged, including other
        // constraint failures.
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception) when (IsDuplicateSupplierReference(exception))
        {
            // The database's unique index on the supplier's reference is what actually holds;
            // its violation is re-raised as this layer's own exception rather than letting the
            // database's error code and message escape upward.
            throw new DuplicateSupplierInvoiceException(
                request.SupplierId, request.SupplierInvoiceNo, exception);
        }
    }

    /// <summary>
    /// Distinguishes the one unique constraint a reviewer can act on from any other unique
    /// collision, leaving every other <see cref="SqliteException"/> to propagate as itself.
    /// </summary>
    private static bool IsDuplicateSupplierReference(SqliteException exception)
        => exception.SqliteErrorCode == SqliteConstraintErrorCode
            && exception.Message.Contains(
                "purchase_invoices.supplier_invoice_no",
                StringComparison.Ordinal);

    /// <summary>
    /// Writes the batch at the line's effective cost, with the shelf resolved earlier and the
    /// line's id as its purchase line.
    /// </summary>
    private static async Task InsertBatchAsync(
        SqliteConnection connection,
        ResolvedLine line,
        Guid supplierId,
        Guid branchId,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandDisposal = command.ConfigureAwait(false);
        // qty_on_hand_base is a literal 0 in the insert; the quantity arrives through the stock
        // movements applied right after.
        command.CommandText =
            """
            INSERT INTO item_batches
                (id, branch_id, item_id, batch_no, expiry_date, purchase_price, sale_price,
                 pack_sale_price, units_per_pack_snapshot, qty_received_base, qty_on_hand_base,
                 supplier_id, purchase_invoice_line_id, location_code,
                 received_at_utc, created_at_utc, updated_at_utc)
            VALUES
                (@id, @branchId, @itemId, @batchNo, @expiry, @purchase, @sale,
                 @packSale, @unitsPerPack, @received, 0,
                 @supplierId, @lineId, @locationCode, @now, @now, @now);
            """;
        command.Parameters.Add(Blob("@id", line.BatchId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@itemId", line.Source.ItemId));
        command.Parameters.Add(new SqliteParameter("@batchNo", line.Source.BatchNo));
        command.Parameters.Add(new SqliteParameter("@expiry", line.Source.ExpiryDate));
        // The batch's purchase price is the bonus-adjusted effective cost, not the supplier's
        // invoice unit cost.
        command.Parameters.Add(new SqliteParameter("@purchase", line.EffectiveUnitCostMilli));
        command.Parameters.Add(new SqliteParameter("@sale", line.Source.SalePriceAtReceiptMilli));
        command.Parameters.Add(new SqliteParameter("@packSale", line.Source.PackSalePriceAtReceiptMilli));
        command.Parameters.Add(new SqliteParameter("@unitsPerPack", line.Source.UnitsPerPackAtPurchase));
        // Received quantity counts paid plus bonus units, checked against overflow.
        command.Parameters.Add(new SqliteParameter("@received", checked(line.Source.QtyBase + line.Source.BonusQtyBase)));
        command.Parameters.Add(Blob("@supplierId", supplierId));
        // Links the batch to its invoice line by the line's derived id, which is known before the
        // line row itself is inserted.
        command.Parameters.Add(Blob("@lineId", line.LineId));
        command.Parameters.Add(new SqliteParameter("@locationCode", line.LocationCode));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies one movement for a line, drawing a fresh device sequence value for each call.
    /// </summary>
    private static async Task ApplyMovementAsync(
        SqliteConnection connection,
        ResolvedLine line,
        Guid movementId,
        string movementType,
        string movementRole,
        long qtyDelta,
        Guid purchaseInvoiceId,
        Guid branchId,
        Guid appUserId,
        Guid deviceId,
        long nowUtcMs,
        string businessDate,
        CancellationToken cancellationToken)
    {
        // Each movement draws its own value, so a line with bonus consumes two values, main before
        // bonus.
        var devSeqStockMovement = await NumberSequenceAllocator.NextValueAsync(
            connection, NumberSequences.DeviceSeqStockMovements, string.Empty, nowUtcMs, cancellationToken).ConfigureAwait(false);

        // UnitPriceMilli is 0 because a purchase records cost only; the source document fields tie
        // the movement to this invoice and line.
        await StockMovementWriter.ApplyAsync(connection, new MovementRequest(
            MovementId: movementId,
            BranchId: branchId,
            MovementType: movementType,
            ItemId: line.Source.ItemId,
            ItemBatchId: line.BatchId,
            QtyDelta: qtyDelta,
            UnitCostMilli: line.EffectiveUnitCostMilli,
            UnitPriceMilli: 0,
            SourceDocType: "PurchaseInvoice",
            SourceDocId: purchaseInvoiceId,
            SourceDocLineId: line.LineId,
            ReasonCode: string.Empty,
            Notes: string.Empty,
            AppUserId: appUserId,
            ApprovedByUserId: null,
            DeviceId: deviceId,
            DeviceSequence: devSeqStockMovement,
            OccurredAtUtc: nowUtcMs,
            BusinessDate: businessDate,
            MovementRole: movementRole), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the invoice line with both the supplier's unit cost and the derived effective cost,
    /// plus the sale prices captured at receipt.
    /// </summary>
    private static async Task InsertLineAsync(
        SqliteConnection connection,
        ResolvedLine line,
        Guid purchaseInvoiceId,
        Guid branchId,
        int lineNo,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandDisposal = command.ConfigureAwait(false);
        command.CommandText =
            """
            INSERT INTO purchase_invoice_lines
                (id, branch_id, purchase_invoice_id, line_no, item_id, item_batch_id,
                 batch_no, expiry_date, qty_packs, units_per_pack_at_purchase,
                 qty_base, bonus_qty_base, unit_cost, effective_unit_cost,
                 line_discount_amount, line_total_amount,
                 sale_price_at_receipt, pack_sale_price_at_receipt, created_at_utc, updated_at_utc)
            VALUES
                (@id, @branchId, @invoiceId, @lineNo, @itemId, @batchId,
                 @batchNo, @expiry, @qtyPacks, @unitsPerPack,
                 @qtyBase, @bonus, @unitCost, @effectiveCost,
                 @lineDiscount, @lineTotal,
                 @salePrice, @packSalePrice, @now, @now);
            """;
        command.Parameters.Add(Blob("@id", line.LineId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@invoiceId", purchaseInvoiceId));
        // lineNo is passed in as the request index plus one.
        command.Parameters.Add(new SqliteParameter("@lineNo", lineNo));
        command.Parameters.Add(Blob("@itemId", line.Source.ItemId));
        command.Parameters.Add(Blob("@batchId", line.BatchId));
        command.Parameters.Add(new SqliteParameter("@batchNo", line.Source.BatchNo));
        command.Parameters.Add(new SqliteParameter("@expiry", line.Source.ExpiryDate));
        command.Parameters.Add(new SqliteParameter("@qtyPacks", line.Source.QtyPacks));
        command.Parameters.Add(new SqliteParameter("@unitsPerPack", line.Source.UnitsPerPackAtPurchase));
        command.Parameters.Add(new SqliteParameter("@qtyBase", line.Source.QtyBase));
        command.Parameters.Add(new SqliteParameter("@bonus", line.Source.BonusQtyBase));
        command.Parameters.Add(new SqliteParameter("@unitCost", line.Source.UnitCostMilli));
        command.Parameters.Add(new SqliteParameter("@effectiveCost", line.EffectiveUnitCostMilli));
        command.Parameters.Add(new SqliteParameter("@lineDiscount", line.Source.LineDiscountMinor));
        command.Parameters.Add(new SqliteParameter("@lineTotal", line.LineTotalMilli));
        command.Parameters.Add(new SqliteParameter("@salePrice", line.Source.SalePriceAtReceiptMilli));
        command.Parameters.Add(new SqliteParameter("@packSalePrice", line.Source.PackSalePriceAtReceiptMilli));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills the totals and moves the head from Draft to Posted as the transaction's last invoice
    /// write. It starts the invoice unpaid, with paid amount zero.
    /// </summary>
    private static async Task PostHeadAsync(
        SqliteConnection connection,
        Guid purchaseInvoiceId,
        long subtotal,
        long invoiceDiscount,
        long otherCharges,
        long total,
        Guid appUserId,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandDisposal = command.ConfigureAwait(false);
        // The status condition in the WHERE clause keeps this update from posting a head that is
        // no longer a Draft, and row_version advances by one on posting.
        command.CommandText =
            """
            UPDATE purchase_invoices
               SET subtotal_amount      = @subtotal,
                   discount_amount      = @discount,
                   other_charges_amount = @otherCharges,
                   total_amount         = @total,
                   paid_amount          = 0,
                   payment_status       = 'Unpaid',
                   status               = 'Posted',
                   posted_at_utc        = @now,
                   posted_by_user_id    = @userId,
                   row_version          = row_version + 1,
                   updated_at_utc       = @now
             WHERE id = @id AND status = 'Draft';
            """;
        command.Parameters.Add(new SqliteParameter("@subtotal", subtotal));
        command.Parameters.Add(new SqliteParameter("@discount", invoiceDiscount));
        command.Parameters.Add(new SqliteParameter("@otherCharges", otherCharges));
        command.Parameters.Add(new SqliteParameter("@total", total));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@userId", appUserId));
        command.Parameters.Add(Blob("@id", purchaseInvoiceId));

        // ExecuteNonQuery returns the number of rows updated; exactly one means the head was found
        // in Draft and posted.
        var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        if (affected != 1)
        {
            // The head was just inserted as a Draft by this very transaction, so anything other
            // than one posted row is a lifecycle violation rather than an absent row.
            throw new InvalidOperationException(
                $"Purchase invoice {purchaseInvoiceId} was not a Draft when its own transaction tried to post it; nothing was received.");
        }
    }

    /// <summary>
    /// Every Guid parameter in this class goes through here, so the ids written and the ids
    /// compared in the location query share one byte layout.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id)
        => new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>
    /// Everything derivable from the caller's own <see cref="ReceivingRequest"/> but held for the
    /// rest of the transaction: derived row ids, the line's own locally-computed totals.
    /// </summary>
    private sealed record ResolvedLine(
        Guid LineId,
        Guid BatchId,
        ReceivingLine Source,
        long LineTotalMilli,
        long EffectiveUnitCostMilli)
    {
        /// <summary>
        /// The shelf the received batch landed on: the line's own entry when the reviewer typed
        /// one, otherwise the newest non-empty location among the same item's batches in the
        /// branch. Filled only at execution time, after <see cref="ResolvedLine"/> is constructed,
        /// because reading an existing row's location is itself a read inside the write
        /// transaction rather than something derivable from the request alone.
        /// </summary>
        public string LocationCode { get; init; } = string.Empty;
    }

    /// <summary>
    /// One stock-movement row this transaction applies, carried forward so the outbox entries
    /// built afterwards can name each movement's own offline-assigned id and role rather than
    /// re-deriving them.
    /// </summary>
    private sealed record MovementRow(
        Guid MovementId,
        ResolvedLine Line,
        long QtyDelta,
        string MovementType,
        string MovementRole);

    /// <summary>
    /// A clock pinned to the receipt's own instant, so the business date matches the timestamp
    /// every row of the transaction carries.
    /// </summary>
    private sealed class FixedInstantClock : IClock
    {
        /// <summary>
        /// The one instant the clock always reports.
        /// </summary>
        private readonly long _unixMillisecondsUtc;

        public FixedInstantClock(long unixMillisecondsUtc)
        {
            _unixMillisecondsUtc = unixMillisecondsUtc;
        }

        /// <summary>
        /// Returns the same value on every call, so repeated calendar queries cannot drift across a
        /// midnight or period boundary.
        /// </summary>
        public long UnixMillisecondsUtc() => _unixMillisecondsUtc;
    }
}

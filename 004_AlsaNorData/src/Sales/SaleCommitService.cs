/*
 * Prices, previews and records a sale: two read-only previews and one commit all run the same FEFO
 * allocation, line pricing and totals code, so the screen and the stored sale agree. The previews
 * open their own read connection and use the live clock. CommitAsync pins one instant and id, then
 * runs CommitCoreAsync on the connection the write gate supplies. That body writes, in order,
 * shortage adjustments, per-batch dispense movements, the sale header, sale lines, payments, an
 * optional cash movement, and finally one outbox row per written entity. Nothing is shared between
 * calls except the three injected dependencies.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Sales;

/// <summary>
/// The hardest write path in the system. One call records a whole sale FEFO-allocated across
/// batches, with invoice totals distributed exactly, payments matched, stock and cash
/// movements logged, the sale and every movement composed into the outbox in the same
/// transaction, and a credit sale's balance raised - or, if anything refuses, nothing at all.
///
/// <para>
/// The tenant's settings, this device's identity and its branch are read inside the same call;
/// the business date comes from the injected clock, pinned once per commit. A line's pack price
/// depends on whether the customer on the sale is a wholesale one.
/// </para>
/// </summary>
public sealed class SaleCommitService
{
    /// <summary>A completed sale - the only status this module writes.</summary>
    private const string CompletedStatus = "Completed";

    /// <summary>What a dispense is recorded as in the stock ledger.</summary>
    private const string DispenseMovementType = "SaleOut";

    /// <summary>What a recorded shortage is recorded as in the stock ledger.</summary>
    private const string ShortageMovementType = "AdjustmentIn";

    /// <summary>The payment tenders the <c>sales.payment_method</c> header column accepts.</summary>
    private static readonly HashSet<string> HeaderPaymentMethods = new(StringComparer.Ordinal)
    {
        "Cash", "Card", "Mixed", "Credit", "Insurance", "Transfer",
    };

    /// <summary>
    /// The only route by which this class writes: CommitAsync hands its whole body to the gate
    /// together with the declared write intent.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    /// <summary>
    /// Used only by the two dry runs, which each open a read connection and dispose it when the
    /// method returns.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;
    /// <summary>
    /// Read live by the dry runs through BusinessCalendar, but read exactly once per commit, whose
    /// instant is then pinned for the rest of that commit.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>Wires the service to the one seam that may mutate, the connection source it checks out of for the advisory reads, and the clock it pins per commit.</summary>
    public SaleCommitService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        // Fails at construction rather than at the first preview or commit that would dereference
        // the missing dependency.
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// The normative FEFO preview: for each draft line, the allocation the commit would
    /// produce, without writing anything. Shortages come back as partial results, not
    /// exceptions, so the sell screen can show every shortfall at once.
    /// </summary>
    public async Task<IReadOnlyList<AllocationResult>> DryRunAllocateAsync(SaleDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The preview reads through its own read connection and not through the write gate, so
        // nothing it does can write.
        await using SqliteConnection connection = _connections.OpenRead();
        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
        // Built on the live clock with the tenant's time zone and day cutoff; the resulting date
        // is what the allocator compares batch expiries against.
        BusinessCalendar calendar = new(_clock, settings.TimeZoneId, settings.DayCutoffMinutes);
        string today = calendar.Today();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        Dictionary<Guid, long> reserved = new();
        List<AllocationResult> results = [];
        foreach (SaleDraftLine line in draft.Lines)
        {
            IReadOnlyList<BatchSnapshot> candidates = await ItemBatchStore
                .ReadAllocationCandidatesAsync(connection, branchId, line.ItemId, cancellationToken).ConfigureAwait(false);
            // A partial allocation comes back as a result with IsComplete false instead of an
            // exception, so every line is still previewed. ForcedBatchId is passed straight
            // through to the allocator.
            AllocationResult allocation = FefoAllocator.Allocate(Reserve(candidates, reserved), line.QtyBase, today, line.ForcedBatchId);
            results.Add(allocation);
            // results[^1] is the allocation just added; its parts are charged to the reservation
            // map before the next line reads its candidates.
            foreach (AllocationPart part in results[^1].Parts)
            {
                reserved[part.ItemBatchId] = reserved.GetValueOrDefault(part.ItemBatchId) + part.QtyBase;
            }
        }

        // One result per draft line, in draft order.
        return results;
    }

    /// <summary>
    /// The live screen's arithmetic: for each draft line, the FEFO preview and the resolved
    /// money for that line's qty, plus the whole basket's totals - without writing anything.
    /// Runs the same pricing and totals the commit does, so the cart, the payment box
    /// and <see cref="CommitAsync"/> cannot disagree on a figure.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The cash due is what the draft's single cash tender must cover once every non-Cash
    /// figure is taken exactly as typed - the same derivation <see cref="CommitAsync"/> persists.
    /// <see cref="ResolveCashSlice"/> also centralises the rule that a draft carries at most one
    /// cash tender.
    /// </para>
    /// <para>
    /// The rounded cash due is the total a bare cash payment of the exact (unrounded) total would
    /// come to under the tenant's <c>cash_rounding_step</c>; it is 0 when nothing is due.
    /// </para>
    /// </remarks>
    public async Task<DryRunTotals> DryRunTotalsAsync(SaleDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        await using SqliteConnection connection = _connections.OpenRead();

        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
        // Hand-entered figures that are not whole display units are refused before any item or
        // batch is read.
        RequireWholeDisplayUnits(draft, settings.CurrencyDecimals);
        BusinessCalendar calendar = new(_clock, settings.TimeZoneId, settings.DayCutoffMinutes);
        string today = calendar.Today();
        // A value of 0 or less switches the near-expiry warning off (see NearestExpiryWithin).
        int nearExpiryWarnDays = await SaleContextReader.ReadNearExpiryWarnDaysAsync(connection, cancellationToken).ConfigureAwait(false);
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        // False when the draft has no customer; the && short-circuits, so no customer read happens
        // in that case.
        bool customerIsWholesale = draft.CustomerId is { } previewCustomerId
            && await CustomerStore.ReadIsWholesaleAsync(connection, previewCustomerId, cancellationToken).ConfigureAwait(false);

        Dictionary<Guid, long> reserved = new();
        List<DryRunLine> lines = [];
        List<TotalsLine> totalsLines = [];
        bool complete = true;
        int lineNo = 0;
        foreach (SaleDraftLine line in draft.Lines)
        {
            lineNo++;
            // An unknown item fails the whole preview, unlike a stock shortage, which only marks
            // the line incomplete.
            ItemCard card = await ItemStore.ReadAsync(connection, line.ItemId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Item {line.ItemId} does not exist.");
            IReadOnlyList<BatchSnapshot> candidates = await ItemBatchStore
                .ReadAllocationCandidatesAsync(connection, branchId, line.ItemId, cancellationToken).ConfigureAwait(false);
            // Same reservation scheme as DryRunAllocateAsync, so two lines for the same item do
            // not both count the same stock.
            AllocationResult allocation = FefoAllocator.Allocate(Reserve(candidates, reserved), line.QtyBase, today, line.ForcedBatchId);
            foreach (AllocationPart part in allocation.Parts)
            {
                reserved[part.ItemBatchId] = reserved.GetValueOrDefault(part.ItemBatchId) + part.QtyBase;
            }

            // Starts true and turns false as soon as any line is short. An empty draft therefore
            // reports complete.
            complete &= allocation.IsComplete;
            // The line's money is priced for the whole requested quantity, independent of how many
            // batches the allocation spans; the wholesale flag picks the pack price.
            LineAmounts whole = LineRounding.ForLine(
                line.QtyBase, card.ToPackModel(), PricePerPack(card, customerIsWholesale),
                Money.FromMilli(card.DefaultSalePriceMilli), settings.CurrencyDecimals, card.ToSaleMode(), settings.CashRoundingStepMinor);
            // The preview's id is derived from the item and the draft line's number - nothing in
            // it is persisted, it only has to be unique within the preview's own cart.
            Guid previewLineId = SaleContextReader.DerivedId(line.ItemId, 0L, $"preview:{lineNo}");
            DryRunLine previewLine = new(
                lineNo,
                line.ItemId,
                card.NameAr,
                line.QtyBase,
                whole.GrossAmountMilli,
                line.LineDiscountMinor,
                allocation,
                NearestExpiryWithin(allocation, today, nearExpiryWarnDays),
                IsBelowCost(allocation, whole.GrossAmountMilli, line.LineDiscountMinor),
                card.RequiresPrescription,
                card.IsControlled);
            lines.Add(previewLine);
            // Totals are keyed by the preview id and carry the whole line's gross with its typed
            // line discount.
            totalsLines.Add(new TotalsLine(previewLineId, whole.GrossAmountMilli, line.LineDiscountMinor));
        }

        // Every drafted payment is passed through exactly as typed; the cash residual rework that
        // the commit applies is not done here.
        IReadOnlyList<TotalsPayment> drafted = [.. draft.Payments.Select(p => new TotalsPayment(p.Method, p.AmountMinor, p.AmountTenderedMinor, p.ChangeMinor))];
        // The same totals routine the commit uses, fed the same line discounts, invoice discount,
        // payments and rounding step.
        SaleTotals totals = SaleTotalsCalculator.Compute(totalsLines, draft.InvoiceDiscountMinor, drafted, settings.CashRoundingStepMinor);
        // What a bare cash payment of the exact, unrounded total would come to at the register.
        long exactDue = checked(totals.TotalMinor - totals.RoundingAdjustmentMinor);
        // Recomputes the totals as if one cash payment of exactly exactDue were made, and reports
        // the TotalMinor that results. When nothing is due it is 0 and no zero-amount cash payment
        // is fed in.
        long roundedCashDue = exactDue == 0
            ? 0L
            : SaleTotalsCalculator.Compute(
                totalsLines, draft.InvoiceDiscountMinor, [new TotalsPayment("Cash", exactDue, exactDue, 0L)], settings.CashRoundingStepMinor).TotalMinor;

        return new DryRunTotals(
            lines,
            totals,
            ResolveCashSlice(draft.Payments, totals).AmountMinor,
            settings.CashRoundingStepMinor,
            complete,
            IsBasketBelowCost(lines, totals, complete),
            new ClinicalScreening(lines.Count,
                lines.Count(l => l.RequiresPrescription),
                lines.Count(l => l.IsControlled)),
            roundedCashDue);
    }

    /// <summary>
    /// The basket's cost check: only with a complete allocation on every line, the basket's
    /// total against every allocated part's qty × its batch's unit cost.
    /// </summary>
    private static bool IsBasketBelowCost(IReadOnlyList<DryRunLine> lines, SaleTotals totals, bool complete)
    {
        // A partial allocation would leave the cost of the missing quantity out of the sum, so no
        // verdict is given.
        if (!complete)
        {
            return false;
        }

        long totalCost = 0;
        foreach (DryRunLine line in lines)
        {
            foreach (AllocationPart part in line.Allocation.Parts)
            {
                // checked covers the multiplication as well as the addition, so an overflowing
                // cost throws OverflowException rather than wrapping.
                totalCost = checked(totalCost + (part.QtyBase * part.UnitCostMilli));
            }
        }

        // Zero-cost baskets never flag. Example: parts of 3 × 200 and 2 × 200 cost 1000, so a
        // basket total of 900 flags while 1000 does not.
        return totalCost > 0 && totals.TotalMinor < totalCost;
    }

    /// <summary>
    /// Whether a line sells below its cost: only with a complete allocation and a positive cost,
    /// comparing the line net of its discount against the cost of the batches it draws from.
    /// </summary>
    private static bool IsBelowCost(AllocationResult allocation, long grossMilli, long discountMinor)
    {
        // Same rule as the basket check: a short line gets no below-cost verdict.
        if (!allocation.IsComplete)
        {
            return false;
        }

        // Each part at the cost of the batch it came from.
        long costMilli = 0;
        foreach (AllocationPart part in allocation.Parts)
        {
            costMilli = checked(costMilli + (part.QtyBase * part.UnitCostMilli));
        }

        // Example: gross 1200 less discount 300 leaves 900, below a cost of 1000, so the line
        // flags. At a cost of exactly 900 it would not.
        return costMilli > 0 && grossMilli - discountMinor < costMilli;
    }

    /// <summary>
    /// The FEFO part with the nearest expiry inside the warn window. <paramref name="warnDays"/>
    /// is <c>0</c> to disable; an expired part (days away &lt; 0) reads as today.
    /// </summary>
    private static NearExpiryWarning? NearestExpiryWithin(AllocationResult allocation, string today, int warnDays)
    {
        // Disabled window, or nothing allocated (for example a line with no stock), means no
        // warning.
        if (warnDays <= 0 || allocation.Parts.Count == 0)
        {
            return null;
        }

        // An unparseable business date yields no warning rather than an exception.
        if (!DateOnly.TryParseExact(today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly todayDate))
        {
            return null;
        }

        NearExpiryWarning? nearest = null;
        foreach (AllocationPart part in allocation.Parts)
        {
            // Dates are parsed strictly as yyyy-MM-dd with the invariant culture. An unparseable
            // expiry counts as 0 days away, so it always falls inside any enabled window.
            int days = DateOnly.TryParseExact(part.ExpiryDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly expiry)
                ? expiry.DayNumber - todayDate.DayNumber : 0;
            // Already-expired parts are clamped to 0, so they read as expiring today rather than
            // as a negative count.
            if (days < 0)
            {
                days = 0;
            }

            // The strict < keeps the first part on a tie. With warnDays 30 and parts 45, 12 and 12
            // days away, the first 12-day part wins and the 45-day part is outside the window.
            if (days <= warnDays && (nearest is null || days < nearest.DaysAway))
            {
                nearest = new NearExpiryWarning(part.BatchNo, part.ExpiryDate, days);
            }
        }

        return nearest;
    }

    /// <summary>
    /// Runs the whole write path: completeness check, totals and payment matching, credit
    /// limit, FEFO allocation, and one atomic transaction for every row and every outbox
    /// message - or nothing at all.
    /// </summary>
    /// <exception cref="PaymentMismatchException">The draft's payments do not sum to its total; nothing is written.</exception>
    /// <exception cref="StockShortageException">A line asks for more than its batches hold; nothing is written.</exception>
    /// <exception cref="CreditLimitExceededException">The credit portion would push the customer past their limit.</exception>
    public Task<SaleCommitResult> CommitAsync(SaleDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Checked before the gate is entered, so an empty draft never reaches a transaction.
        if (draft.Lines.Count == 0)
        {
            throw new ArgumentException("A sale must have at least one line.", nameof(draft));
        }

        // Every derived id in the commit (lines, movements, payments, adjustments, cash movement)
        // is computed from this id, the pinned instant and a per-row tag.
        Guid saleId = Ids.NewId();
        // One business event's trace id, drawn before the row commit and handed through to
        // every outbox message of the sale.
        Guid txnId = TxnId.New();
        // Read once, here and outside the gate, so every timestamp, business date and period key
        // in the commit comes from the instant the commit was requested.
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        // Declarative write-set: every table the commit reads or writes inside a sale, so no
        // conflicting write can interleave between the allocator's reads and the commit.
        WriteIntent intent = WriteIntent.On(
            "sales", "sale_lines", "sale_payments", "cash_movements", "stock_movements",
            "item_batches", "number_sequences", "outbox_messages", "sync_gate");
        // CommitAsync is not itself async, so the ArgumentNullException and ArgumentException
        // above are thrown straight from the call rather than surfacing through the returned task.
        return _gate.ExecuteAsync(intent, (connection, token) => CommitCoreAsync(connection, draft, saleId, txnId, nowUtcMs, token), cancellationToken);
    }

    /// <summary>The commit's whole body: resolution, FEFO allocation and payment matching inside the worker's transaction.</summary>
    private static async Task<SaleCommitResult> CommitCoreAsync(
        SqliteConnection connection, SaleDraft draft, Guid saleId, Guid txnId, long nowUtcMs, CancellationToken ct)
    {
        // Settings and device identity are read on the gate's connection, so they reflect the
        // database at commit time, not at preview time.
        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        (Guid deviceId, Guid branchId, string deviceCode, Guid foundationId, string tenantCode) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // Repeated here because a commit does not depend on a preview having been run first.
        RequireWholeDisplayUnits(draft, settings.CurrencyDecimals);
        // The pinned clock makes today (used for FEFO expiry), businessDate (stamped on every row
        // and payload) and periodKey (used for the invoice sequence) agree with nowUtcMs.
        BusinessCalendar calendar = new(new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        string today = calendar.Today();
        string businessDate = calendar.BusinessDate();
        string periodKey = calendar.InvoicePeriodKey();
        // One context shared by every outbox append of this sale, so each of them carries the same
        // txnId, device, branch, instant and user.
        OutboxContext outbox = new(deviceId, tenantCode, branchId, foundationId, txnId, nowUtcMs, draft.AppUserId);

        // Runs before any row is written in this body, so a refusal here leaves no adjustment,
        // movement or sequence draw behind.
        await SaleContextReader.RequireOpenCashSessionAsync(connection, draft.CashSessionId, branchId, ct).ConfigureAwait(false);

        // Shortage adjustments first, so the allocation below reads the batches as adjusted.
        // Each is its own stock movement and outbox row, attributed to the user who approved it.
        for (int a = 0; a < draft.Adjustments.Count; a++)
        {
            SaleShortageAdjustment adjustment = draft.Adjustments[a];
            Guid adjustmentId = SaleContextReader.DerivedId(saleId, nowUtcMs, $"adj:{a}");
            // Each adjustment takes its own device sequence value under an empty period key; the
            // invoice number below is the only draw that uses periodKey.
            long adjustmentDeviceSeq = await NumberSequenceAllocator
                .NextValueAsync(connection, NumberSequences.DeviceSeqStockMovements, periodKey: string.Empty, nowUtcMs, ct).ConfigureAwait(false);
            // A positive QtyDelta with zero cost and price, attributed to the approving user. It
            // is applied before any candidate batch is read, so the allocation below sees the
            // added stock.
            await StockMovementWriter.ApplyAsync(connection, new MovementRequest(
                    MovementId: adjustmentId,
                    BranchId: branchId,
                    MovementType: ShortageMovementType,
                    ItemId: adjustment.ItemId,
                    ItemBatchId: adjustment.ItemBatchId,
                    QtyDelta: adjustment.QtyBase,
                    UnitCostMilli: 0,
                    UnitPriceMilli: 0,
                    SourceDocType: "Adjustment",
                    SourceDocId: saleId,
                    SourceDocLineId: adjustmentId,
                    ReasonCode: adjustment.ReasonCode,
                    Notes: adjustment.Notes,
                    AppUserId: draft.AppUserId,
                    ApprovedByUserId: adjustment.ApprovedByUserId,
                    DeviceId: deviceId,
                    DeviceSequence: adjustmentDeviceSeq,
                    OccurredAtUtc: nowUtcMs,
                    BusinessDate: businessDate,
                    MovementRole: "Main"),
                ct).ConfigureAwait(false);
            // Lists the sale id as its dependency although the sale's own outbox row is appended
            // later in the same body.
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                    Id: adjustmentId,
                    EntityType: "StockMovement",
                    EntityId: adjustmentId,
                    Operation: OutboxOperation.Insert,
                    LedgerClass: "money",
                    ParentType: "Sale",
                    ParentId: saleId,
                    PayloadJson: new CanonicalJsonBuilder()
                        .AddId("movement_id", adjustmentId)
                        .AddId("branch_id", branchId)
                        .AddId("item_batch_id", adjustment.ItemBatchId)
                        .AddId("item_id", adjustment.ItemId)
                        .Add("qty_delta", adjustment.QtyBase)
                        .Add("reason", adjustment.ReasonCode)
                        .Add("note", adjustment.Notes)
                        .Add("movement_type", ShortageMovementType)
                        .Add("ref_type", "Sale")
                        .AddId("ref_id", saleId)
                        .AddId("ref_line_id", adjustmentId)
                        .Add("business_date", businessDate)
                        .AddId("approved_by_user_id", adjustment.ApprovedByUserId)
                        .Build(),
                    DependsOn: [saleId],
                    Priority: 10),
                ct).ConfigureAwait(false);
        }

        // The invoice number is drawn only after every adjustment has been applied. It is
        // formatted from the device code and the pinned period key.
        string invoiceNumber = await NumberSequenceAllocator
            .NextFormattedAsync(connection, NumberSequences.SaleInvoice, deviceCode, periodKey, nowUtcMs, ct).ConfigureAwait(false);
        long saleDeviceSeq = await NumberSequenceAllocator
            .NextValueAsync(connection, NumberSequences.DeviceSeqSales, periodKey: string.Empty, nowUtcMs, ct).ConfigureAwait(false);
        // Read once per commit and applied to every line's pack price.
        bool customerIsWholesale = draft.CustomerId is { } pricingCustomerId
            && await CustomerStore.ReadIsWholesaleAsync(connection, pricingCustomerId, ct).ConfigureAwait(false);

        // Holds one entry per allocated batch part, not per draft line. movementIds is filled in
        // the same inner iteration, so index i of the two lists always refers to the same part;
        // the movement outbox loop relies on this pairing.
        List<CommittedSaleLine> lines = [];
        List<Guid> movementIds = [];
        // lineNo numbers stored rows across the whole sale from 1, while draftLineIndex numbers
        // draft lines from 1; a draft line split over two batches gives two rows sharing one draft
        // line number.
        int lineNo = 0;
        int draftLineIndex = 0;
        foreach (SaleDraftLine draftLine in draft.Lines)
        {
            ItemCard card = await ItemStore.ReadAsync(connection, draftLine.ItemId, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Item {draftLine.ItemId} does not exist.");
            IReadOnlyList<BatchSnapshot> candidates = await ItemBatchStore
                .ReadAllocationCandidatesAsync(connection, branchId, draftLine.ItemId, ct).ConfigureAwait(false);
            // No reservation map is applied here, unlike in the previews: the earlier lines'
            // dispense movements have already been applied on this connection before this read.
            AllocationResult allocation = FefoAllocator.Allocate(candidates, draftLine.QtyBase, today, draftLine.ForcedBatchId);
            // Any short line throws StockShortageException. The reason is AllBatchesExpired only
            // when the allocator reports that expiry alone blocked the line; otherwise it is
            // InsufficientQuantity.
            if (!allocation.IsComplete)
            {
                throw new StockShortageException(
                    draftLine.ItemId,
                    draftLine.QtyBase,
                    allocation.AllocatedQtyBase,
                    allocation.BlockedByExpiryOnly ? ShortageReason.AllBatchesExpired : ShortageReason.InsufficientQuantity);
            }

            // The whole line is priced once. Its gross is then split across the batch parts below,
            // so the parts add up to this figure rather than being priced separately.
            LineAmounts whole = LineRounding.ForLine(
                draftLine.QtyBase,
                card.ToPackModel(),
                PricePerPack(card, customerIsWholesale),
                Money.FromMilli(card.DefaultSalePriceMilli),
                settings.CurrencyDecimals,
                card.ToSaleMode(),
                settings.CashRoundingStepMinor);

            List<TotalsLine> partTotals = [];
            // The amount slot of each TotalsLine carries the part's QtyBase, so the line's gross
            // is apportioned by the quantity each batch supplies.
            partTotals.AddRange(allocation.Parts.Select(p => new TotalsLine(p.ItemBatchId, p.QtyBase, 0)));
            IReadOnlyList<long> partGross = SaleTotalsCalculator.Apportion(partTotals, whole.GrossAmountMilli);

            List<TotalsLine> discountParts = [];
            // The line discount is then spread using each part's apportioned gross as its weight.
            discountParts.AddRange(allocation.Parts.Select((p, k) => new TotalsLine(p.ItemBatchId, partGross[k], 0)));
            IReadOnlyList<long> partDiscounts = SaleTotalsCalculator.DistributeInvoiceDiscount(
                discountParts, draftLine.LineDiscountMinor);

            // 1-based; the same number tags the row and movement ids as line:{n}:{i} and
            // mv:{n}:{i}.
            int draftLineNo = ++draftLineIndex;
            for (int i = 0; i < allocation.Parts.Count; i++)
            {
                AllocationPart part = allocation.Parts[i];
                Guid saleLineId = SaleContextReader.DerivedId(saleId, nowUtcMs, $"line:{draftLineNo}:{i}");
                Guid movementId = SaleContextReader.DerivedId(saleId, nowUtcMs, $"mv:{draftLineNo}:{i}");
                // Display pack quantity and applied pack price go on the first part only, the rest
                // get 0, so summing a draft line's rows counts each figure once.
                CommittedSaleLine committedLine = new(
                    SaleLineId: saleLineId,
                    ItemId: draftLine.ItemId,
                    ItemBatchId: part.ItemBatchId,
                    LineNo: ++lineNo,
                    DraftLineNo: draftLineNo,
                    QtyBase: part.QtyBase,
                    QtyPacksDisplay: i == 0 ? whole.QtyPacksDisplay : 0,
                    UnitsPerPackSnapshot: card.ToPackModel().UnitsPerPack,
                    UnitPriceMilli: whole.UnitPriceMilli,
                    PackPriceAppliedMilli: i == 0 ? whole.PackPriceAppliedMilli : 0,
                    GrossAmountMilli: partGross[i],
                    LineDiscountMinor: partDiscounts[i],
                    LineTotalMinor: checked(partGross[i] - partDiscounts[i]),
                    UnitCostMilli: part.UnitCostMilli,
                    ItemNameSnapshot: card.NameAr,
                    BatchNoSnapshot: part.BatchNo,
                    ExpiryDateSnapshot: part.ExpiryDate,
                    FefoRank: part.FefoRank);
                // At this point LineTotalMinor is the part's gross less its line discount; its
                // share of the invoice discount is subtracted further down.
                lines.Add(committedLine);

                // Each dispense movement takes its own device sequence value.
                long movementDeviceSeq = await NumberSequenceAllocator
                    .NextValueAsync(connection, NumberSequences.DeviceSeqStockMovements, periodKey: string.Empty, nowUtcMs, ct).ConfigureAwait(false);
                // The movement is negative by the part's quantity and carries that batch's cost
                // and the line's unit price. It is applied before the next draft line reads its
                // candidates.
                await StockMovementWriter.ApplyAsync(connection, new MovementRequest(
                        MovementId: movementId,
                        BranchId: branchId,
                        MovementType: DispenseMovementType,
                        ItemId: draftLine.ItemId,
                        ItemBatchId: part.ItemBatchId,
                        QtyDelta: -part.QtyBase,
                        UnitCostMilli: part.UnitCostMilli,
                        UnitPriceMilli: whole.UnitPriceMilli,
                        SourceDocType: "Sale",
                        SourceDocId: saleId,
                        SourceDocLineId: saleLineId,
                        ReasonCode: string.Empty,
                        Notes: string.Empty,
                        AppUserId: draft.AppUserId,
                        ApprovedByUserId: null,
                        DeviceId: deviceId,
                        DeviceSequence: movementDeviceSeq,
                        OccurredAtUtc: nowUtcMs,
                        BusinessDate: businessDate,
                        MovementRole: "Main"),
                    ct).ConfigureAwait(false);
                movementIds.Add(movementId);
            }
        }

        // Totals are computed over the stored part rows, keyed by sale line id, so the invoice
        // discount below is spread per batch row.
        List<TotalsLine> totalsLines = [];
        totalsLines.AddRange(lines.Select(l => new TotalsLine(l.SaleLineId, l.GrossAmountMilli, l.LineDiscountMinor)));
        IReadOnlyList<TotalsPayment> drafted = [.. draft.Payments.Select(p => new TotalsPayment(p.Method, p.AmountMinor, p.AmountTenderedMinor, p.ChangeMinor))];
        // Computed with the payments as typed. The header stores these totals, while payment
        // matching uses the rebuilt tenders.
        SaleTotals totals = SaleTotalsCalculator.Compute(totalsLines, draft.InvoiceDiscountMinor, drafted, settings.CashRoundingStepMinor);

        // byTotalsLine is index-aligned with lines because totalsLines was built from lines in
        // order.
        IReadOnlyList<long> byTotalsLine = SaleTotalsCalculator.DistributeInvoiceDiscount(totalsLines, draft.InvoiceDiscountMinor);
        for (int i = 0; i < lines.Count; i++)
        {
            // Records are immutable, so each row is replaced with a copy. Example: part gross 800,
            // line discount 100 and an invoice share of 50 give a LineTotalMinor of 650.
            lines[i] = lines[i] with { LineTotalMinor = checked(lines[i].LineTotalMinor - byTotalsLine[i]) };
        }

        // A cash tender becomes the residual the other tenders leave, and a zero residual is
        // dropped; see RebuildCashTender.
        IReadOnlyList<Tender> tenders = RebuildCashTender(draft.Payments, totals);
        IReadOnlyList<TotalsPayment> payments = [.. tenders.Select(t => t.Amounts)];

        // Matching and every later amount (credit, paid, change, cash taken) use the rebuilt
        // tenders, not the drafted ones.
        SaleTotalsCalculator.RequirePaymentsMatch(totals, payments);

        long creditAmount = SaleTotalsCalculator.CreditPortion(payments);
        // Only a positive credit portion touches the customer, and a credit sale without a
        // customer throws before any balance is read.
        if (creditAmount > 0)
        {
            Guid creditCustomerId = draft.CustomerId
                ?? throw new InvalidOperationException("A credit sale requires an identified customer.");
            (bool limited, long? limit, long currentBalance) = await CustomerStore
                .ReadCreditStateAsync(connection, creditCustomerId, ct).ConfigureAwait(false);
            // The limit check comes before the balance update, so a refused credit sale never
            // raises the balance.
            SaleTotalsCalculator.RequireCreditWithinLimit(currentBalance, creditAmount, limit, limited);
            await CustomerStore.AddToBalanceAsync(connection, creditCustomerId, creditAmount, nowUtcMs, ct).ConfigureAwait(false);
        }

        // Every non-Credit tender counts as paid, including the cash residual. Example: cash 400
        // and credit 600 give paid 400 and credit 600.
        long paidAmount = payments
            .Where(p => !string.Equals(p.Method, "Credit", StringComparison.Ordinal))
            .Sum(p => p.AmountMinor);
        long changeAmount = payments.Sum(p => p.ChangeMinor);
        // The cost of goods is the sum over stored part rows of quantity × that batch's unit cost,
        // with overflow throwing.
        long costOfGoods = lines.Sum(l => checked(l.QtyBase * l.UnitCostMilli));
        string headerMethod = ResolvePaymentMethod(payments);

        // The header goes in first; line, payment and cash rows all reference this sale id.
        await InsertSaleAsync(connection, new SaleHeader(
            SaleId: saleId, BranchId: branchId, InvoiceNumber: invoiceNumber, DeviceSequence: saleDeviceSeq,
            NowUtcMs: nowUtcMs, BusinessDate: businessDate, CashSessionId: draft.CashSessionId, AppUserId: draft.AppUserId,
            CustomerId: draft.CustomerId, PrescriptionId: draft.PrescriptionId, DeviceId: deviceId, Totals: totals,
            PaidAmount: paidAmount, ChangeAmount: changeAmount, CreditAmount: creditAmount, CostOfGoods: costOfGoods,
            PaymentMethod: headerMethod, Notes: draft.Notes, DiscountApprovedByUserId: draft.DiscountApprovedByUserId), ct).ConfigureAwait(false);

        foreach (CommittedSaleLine line in lines)
        {
            await InsertSaleLineAsync(connection, saleId, branchId, line, nowUtcMs, ct).ConfigureAwait(false);
        }

        List<CommittedTender> storedTenders = [];
        // The payment tag pay:{i} indexes the rebuilt tender list, which no longer contains a
        // dropped zero cash tender.
        for (int i = 0; i < tenders.Count; i++)
        {
            Guid paymentId = SaleContextReader.DerivedId(saleId, nowUtcMs, $"pay:{i}");
            TotalsPayment amounts = tenders[i].Amounts;
            storedTenders.Add(new CommittedTender(paymentId, amounts.Method, amounts.AmountMinor, amounts.AmountTenderedMinor, amounts.ChangeMinor));
            await InsertSalePaymentAsync(connection, paymentId, saleId, branchId, draft, tenders[i], nowUtcMs, ct).ConfigureAwait(false);
        }

        // With a cash residual of 400 this is 400, giving one SaleCash movement; a credit- or
        // card-only sale has no cash movement and cashMovementId stays null.
        long cashTaken = payments
            .Where(p => string.Equals(p.Method, "Cash", StringComparison.Ordinal))
            .Sum(p => p.AmountMinor);
        Guid? cashMovementId = null;
        if (cashTaken > 0)
        {
            cashMovementId = SaleContextReader.DerivedId(saleId, nowUtcMs, "cash");
            await InsertCashMovementAsync(connection, cashMovementId.Value, branchId, draft, saleId, cashTaken, deviceId, nowUtcMs, ct)
                .ConfigureAwait(false);
        }

        // The sale row's outbox entry has no dependency. Every other entry of this sale, including
        // the adjustments appended earlier, lists the sale id.
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                Id: saleId,
                EntityType: "Sale",
                EntityId: saleId,
                Operation: OutboxOperation.Insert,
                LedgerClass: "money",
                ParentType: "Sale",
                ParentId: saleId,
                PayloadJson: SalePayload(
                    saleId, branchId, invoiceNumber, businessDate, totals, creditAmount, costOfGoods,
                    headerMethod, draft.CashSessionId, draft.CustomerId, draft.PrescriptionId,
                    draft.DiscountApprovedByUserId, paidAmount, changeAmount, draft.Notes),
                DependsOn: [],
                Priority: 10),
            ct).ConfigureAwait(false);

        foreach (CommittedSaleLine line in lines)
        {
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                    Id: line.SaleLineId,
                    EntityType: "SaleLine",
                    EntityId: line.SaleLineId,
                    Operation: OutboxOperation.Insert,
                    LedgerClass: "money",
                    ParentType: "Sale",
                    ParentId: saleId,
                    PayloadJson: LinePayload(saleId, branchId, line),
                    DependsOn: [saleId],
                    Priority: 10),
                ct).ConfigureAwait(false);
        }

        // movementIds[i] and lines[i] describe the same batch part. A dispense also depends on
        // that part's batch id.
        for (int i = 0; i < movementIds.Count; i++)
        {
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                    Id: movementIds[i],
                    EntityType: "StockMovement",
                    EntityId: movementIds[i],
                    Operation: OutboxOperation.Insert,
                    LedgerClass: "money",
                    ParentType: "Sale",
                    ParentId: saleId,
                    PayloadJson: MovementPayload(saleId, branchId, movementIds[i], lines[i], businessDate),
                    DependsOn: [saleId, lines[i].ItemBatchId],
                    Priority: 10),
                ct).ConfigureAwait(false);
        }

        // Payment outbox rows are built from the stored tenders, so the payload matches the
        // inserted sale_payments rows field by field.
        foreach (CommittedTender stored in storedTenders)
        {
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                    Id: stored.SalePaymentId,
                    EntityType: "Payment",
                    EntityId: stored.SalePaymentId,
                    Operation: OutboxOperation.Insert,
                    LedgerClass: "money",
                    ParentType: "Sale",
                    ParentId: saleId,
                    PayloadJson: new CanonicalJsonBuilder()
                        .AddId("payment_id", stored.SalePaymentId)
                        .AddId("sale_id", saleId)
                        .AddId("branch_id", branchId)
                        .AddId("cash_session_id", draft.CashSessionId)
                        .Add("method", stored.Method)
                        .Add("amount", stored.AmountMinor)
                        .Add("amount_tendered", stored.AmountTenderedMinor)
                        .Add("change_amount", stored.ChangeMinor)
                        .Build(),
                    DependsOn: [saleId],
                    Priority: 10),
                ct).ConfigureAwait(false);
        }

        if (cashMovementId is { } cashRowId)
        {
            await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
                    Id: cashRowId,
                    EntityType: "CashMovement",
                    EntityId: cashRowId,
                    Operation: OutboxOperation.Insert,
                    LedgerClass: "money",
                    ParentType: "Sale",
                    ParentId: saleId,
                    PayloadJson: new CanonicalJsonBuilder()
                        .AddId("cash_movement_id", cashRowId)
                        .AddId("branch_id", branchId)
                        .AddId("cash_session_id", draft.CashSessionId)
                        .Add("movement_type", "SaleCash")
                        .Add("amount", cashTaken)
                        .Add("ref_type", "Sale")
                        .AddId("ref_id", saleId)
                        .Build(),
                    DependsOn: [saleId],
                    Priority: 10),
                ct).ConfigureAwait(false);
        }

        // The returned lines carry LineTotalMinor after the invoice discount share, exactly as
        // inserted.
        return new SaleCommitResult(
            saleId, invoiceNumber, totals, lines, saleDeviceSeq, businessDate)
            { Payments = storedTenders };
    }

    /// <summary>The pack price a line is priced at: the one the wholesale rule chooses for this customer from the item's retail and wholesale pack prices.</summary>
    private static Money PricePerPack(ItemCard card, bool customerIsWholesale) =>
        Money.FromMilli(WholesalePriceRule.ChoosePackPrice(
            customerIsWholesale, card.PackSalePriceMilli, card.PackWholesalePriceMilli).PriceMilli);

    /// <summary>
    /// Every hand-entered money figure on the draft - the invoice discount, each line discount,
    /// each payment's amount and tendered amount - must be in whole display units.
    /// </summary>
    private static void RequireWholeDisplayUnits(SaleDraft draft, int currencyDecimals)
    {
        // The SaleMoneyInput tag tells the check which hand-entered figure it is examining.
        // ChangeMinor is not passed to any check here.
        HandEnteredMoney.RequireWholeDisplayUnits(SaleMoneyInput.InvoiceDiscount, draft.InvoiceDiscountMinor, currencyDecimals);
        foreach (SaleDraftLine line in draft.Lines)
        {
            HandEnteredMoney.RequireWholeDisplayUnits(SaleMoneyInput.LineDiscount, line.LineDiscountMinor, currencyDecimals);
        }

        foreach (SaleDraftPayment payment in draft.Payments)
        {
            HandEnteredMoney.RequireWholeDisplayUnits(SaleMoneyInput.TenderAmount, payment.AmountMinor, currencyDecimals);
            HandEnteredMoney.RequireWholeDisplayUnits(SaleMoneyInput.AmountTendered, payment.AmountTenderedMinor, currencyDecimals);
        }
    }

    /// <summary>A payment as it is actually stored - a cash tender carries the residual the other tenders leave, never a figure the cashier typed that does not add up.</summary>
    private sealed record Tender(TotalsPayment Amounts, string Reference, string CardLast4);

    /// <summary>The single cash tender's place among the drafted payments (-1 when there is none), and the money that tender must be worth to balance the draft.</summary>
    /// <remarks>A draft carries at most one cash tender - the rounded cash residual is a single figure - and <see cref="ResolveCashSlice"/> is the one place that rule is enforced.</remarks>
    private readonly record struct CashSlice(int DraftIndex, long AmountMinor);

    /// <summary>
    /// Sums every non-Cash amount and locates the single tender whose method is exactly "Cash"
    /// (ordinal, so "cash" does not match). The cash slice is the total minus the non-cash sum: a
    /// total of 1000 with a card tender of 600 gives cash 400.
    /// </summary>
    private static CashSlice ResolveCashSlice(IReadOnlyList<SaleDraftPayment> drafted, SaleTotals totals)
    {
        long nonCash = 0L;
        int cashIndex = -1;
        for (int i = 0; i < drafted.Count; i++)
        {
            if (string.Equals(drafted[i].Method, "Cash", StringComparison.Ordinal))
            {
                // A second Cash payment throws ArgumentException, because only one residual figure
                // can exist.
                if (cashIndex >= 0)
                {
                    throw new ArgumentException(
                        "A draft carries at most one cash tender; the rounded cash residual is a single figure.",
                        nameof(drafted));
                }

                cashIndex = i;
            }
            else
            {
                nonCash = checked(nonCash + drafted[i].AmountMinor);
            }
        }

        // With no cash tender, index -1 never equals a loop index in RebuildCashTender, so every
        // payment is kept as typed.
        return cashIndex >= 0
            ? new CashSlice(cashIndex, checked(totals.TotalMinor - nonCash))
            : new CashSlice(-1, 0L);
    }

    /// <summary>
    /// The tenders as stored: every non-Cash payment exactly as typed, and the cash tender
    /// reworked to the residual the total leaves, its tendered amount kept and the excess owed as
    /// change. A cash tender that falls short of its residual is refused.
    /// </summary>
    private static IReadOnlyList<Tender> RebuildCashTender(IReadOnlyList<SaleDraftPayment> drafted, SaleTotals totals)
    {
        // Example: a total of 1000, card 600, and cash typed as amount 500 with 500 tendered gives
        // a cash due of 400, stored as Cash 400, tendered 500, change 100. The cash tender's typed
        // amount and change are ignored.
        CashSlice cash = ResolveCashSlice(drafted, totals);
        List<Tender> tenders = new(drafted.Count);
        for (int i = 0; i < drafted.Count; i++)
        {
            SaleDraftPayment payment = drafted[i];
            if (i != cash.DraftIndex)
            {
                tenders.Add(new Tender(
                    new TotalsPayment(payment.Method, payment.AmountMinor, payment.AmountTenderedMinor, payment.ChangeMinor),
                    payment.Reference,
                    payment.CardLast4));
                continue;
            }

            long cashDue = cash.AmountMinor;
            // a zero cash residual is dropped - no payment row carries a zero amount
            if (cashDue != 0)
            {
                // The cash tender's tendered amount is kept even though its amount is replaced by
                // the residual.
                long tendered = payment.AmountTenderedMinor;
                if (tendered < cashDue)
                {
                    // Reports the total against what was actually covered. With a total of 1000,
                    // card 600 and cash due 400 but only 300 tendered, it throws with 1000 against
                    // 300 + 600 = 900.
                    throw new PaymentMismatchException(totals.TotalMinor, checked(tendered + (totals.TotalMinor - cashDue)));
                }

                // Change is what was tendered beyond the due amount; the cash tender keeps its own
                // reference and last-four figures from the draft.
                tenders.Add(new Tender(
                    new TotalsPayment("Cash", cashDue, tendered, checked(tendered - cashDue)),
                    payment.Reference,
                    payment.CardLast4));
            }
        }

        return tenders;
    }

    /// <summary>The candidate batches with what earlier lines of the same preview already took subtracted from their on-hand quantity.</summary>
    private static IReadOnlyList<BatchSnapshot> Reserve(IReadOnlyList<BatchSnapshot> candidates, IReadOnlyDictionary<Guid, long> reserved) =>
        [.. candidates.Select(b => b with { QtyOnHandBase = b.QtyOnHandBase - reserved.GetValueOrDefault(b.ItemBatchId) })];

    private static async Task InsertSaleAsync(SqliteConnection connection, SaleHeader header, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = @"INSERT INTO sales
    (id, branch_id, invoice_number, device_sequence, sale_datetime_utc, business_date,
     cash_session_id, app_user_id, customer_id, prescription_id, device_id,
     subtotal_amount, line_discount_amount, invoice_discount_amount,
     taxable_base_amount, tax_amount, rounding_adjustment_amount, total_amount,
     paid_amount, change_amount, credit_amount, cost_of_goods_amount,
     payment_method, status, notes, discount_approved_by_user_id,
     created_at_utc, updated_at_utc)
VALUES
    (@id, @branchId, @invoiceNumber, @deviceSeq, @now, @businessDate,
     @sessionId, @userId, @customerId, @prescriptionId, @deviceId,
     @subtotal, @lineDiscount, @invoiceDiscount,
     @taxableBase, @tax, @rounding, @total,
     @paid, @change, @credit, @cost,
     @method, @status, @notes, @discountApprover, @now, @now);";
        command.Parameters.Add(Blob("@id", header.SaleId));
        command.Parameters.Add(Blob("@branchId", header.BranchId));
        command.Parameters.Add(new SqliteParameter("@status", CompletedStatus));
        command.Parameters.Add(new SqliteParameter("@invoiceNumber", header.InvoiceNumber));
        command.Parameters.Add(new SqliteParameter("@deviceSeq", header.DeviceSequence));
        command.Parameters.Add(new SqliteParameter("@now", header.NowUtcMs));
        command.Parameters.Add(new SqliteParameter("@businessDate", header.BusinessDate));
        command.Parameters.Add(Blob("@sessionId", header.CashSessionId));
        command.Parameters.Add(Blob("@userId", header.AppUserId));
        command.Parameters.Add(NullableBlob("@customerId", header.CustomerId));
        command.Parameters.Add(NullableBlob("@prescriptionId", header.PrescriptionId));
        command.Parameters.Add(Blob("@deviceId", header.DeviceId));
        command.Parameters.Add(new SqliteParameter("@subtotal", header.Totals.SubtotalMinor));
        command.Parameters.Add(new SqliteParameter("@lineDiscount", header.Totals.LineDiscountsMinor));
        command.Parameters.Add(new SqliteParameter("@invoiceDiscount", header.Totals.InvoiceDiscountMinor));
        command.Parameters.Add(new SqliteParameter("@taxableBase", header.Totals.TaxableBaseMinor));
        command.Parameters.Add(new SqliteParameter("@tax", header.Totals.TaxMinor));
        command.Parameters.Add(new SqliteParameter("@rounding", header.Totals.RoundingAdjustmentMinor));
        command.Parameters.Add(new SqliteParameter("@total", header.Totals.TotalMinor));
        command.Parameters.Add(new SqliteParameter("@paid", header.PaidAmount));
        command.Parameters.Add(new SqliteParameter("@change", header.ChangeAmount));
        command.Parameters.Add(new SqliteParameter("@credit", header.CreditAmount));
        command.Parameters.Add(new SqliteParameter("@cost", header.CostOfGoods));
        command.Parameters.Add(new SqliteParameter("@method", header.PaymentMethod));
        command.Parameters.Add(new SqliteParameter("@notes", header.Notes));
        command.Parameters.Add(NullableBlob("@discountApprover", header.DiscountApprovedByUserId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One row per batch part. Ids go in as blobs; money and quantities are stored exactly as they
    /// stand on the committed line.
    /// </summary>
    private static async Task InsertSaleLineAsync(SqliteConnection connection, Guid saleId, Guid branchId, CommittedSaleLine line, long nowUtcMs, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = @"INSERT INTO sale_lines
    (id, branch_id, sale_id, line_no, draft_line_no, item_id, item_batch_id,
     item_name_snapshot, batch_no_snapshot, expiry_date_snapshot,
     qty_base, qty_packs_display, units_per_pack_snapshot,
     unit_price, pack_price_applied, unit_cost_snapshot,
     gross_amount, line_discount_amount, line_total_amount, created_at_utc)
VALUES
    (@id, @branchId, @saleId, @lineNo, @draftLineNo, @itemId, @batchId,
     @itemName, @batchNo, @expiry,
     @qty, @packs, @unitsPerPack,
     @unitPrice, @packPrice, @unitCost,
     @gross, @discount, @lineTotal, @now);";
        command.Parameters.Add(Blob("@id", line.SaleLineId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@saleId", saleId));
        command.Parameters.Add(new SqliteParameter("@lineNo", line.LineNo));
        command.Parameters.Add(new SqliteParameter("@draftLineNo", line.DraftLineNo));
        command.Parameters.Add(Blob("@itemId", line.ItemId));
        command.Parameters.Add(Blob("@batchId", line.ItemBatchId));
        command.Parameters.Add(new SqliteParameter("@itemName", line.ItemNameSnapshot));
        command.Parameters.Add(new SqliteParameter("@batchNo", line.BatchNoSnapshot));
        command.Parameters.Add(new SqliteParameter("@expiry", line.ExpiryDateSnapshot));
        command.Parameters.Add(new SqliteParameter("@qty", line.QtyBase));
        command.Parameters.Add(new SqliteParameter("@packs", line.QtyPacksDisplay));
        command.Parameters.Add(new SqliteParameter("@unitsPerPack", line.UnitsPerPackSnapshot));
        command.Parameters.Add(new SqliteParameter("@unitPrice", line.UnitPriceMilli));
        command.Parameters.Add(new SqliteParameter("@packPrice", line.PackPriceAppliedMilli));
        command.Parameters.Add(new SqliteParameter("@unitCost", line.UnitCostMilli));
        command.Parameters.Add(new SqliteParameter("@gross", line.GrossAmountMilli));
        command.Parameters.Add(new SqliteParameter("@discount", line.LineDiscountMinor));
        command.Parameters.Add(new SqliteParameter("@lineTotal", line.LineTotalMinor));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The method and amounts come from the rebuilt tender, so a cash row stores the residual, not
    /// the typed cash amount.
    /// </summary>
    private static async Task InsertSalePaymentAsync(
        SqliteConnection connection, Guid paymentId, Guid saleId, Guid branchId, SaleDraft draft, Tender tender,
        long nowUtcMs, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = @"INSERT INTO sale_payments
    (id, branch_id, sale_id, method, amount, amount_tendered, change_amount,
     reference, card_last4, received_at_utc, app_user_id, cash_session_id, created_at_utc)
VALUES
    (@id, @branchId, @saleId, @method, @amount, @tendered, @change,
     @reference, @last4, @now, @userId, @sessionId, @now);";
        command.Parameters.Add(Blob("@id", paymentId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@saleId", saleId));
        command.Parameters.Add(new SqliteParameter("@method", tender.Amounts.Method));
        command.Parameters.Add(new SqliteParameter("@amount", tender.Amounts.AmountMinor));
        command.Parameters.Add(new SqliteParameter("@tendered", tender.Amounts.AmountTenderedMinor));
        command.Parameters.Add(new SqliteParameter("@change", tender.Amounts.ChangeMinor));
        command.Parameters.Add(new SqliteParameter("@reference", tender.Reference));
        command.Parameters.Add(new SqliteParameter("@last4", tender.CardLast4));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@userId", draft.AppUserId));
        command.Parameters.Add(Blob("@sessionId", draft.CashSessionId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The movement type SaleCash, reference type Sale and empty reason are literals in the SQL;
    /// only the amount varies from sale to sale.
    /// </summary>
    private static async Task InsertCashMovementAsync(
        SqliteConnection connection, Guid cashMovementId, Guid branchId, SaleDraft draft, Guid saleId, long amountMinor,
        Guid deviceId, long nowUtcMs, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = @"INSERT INTO cash_movements
    (id, branch_id, cash_session_id, movement_type, amount, occurred_at_utc,
     reference_doc_type, reference_doc_id, reason, app_user_id, device_id, created_at_utc)
VALUES
    (@id, @branchId, @sessionId, 'SaleCash', @amount, @now,
     'Sale', @saleId, '', @userId, @deviceId, @now);";
        command.Parameters.Add(Blob("@id", cashMovementId));
        command.Parameters.Add(Blob("@branchId", branchId));
        command.Parameters.Add(Blob("@sessionId", draft.CashSessionId));
        command.Parameters.Add(new SqliteParameter("@amount", amountMinor));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@saleId", saleId));
        command.Parameters.Add(Blob("@userId", draft.AppUserId));
        command.Parameters.Add(Blob("@deviceId", deviceId));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A single distinct method in the accepted set is stored as itself; anything else becomes
    /// Mixed. Cash plus Card gives Mixed, Credit alone gives Credit, an unknown single method gives
    /// Mixed, and no payments at all gives Mixed.
    /// </summary>
    private static string ResolvePaymentMethod(IReadOnlyList<TotalsPayment> payments)
    {
        HashSet<string> tenders = new(payments.Select(p => p.Method), StringComparer.Ordinal);
        return tenders.Count == 1 && HeaderPaymentMethods.Contains(tenders.First())
            ? tenders.First()
            : "Mixed";
    }

    /// <summary>The immutable header of a completed sale - one record so the write and its outbox payload cannot drift.</summary>
    private sealed record SaleHeader(
        Guid SaleId,
        Guid BranchId,
        string InvoiceNumber,
        long DeviceSequence,
        long NowUtcMs,
        string BusinessDate,
        Guid CashSessionId,
        Guid AppUserId,
        Guid? CustomerId,
        Guid? PrescriptionId,
        Guid DeviceId,
        SaleTotals Totals,
        long PaidAmount,
        long ChangeAmount,
        long CreditAmount,
        long CostOfGoods,
        string PaymentMethod,
        string Notes,
        Guid? DiscountApprovedByUserId);

    /// <summary>
    /// Built from the same totals and amounts passed to InsertSaleAsync, with status taken from the
    /// same constant.
    /// </summary>
    private static string SalePayload(
        Guid saleId, Guid branchId, string invoiceNumber, string businessDate, SaleTotals totals,
        long creditAmount, long costOfGoods, string paymentMethod, Guid cashSessionId, Guid? customerId,
        Guid? prescriptionId, Guid? discountApprovedByUserId, long paidAmount, long changeAmount, string notes)
    {
        return new CanonicalJsonBuilder()
            .AddId("sale_id", saleId)
            .AddId("branch_id", branchId)
            .Add("invoice_number", invoiceNumber)
            .Add("business_date", businessDate)
            .AddId("cash_session_id", cashSessionId)
            .AddId("customer_id", customerId)
            .AddId("prescription_id", prescriptionId)
            .AddId("discount_approved_by_user_id", discountApprovedByUserId)
            .Add("subtotal_amount", totals.SubtotalMinor)
            .Add("line_discount_amount", totals.LineDiscountsMinor)
            .Add("invoice_discount_amount", totals.InvoiceDiscountMinor)
            .Add("taxable_base_amount", totals.TaxableBaseMinor)
            .Add("tax_amount", totals.TaxMinor)
            .Add("rounding_adjustment_amount", totals.RoundingAdjustmentMinor)
            .Add("total_amount", totals.TotalMinor)
            .Add("paid_amount", paidAmount)
            .Add("change_amount", changeAmount)
            .Add("credit_amount", creditAmount)
            .Add("cost_of_goods_amount", costOfGoods)
            .Add("payment_method", paymentMethod)
            .Add("status", CompletedStatus)
            .Add("notes", notes)
            .Build();
    }

    /// <summary>
    /// Reads every figure from the committed line, so the payload carries the invoice-discounted
    /// LineTotalMinor that was inserted.
    /// </summary>
    private static string LinePayload(Guid saleId, Guid branchId, CommittedSaleLine line)
    {
        return new CanonicalJsonBuilder()
            .AddId("sale_line_id", line.SaleLineId)
            .AddId("sale_id", saleId)
            .AddId("branch_id", branchId)
            .AddId("item_id", line.ItemId)
            .AddId("item_batch_id", line.ItemBatchId)
            .Add("item_name_snapshot", line.ItemNameSnapshot)
            .Add("batch_no_snapshot", line.BatchNoSnapshot)
            .Add("expiry_date_snapshot", line.ExpiryDateSnapshot)
            .Add("qty_packs_display", line.QtyPacksDisplay)
            .Add("line_no", line.LineNo)
            .Add("draft_line_no", line.DraftLineNo)
            .Add("qty_base", line.QtyBase)
            .Add("units_per_pack_snapshot", line.UnitsPerPackSnapshot)
            .Add("unit_price", line.UnitPriceMilli)
            .Add("pack_price_applied", line.PackPriceAppliedMilli)
            .Add("unit_cost_snapshot", line.UnitCostMilli)
            .Add("gross_amount", line.GrossAmountMilli)
            .Add("line_discount_amount", line.LineDiscountMinor)
            .Add("line_total_amount", line.LineTotalMinor)
            .Build();
    }

    /// <summary>The dispense movement's outbox payload: the batch, the signed quantity, its cost and price, and the sale line it belongs to.</summary>
    private static string MovementPayload(Guid saleId, Guid branchId, Guid movementId, CommittedSaleLine line, string businessDate)
    {
        // The quantity is negated here exactly as it is in the applied movement request, so
        // payload and ledger agree in sign.
        return new CanonicalJsonBuilder()
            .AddId("movement_id", movementId)
            .AddId("branch_id", branchId)
            .AddId("item_batch_id", line.ItemBatchId)
            .AddId("item_id", line.ItemId)
            .Add("qty_delta", -line.QtyBase)
            .Add("unit_cost", line.UnitCostMilli)
            .Add("unit_price", line.UnitPriceMilli)
            .Add("movement_type", DispenseMovementType)
            .Add("ref_type", "Sale")
            .AddId("ref_id", saleId)
            .Add("business_date", businessDate)
            .AddId("ref_line_id", line.SaleLineId)
            .Build();
    }

    /// <summary>
    /// Every id is written as a 16-byte blob produced by GuidBigEndian.ToBytes, with the parameter
    /// typed as Blob.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) => new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>
    /// A null id becomes DBNull while keeping the Blob type, so optional references such as
    /// customer and prescription store SQL NULL.
    /// </summary>
    private static SqliteParameter NullableBlob(string name, Guid? id) =>
        id is { } value ? Blob(name, value) : new SqliteParameter(name, SqliteType.Blob) { Value = DBNull.Value };

    /// <summary>A fixed clock for one commit - every timestamp the commit mints is this instant.</summary>
    private sealed class FixedInstantClock : IClock
    {
        /// <summary>The instant every read of this clock returns.</summary>
        private readonly long _ms;

        /// <summary>Pins the clock to one instant.</summary>
        public FixedInstantClock(long ms) => _ms = ms;

        /// <summary>The pinned instant.</summary>
        public long UnixMillisecondsUtc() => _ms;
    }
}

using System.Globalization;
using AlsaNor.Core;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// Everything a receipt's items section must know about one priced sale line in order to describe it as a
/// customer reads it - already-resolved, Arabic-ready display fields the printing layer can render
/// without re-deriving anything.
///
/// <para>The per-unit arithmetic the receipt line prints - quantity times price - is carried inside
/// this value rather than recomputed at draw time, so printing a receipt is a formatting operation and
/// nothing more.</para>
/// </summary>
public sealed record ReceiptLineItem
{
    private ReceiptLineItem(
        string drugNameArabic,
        long displayQuantity,
        string displayUnitLabelArabic,
        long? displayBaseQuantity,
        string? displayBaseUnitLabelArabic,
        Money? displayUnitPrice,
        Money lineTotal,
        bool isMixedSale,
        string detailLineArabic)
    {
        DrugNameArabic = drugNameArabic;
        DisplayQuantity = displayQuantity;
        DisplayUnitLabelArabic = displayUnitLabelArabic;
        DisplayBaseQuantity = displayBaseQuantity;
        DisplayBaseUnitLabelArabic = displayBaseUnitLabelArabic;
        DisplayUnitPrice = displayUnitPrice;
        LineTotal = lineTotal;
        IsMixedSale = isMixedSale;
        DetailLineArabic = detailLineArabic;
    }

    public string DrugNameArabic { get; }

    public long DisplayQuantity { get; }

    public string DisplayUnitLabelArabic { get; }

    public long? DisplayBaseQuantity { get; }

    public string? DisplayBaseUnitLabelArabic { get; }

    public Money? DisplayUnitPrice { get; }

    public Money LineTotal { get; }

    public bool IsMixedSale { get; }

    public string DetailLineArabic { get; }

    /// <summary>
    /// Builds an item from a freshly priced <b>sale</b> line. Whole packs print as packs, a quantity
    /// with both packs and a residue prints as a mixed sale, and a residue that splits into whole
    /// subpacks prints as subpacks; anything else prints unit by unit.
    /// </summary>
    public static ReceiptLineItem ForSale(
        string drugNameArabic,
        string baseUnitLabelArabic,
        string? subpackUnitLabelArabic,
        string? packUnitLabelArabic,
        PackModel pack,
        long qtyBase,
        Money unitPrice,
        Money packPrice,
        PriceResult priceResult,
        SaleMode saleMode = SaleMode.Pack,
        long cashRoundingStepMilli = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(drugNameArabic);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUnitLabelArabic);

        var gross = priceResult.Gross;

        // Without a pack price the line can only be billed unit-by-unit (qty * unitPrice).
        if (packPrice.Milli <= 0)
        {
            return BuildLooseLine(drugNameArabic, baseUnitLabelArabic, qtyBase, unitPrice, gross);
        }

        // Whole packs are checked first so an exact multiple of the pack size prints as packs at
        // the pack price rather than being split into a residue.
        if (pack.IsWholePacks(qtyBase))
        {
            var qtyPacks = pack.SplitPacks(qtyBase).Packs;
            var packLabel = packUnitLabelArabic ?? baseUnitLabelArabic;
            AssertMultiplies(packPrice, qtyPacks, gross, drugNameArabic);
            return Create(drugNameArabic, qtyPacks, packLabel, null, null, packPrice, gross, isMixedSale: false);
        }

        var (packs, residueBase) = pack.SplitPacks(qtyBase);
        // Packs plus a residue have no single price that multiplies out to the gross, so the line
        // prints the whole base quantity as a mixed sale and skips the multiplication check.
        if (packs > 0)
        {
            return Create(
                drugNameArabic,
                qtyBase,
                baseUnitLabelArabic,
                null,
                null,
                null,
                gross,
                isMixedSale: true);
        }

        // Sub-pack mode relabels whole subpacks - the buyer asked for parts, not for units; the
        // subpack price rounds to the given cash step, so the receipt still prints the charged total.
        if (saleMode == SaleMode.Subpack
            && pack.UnitsPerSubpack is { } unitsPerSubpack)
        {
            if (subpackUnitLabelArabic is not null
                && residueBase > 0
                && residueBase % unitsPerSubpack == 0)
            {
                var subpacks = residueBase / unitsPerSubpack;
                // The subpack price is derived from the pack price and rounded to the cash step;
                // the check below rejects the line when that rounded price times the subpack count
                // is not the gross.
                var subpackPrice = LineRounding.SubpackPrice(packPrice, pack, cashRoundingStepMilli);
                AssertMultiplies(subpackPrice, subpacks, gross, drugNameArabic);
                return Create(drugNameArabic, subpacks, subpackUnitLabelArabic, null, null, subpackPrice, gross, isMixedSale: false);
            }

            // In subpack mode, a residue that is not whole subpacks, or that has no subpack label,
            // prints as mixed with no unit price rather than falling through to the per-unit
            // branches.
            return Create(drugNameArabic, qtyBase, baseUnitLabelArabic, null, null, null, gross, isMixedSale: true);
        }

        // A residue of whole subpacks billed per unit prints as subpacks with their unit count.
        if (subpackUnitLabelArabic is not null
            && pack.UnitsPerSubpack is { } storedUnitsPerSubpack
            && residueBase > 0
            && residueBase % storedUnitsPerSubpack == 0)
        {
            var storedSubpacks = residueBase / storedUnitsPerSubpack;
            // The price checked is the unit price times the base count, not a subpack price,
            // because this line is billed per unit and only relabelled as subpacks.
            AssertMultiplies(unitPrice, residueBase, gross, drugNameArabic);
            return Create(
                drugNameArabic,
                storedSubpacks,
                subpackUnitLabelArabic,
                residueBase,
                baseUnitLabelArabic,
                unitPrice,
                gross,
                isMixedSale: false);
        }

        return BuildLooseLine(drugNameArabic, baseUnitLabelArabic, qtyBase, unitPrice, gross);
    }

    /// <summary>
    /// Builds a receipt item from an already-stored sale line. Unlike
    /// <see cref="ForSale"/>, this path does not route the line through
    /// <c>LinePricer</c>: the till already charged it, so the receipt must preserve the
    /// stored decomposition exactly - an exact line stays exact.
    /// </summary>
    public static ReceiptLineItem ForStoredSaleLine(
        string drugNameArabic,
        string baseUnitLabelArabic,
        string? subpackUnitLabelArabic,
        string? packUnitLabelArabic,
        PackModel pack,
        long qtyBase,
        long qtyPacksDisplay,
        Money storedUnitPrice,
        Money storedPackPriceApplied,
        Money storedLineTotal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(drugNameArabic);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUnitLabelArabic);
        ArgumentOutOfRangeException.ThrowIfLessThan(qtyBase, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(qtyPacksDisplay);

        // A pack price was applied but no whole pack is shown: print it as a mixed sale covering the
        // whole qty_base rather than a per-unit breakdown that wouldn't sum to the stored total.
        if (storedPackPriceApplied is { Milli: > 0 } && qtyPacksDisplay == 0)
        {
            // A quantity of whole subpacks whose stored total divides evenly among them prints as
            // that many parts at the derived part price.
            if (subpackUnitLabelArabic is not null
                && pack.UnitsPerSubpack is { } residueUnitsPerSubpack
                && qtyBase >= residueUnitsPerSubpack
                && qtyBase % residueUnitsPerSubpack == 0
                && storedLineTotal.Milli % (qtyBase / residueUnitsPerSubpack) == 0)
            {
                var residueParts = qtyBase / residueUnitsPerSubpack;
                var residuePartPrice = Money.FromMilli(storedLineTotal.Milli / residueParts);
                AssertMultiplies(residuePartPrice, residueParts, storedLineTotal, drugNameArabic);
                return Create(drugNameArabic, residueParts, subpackUnitLabelArabic, null, null, residuePartPrice, storedLineTotal, isMixedSale: false);
            }

            return Create(drugNameArabic, qtyBase, baseUnitLabelArabic, null, null, null, storedLineTotal, isMixedSale: true);
        }

        var hasPacks = storedPackPriceApplied is { Milli: > 0 } && qtyPacksDisplay > 0;
        // A pack line prints at the stored pack price only when the base quantity is exactly the
        // shown packs times the pack size; otherwise the packs came with a residue.
        if (hasPacks && qtyBase == qtyPacksDisplay * pack.UnitsPerPack)
        {
            AssertMultiplies(storedPackPriceApplied, qtyPacksDisplay, storedLineTotal, drugNameArabic);
            return Create(drugNameArabic, qtyPacksDisplay, packUnitLabelArabic ?? baseUnitLabelArabic, null, null, storedPackPriceApplied, storedLineTotal, isMixedSale: false);
        }

        if (hasPacks)
        {
            return Create(drugNameArabic, qtyBase, baseUnitLabelArabic, null, null, null, storedLineTotal, isMixedSale: true);
        }

        // A stored per-unit line must still multiply out. The subpack relabel below keeps the unit
        // price and shows the base count in parentheses.
        AssertMultiplies(storedUnitPrice, qtyBase, storedLineTotal, drugNameArabic);
        if (subpackUnitLabelArabic is not null
            && pack.UnitsPerSubpack is { } unitsPerSubpack
            && qtyBase < pack.UnitsPerPack
            && qtyBase % unitsPerSubpack == 0)
        {
            return Create(drugNameArabic, qtyBase / unitsPerSubpack, subpackUnitLabelArabic, qtyBase, baseUnitLabelArabic, storedUnitPrice, storedLineTotal, isMixedSale: false);
        }

        return Create(drugNameArabic, qtyBase, baseUnitLabelArabic, null, null, storedUnitPrice, storedLineTotal, isMixedSale: false);
    }

    /// <summary>
    /// One unit per row - no subpack or pack relabel fits this quantity. The one branch every caller
    /// falls through to, so it carries the per-unit arithmetic check rather than each of them
    /// repeating it.
    /// </summary>
    private static ReceiptLineItem BuildLooseLine(string drugNameArabic, string baseUnitLabelArabic, long qtyBase, Money unitPrice, Money lineTotal)
    {
        AssertMultiplies(unitPrice, qtyBase, lineTotal, drugNameArabic);
        return Create(drugNameArabic, qtyBase, baseUnitLabelArabic, null, null, unitPrice, lineTotal, isMixedSale: false);
    }

    /// <summary>
    /// The single construction path for display-ready receipt fields - every branch of
    /// <see cref="ForSale"/> and <see cref="ForStoredSaleLine"/> ends here, so the Arabic detail-line
    /// format is built in exactly one place rather than retyped per branch.
    /// </summary>
    private static ReceiptLineItem Create(
        string drugNameArabic,
        long displayQuantity,
        string displayUnitLabelArabic,
        long? displayBaseQuantity,
        string? displayBaseUnitLabelArabic,
        Money? displayUnitPrice,
        Money lineTotal,
        bool isMixedSale)
    {
        // Invariant culture keeps the digits as ASCII and without group separators, whatever the
        // thread culture.
        var qty = displayQuantity.ToString(CultureInfo.InvariantCulture);
        var totalText = MoneyFormatting.FormatWholeDinars(lineTotal);

        string detailLineArabic;
        if (isMixedSale)
        {
            // A bare "QTY UNIT" with no "x price" suffix: a mixed sale has no single unit price to print.
            detailLineArabic = $"{qty} {displayUnitLabelArabic} = {totalText}";
        }
        else if (displayBaseQuantity is { } baseQty && displayBaseUnitLabelArabic is not null)
        {
            // A subpack line states the larger unit, its count of base units, then the unit price.
            var unitText = MoneyFormatting.FormatWholeDinars(displayUnitPrice!.Value);
            var baseQtyText = baseQty.ToString(CultureInfo.InvariantCulture);
            detailLineArabic = $"{qty} {displayUnitLabelArabic} ({baseQtyText} {displayBaseUnitLabelArabic})" +
                $" x {unitText} = {totalText}";
        }
        else
        {
            detailLineArabic = FormatSimpleLine(displayQuantity, displayUnitLabelArabic, displayUnitPrice!.Value, lineTotal);
        }

        return new ReceiptLineItem(
            drugNameArabic,
            displayQuantity,
            displayUnitLabelArabic,
            displayBaseQuantity,
            displayBaseUnitLabelArabic,
            displayUnitPrice,
            lineTotal,
            isMixedSale,
            detailLineArabic);
    }

    private static string FormatSimpleLine(long quantity, string unitLabelArabic, Money unitPrice, Money lineTotal)
    {
        var qty = quantity.ToString(CultureInfo.InvariantCulture);
        var unitText = MoneyFormatting.FormatWholeDinars(unitPrice);
        var totalText = MoneyFormatting.FormatWholeDinars(lineTotal);
        return $"{qty} {unitLabelArabic} x {unitText} = {totalText}";
    }

    /// <summary>
    /// Fails fast, before the receipt paints, when the resolved unit/subpack/pack display can't
    /// reproduce <paramref name="expectedTotal"/> as price times quantity, so a receipt never prints a
    /// figure a reader multiplying the detail line out disagrees with.
    /// </summary>
    private static void AssertMultiplies(Money unitPrice, long quantity, Money expectedTotal, string drugNameArabic)
    {
        // Exact comparison in fils, with no rounding. Each detail line also prints its price and
        // total rounded to whole dinars on their own, so this check guarantees the fils agree, not
        // the printed figures.
        var actual = unitPrice * quantity;
        if (actual != expectedTotal)
        {
            // The exception is thrown from inside the factory, so no partially built item ever
            // reaches a document.
            throw new ArgumentException(
                $"Resolved display for '{drugNameArabic}' does not compute: {quantity} x {unitPrice} = {actual}, " +
                $"but the priced total is {expectedTotal}. This means ReceiptLineItem.ForSale's branching has " +
                "drifted out of sync with LinePricer.Price's, not that the caller passed bad data.",
                nameof(expectedTotal));
        }
    }
}

namespace AlsaNor.Data.Reports;

/// <summary>
/// The pure arithmetic of demand forecasting and reordering — no IO and no
/// clock, so every rule is unit-tested with plain integers.
/// A quantity rail: base units never round, and a suggested order is a whole
/// number of packs.
/// </summary>
/// <remarks>
/// Status: implemented — classification, momentum and reorder arithmetic.
/// </remarks>
public static class DemandForecastPolicy
{
    /// <summary>The fixed sales window the demand query reads, in days.</summary>
    public const int WindowDays = 60;

    /// <summary>The comparison window behind the "Recently" columns, in days.</summary>
    public const int ShortWindowDays = 28;

    /// <summary>
    /// A product needs at least one full comparison window of history before it
    /// is judged at all — anything shorter carries too little evidence to indict.
    /// </summary>
    public const int MinHistoryDays = ShortWindowDays;

    /// <summary>A slow product must first show 60 days in stock before being indicted.</summary>
    public const int MinInStockDays = 60;

    /// <summary>
    /// How many distinct recent sale events a slow product needs before it is
    /// read as steadily selling rather than simply slow.
    /// </summary>
    public const int MinSteadyEvents = 4;

    /// <summary>
    /// The history a momentum reading needs: two full comparison windows of
    /// sales, so neither window is compared against a gap of cover.
    /// </summary>
    public const int MomentumHistoryDays = ShortWindowDays * 2;

    /// <summary>
    /// The cover a reorder buys, in days. A suggestion is a month of the
    /// product's recent demand, less the units already on the shelf.
    /// </summary>
    public const int TargetCoverDays = 30;

    /// <summary>
    /// How deep the top band reaches into a sorted position column, as a
    /// percentage. The band is every position up to the greater of one whole
    /// item and this share of the sorted column, so a two-item catalogue still
    /// crowns a <i>Star</i> rather than reporting an empty chart.
    /// </summary>
    public const int TopBandPercent = 20;

    /// <summary>
    /// Classifies one product. The ladder is ordered and exhaustive — every
    /// branch answers before the next is consulted, so no product is ever left
    /// unclassified, and no product is ever indicted before its record supports
    /// it: a slow product still answers <i>New</i> until it has been in stock
    /// for the minimum number of days.
    /// </summary>
    /// <param name="evidence">The product's evidence over the forecast window.</param>
    /// <param name="topProfit">Whether the product sits in the profit top band.</param>
    /// <param name="topVolume">Whether the product sits in the volume top band.</param>
    public static DemandClass Classify(DemandEvidence evidence, bool topProfit, bool topVolume)
    {
        // This first rung guards all the later ones. No product with under a full comparison
        // window of history reaches Stagnant, Slow or the bands.
        if (evidence.HistoryDays < MinHistoryDays)
        {
            // The same New class returns at the lower rungs for products stocked too briefly.
            return DemandClass.New;
        }

        // No sales means the top bands and the event count have nothing to rank, so this answers
        // before them.
        if (evidence.SoldBase <= 0)
        {
            // A product stocked only for days has not had a chance to sell — it
            // is <i>New</i>, not <i>Stagnant</i>.
            return evidence.AvailableDays < MinInStockDays ? DemandClass.New : DemandClass.Stagnant;
        }

        // Profit leads: a top-volume product outside the profit band falls through to Steady or
        // Slow.
        if (topProfit)
        {
            return topVolume ? DemandClass.Star : DemandClass.Earner;
        }

        // Steady needs no stock-day floor, because repeated recent sales are evidence enough.
        if (evidence.RecentSaleEvents >= MinSteadyEvents)
        {
            return DemandClass.Steady;
        }

        // This is the last rung, so every product returns a class. A slow seller is spared as New
        // until it has been in stock for MinInStockDays.
        return evidence.AvailableDays < MinInStockDays ? DemandClass.New : DemandClass.Slow;
    }

    /// <summary>
    /// Reads one product's momentum by comparing its two newest comparison
    /// windows, in base units, against the ×1.20 / ×0.80 thresholds.
    /// </summary>
    public static DemandMomentum MomentumOf(DemandEvidence evidence)
    {
        // With fewer than two full windows of history, one window would cover days before the
        // product existed.
        if (evidence.HistoryDays < MomentumHistoryDays)
        {
            return DemandMomentum.Unknown;
        }

        var recent = evidence.RecentSoldBase;
        var prior = evidence.PriorSoldBase;
        // Equal windows, including two empty ones, answer Level before the ratio tests run.
        if (recent == prior)
        {
            return DemandMomentum.Level;
        }

        // recent > prior × 1.20 and recent ≥ prior × 0.80, in exact integer
        // arithmetic — no minimum-baseline floor is ever applied.
        if (recent * 5 > prior * 6)
        {
            return DemandMomentum.Rising;
        }

        // The same cross-multiplication against 4/5. With prior 10, a recent 8 gives 40 ≥ 40 and
        // reads Level, while a recent 7 gives 35 < 40 and reads Falling. The ≥ means exactly ×0.80
        // still counts as Level.
        return recent * 5 >= prior * 4 ? DemandMomentum.Level : DemandMomentum.Falling;
    }

    /// <summary>
    /// The whole days of cover left on the shelf at the recent rate — on-hand
    /// divided by the daily rate, floored. Absent when there is no recent rate
    /// for cover to be measured against.
    /// </summary>
    /// <param name="onHandBase">The units on the shelf, in base units.</param>
    /// <param name="soldBase">The units sold over the available days, in base units.</param>
    /// <param name="availableDays">The days of the window the product was in stock.</param>
    public static int? DaysOfCover(long onHandBase, long soldBase, int availableDays)
    {
        // Without a rate there is no divisor. Null keeps this case apart from a true 0 days on an
        // empty shelf.
        if (soldBase <= 0 || availableDays <= 0)
        {
            return null;
        }

        // Multiplies before dividing so the floor is taken only once. For example, 20 on hand × 45
        // days / 90 sold gives 10 days. The result is clamped before the int cast, so a huge
        // on-hand reports int.MaxValue rather than wrapping. A zero or negative balance reports 0
        // days and is never treated as absent.
        return onHandBase <= 0
            ? 0
            : (int)Math.Min(int.MaxValue, onHandBase * availableDays / soldBase);
    }

    /// <summary>
    /// The reorder suggestion for one product: the base units that carry it to
    /// thirty days of cover at its recent daily rate, less the stock on hand,
    /// rounded up to a whole number of packs. Absent when cover already carries
    /// those thirty days.
    /// </summary>
    /// <param name="onHandBase">The units on the shelf, in base units.</param>
    /// <param name="soldBase">The units sold over the available days, in base units.</param>
    /// <param name="availableDays">The days of the window the product was in stock.</param>
    /// <param name="unitsPerPack">The base units in one pack; never below one.</param>
    /// <param name="reorderQtyBaseFromCard">
    /// The item card's stated order quantity, applied when the product has no
    /// recent demand to work from. Zero or less yields no suggestion.
    /// </param>
    public static ReorderSuggestion? Suggest(
        long onHandBase,
        long soldBase,
        int availableDays,
        long unitsPerPack,
        long reorderQtyBaseFromCard)
    {
        // A pack size of zero or less is read as one, so CeilingDiv never divides by zero and a
        // suggestion stays in base units.
        var pack = Math.Max(1L, unitsPerPack);

        if (soldBase <= 0 || availableDays <= 0)
        {
            // Nothing to project from. Absent sales REPLACE the thirty-day
            // projection — an absent measure is never imputed as zero — but the
            // card's own order quantity still survives, and it is the only
            // defined reorder a catalogue with no recent sales has to offer.
            if (reorderQtyBaseFromCard <= 0)
            {
                return null;
            }

            // The card quantity is rounded up to whole packs too. A card quantity of 25 with packs
            // of 12 orders 3 packs, or 36 units. Days of cover is recorded as 0 here.
            var packs = CeilingDiv(reorderQtyBaseFromCard, pack);
            return new ReorderSuggestion(0, packs * pack, packs, IsFromCard: true);
        }

        // soldBase × 30 is multiplied checked, so an overflow throws rather
        // than wrapping.
        var rawNeed = CeilingDiv(checked(soldBase * TargetCoverDays), availableDays) - onHandBase;
        // This is the ceiling of thirty days' worth of the daily rate, less on-hand. For example,
        // 90 sold over 45 days comes to 2700 / 45 = 60 units for thirty days. With 20 on hand, the
        // need is 40.
        if (rawNeed <= 0)
        {
            // On-hand already covers the thirty days, so no order is suggested.
            return null;
        }

        // Rounds the need up to whole packs, so a suggestion never falls short of the cover. A
        // need of 40 with packs of 12 gives 4 packs, or 48 units.
        var up = CeilingDiv(rawNeed, pack);
        return new ReorderSuggestion(
            DaysOfCover(onHandBase, soldBase, availableDays)!.Value,
            up * pack,
            up,
            IsFromCard: false);
    }

    /// <summary>
    /// <paramref name="numerator"/> over <paramref name="denominator"/>, rounded
    /// up — the one rounding the reorder arithmetic permits, toward more stock.
    /// </summary>
    private static long CeilingDiv(long numerator, long denominator) =>
        (numerator + denominator - 1) / denominator;
}

/// <summary>One product's evidence, arithmetic and class within a forecast.</summary>
/// <param name="ItemId">The catalogue item.</param>
/// <param name="Sku">The catalogue SKU, expected and printed verbatim.</param>
/// <param name="NameAr">The catalogue Arabic name, expected and printed verbatim.</param>
/// <param name="BaseUnitCode">The unit the stock is counted in.</param>
/// <param name="UnitsPerPack">The base units in one pack.</param>
/// <param name="OnHandBase">The on-hand balance, in base units.</param>
/// <param name="ValueAtCostMilli">Cost times the on-hand balance, in milli-dinar.</param>
/// <param name="ReorderLevelBase">The catalogue reorder level, in base units.</param>
/// <param name="Evidence">The sales evidence over the forecast window.</param>
/// <param name="Class">The forecast class.</param>
/// <param name="Momentum">The momentum reading between the two recent windows.</param>
/// <param name="Reorder">The reorder suggestion, absent when cover carries it.</param>
/// <param name="ClassFloorElapsed">
/// The history the class floor measured — stock days for a slow product, sale
/// events for a steady one — against <paramref name="ClassFloorRequired"/>.
/// The CSV spells it out as <i>"elapsed/required"</i>; the PDF colours by it.
/// </param>
/// <param name="ClassFloorRequired">The floor's threshold: 60 days, or 4 events.</param>
/// <param name="ClassFloorIsStockDays">True for a slow product's stock-day floor.</param>
public sealed record ForecastItemRow(
    Guid ItemId,
    string Sku,
    string NameAr,
    string BaseUnitCode,
    long UnitsPerPack,
    long OnHandBase,
    long ValueAtCostMilli,
    long ReorderLevelBase,
    DemandEvidence Evidence,
    DemandClass Class,
    DemandMomentum Momentum,
    ReorderSuggestion? Reorder,
    int ClassFloorElapsed,
    int ClassFloorRequired,
    bool ClassFloorIsStockDays)
{
    /// <summary>The product's own days-in-stock, for the CSV's Available column.</summary>
    public int AvailableDays => Evidence.AvailableDays;

    /// <summary>
    /// True when the product has sold inside the window and every unit is gone.
    /// </summary>
    public bool IsOutOfStockWithSales => OnHandBase <= 0 && Evidence.SoldBase > 0;
}

/// <summary>
/// One completed forecast report: every active product that carries a
/// forecast class.
/// </summary>
/// <param name="WindowFrom">The evaluated window's start, yyyy-MM-dd.</param>
/// <param name="WindowTo">The evaluated window's end, yyyy-MM-dd.</param>
/// <param name="Rows">Every classified product.</param>
public sealed record DemandForecastReport(
    string WindowFrom,
    string WindowTo,
    IReadOnlyList<ForecastItemRow> Rows);

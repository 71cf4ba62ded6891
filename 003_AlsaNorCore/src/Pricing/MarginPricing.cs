namespace AlsaNor.Core.Pricing;

/// <summary>
/// Suggested pack ("جملة") price from a margin over the cost snapshot (D-26).
///
/// The owner types the margin ONCE (a catalogue setting, <see cref="MarginSettingKey"/>); every add
/// or edit then SNAPSHOTS the suggested pack price onto the item -- nothing re-reads the setting at
/// sale time, so a margin change never reprices existing stock. The operator can always override
/// the suggestion on the item's own field.
///
/// Pure integer milli, like <see cref="LineRounding"/> and <see cref="LinePricer"/>: no float, no
/// decimal, no ambient culture. Rounding is UP only: a suggestion that lands between two prices
/// rounds to the higher one, so a suggested pack price never lands BELOW the snapshotted cost.
/// </summary>
public static class MarginPricing
{
    /// <summary>
    /// The <c>pricing.default_margin_percent</c> catalogue key, so the key has one owner even
    /// though several callers name it.
    /// </summary>
    public const string MarginSettingKey = "pricing.default_margin_percent";

    /// <summary>
    /// What an absent, blank, or non-numeric stored margin means: 25 percent.
    /// </summary>
    public const int DefaultMarginPercent = 25;

    /// <summary>
    /// Upper bound on the margin. 900 percent is more headroom than any pharmacy markup and keeps
    /// the suggestion far inside the Money range; <see cref="SuggestPackPrice"/> refuses anything
    /// above it.
    /// </summary>
    public const int MaxMarginPercent = 900;

    /// <summary>
    /// price = ceiling((unitCost × unitsPerPack × (100 + marginPercent)) / 100, step) --
    /// the pack cost plus the margin, rounded up to the cash step so the suggestion never lands
    /// below cost. A zero cost snapshot (stock the operator never priced) suggests 0, which the
    /// caller reads as "no suggestion".
    /// </summary>
    /// <param name="unitCostMilli">Unit cost snapshot, whole milli; at least 0.</param>
    /// <param name="unitsPerPack">Pack size; at least 1.</param>
    /// <param name="marginPercent">
    /// Whole percent, 0..<see cref="MaxMarginPercent"/> (inclusive); anything out of range is
    /// refused.
    /// </param>
    /// <param name="cashRoundingStepMilli">At least 1 milli: the cash rounding step (D-35,
    /// <c>tenant.cash_rounding_step</c>) the suggestion rounds UP to.</param>
    public static Money SuggestPackPrice(
        long unitCostMilli,
        int unitsPerPack,
        int marginPercent,
        long cashRoundingStepMilli)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(unitCostMilli);
        ArgumentOutOfRangeException.ThrowIfLessThan(unitsPerPack, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(marginPercent);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(marginPercent, MaxMarginPercent);
        ArgumentOutOfRangeException.ThrowIfLessThan(cashRoundingStepMilli, 1L);

        // Zero cost returns zero directly, which callers read as no suggestion, rather than
        // running it through the round-up.
        if (unitCostMilli == 0L)
        {
            return Money.FromMilli(0L);
        }

        // The product of cost, pack size and up to 1,000 can exceed a 64-bit range before
        // dividing, so it is formed in 128 bits.
        var pack = (System.Int128)unitCostMilli * unitsPerPack * (100 + marginPercent);
        var divisor = (System.Int128)100 * cashRoundingStepMilli;
        // Worked example: unit cost 1,200, 10 per pack, 25% margin, step 250 gives 1,200 × 10 ×
        // 125 = 1,500,000; divided by 25,000 that is exactly 60 steps, so 15,000.
        var steps = pack / divisor;
        if (pack % divisor != 0)
        {
            steps += 1;
        }

        var result = checked(steps * cashRoundingStepMilli);
        // Checked narrowing: a result that does not fit in 64-bit milli throws instead of
        // truncating.
        return Money.FromMilli(checked((long)result));
    }

    /// <summary>
    /// The margin a pack price actually carries over its effective cost (cost × units per pack):
    /// the inverse of <see cref="SuggestPackPrice"/>, in basis points (0.01 percent), so a caller
    /// can show "your typed price earns 27.50%". Clamped into int range; a zero or negative
    /// effective cost returns 0.
    /// </summary>
    public static int EffectiveMarginBp(long unitCostMilli, int unitsPerPack, long packPriceMilli)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(unitsPerPack, 1);
        var effectiveCost = (System.Int128)unitCostMilli * unitsPerPack;
        // Negative unit cost is not refused here; any cost that makes the effective cost zero or
        // below yields 0 rather than dividing by it.
        if (effectiveCost <= System.Int128.Zero)
        {
            return 0;
        }

        // Worked example: cost 1,000, 10 per pack, price 12,750 gives (12,750 − 10,000) × 10,000 /
        // 10,000 = 2,750 bp, 27.50%. The division truncates toward zero, and a price below cost
        // gives a negative result.
        var bp = ((System.Int128)packPriceMilli - effectiveCost) * 10000 / effectiveCost;
        return bp > int.MaxValue ? int.MaxValue : bp < int.MinValue ? int.MinValue : (int)bp;
    }
}

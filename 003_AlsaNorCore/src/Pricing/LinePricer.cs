using AlsaNor.Core.Inventory;

namespace AlsaNor.Core.Pricing;

/// <summary>
/// Everything the pricing engine needs to price one sale line. Pure inputs only -- no DB,
/// no session, no store -- so the same record drives the live sale screen and the tests.
/// </summary>
/// <param name="QtyBase">Quantity in BASE units (D-30). Always positive on a real line.</param>
/// <param name="Pack">The item's pack model (D-23). The engine splits QtyBase against it.</param>
/// <param name="PackPrice">
/// The pack ("جملة") price per whole pack. Zero means "no pack price set this snapshot"; the
/// engine then prices every unit at the unit price.
/// </param>
/// <param name="UnitPrice">The single-unit price. Always present (every item has one).</param>
/// <param name="SaleMode">
/// The line's selling mode (D-49). <see cref="SaleMode.Pack"/> (default) sells in whole packs
/// plus loose base units. <see cref="SaleMode.Subpack"/> sells the SAME base quantities but
/// prices the remainder's whole strips at the divided, rounded-up strip price
/// (<see cref="LineRounding.SubpackPrice"/>) and the leftover base units at the unit price.
/// </param>
/// <param name="CashRoundingStepMilli">
/// The cash rounding step (D-35, <c>tenant.cash_rounding_step</c>) that
/// <see cref="SaleMode.Subpack"/> uses as the divided strip price's ROUND-UP unit; values below
/// one milli are refused at compute time. <see cref="SaleMode.Pack"/> never consults it.
/// </param>
public sealed record PriceInput(
    long QtyBase,
    PackModel Pack,
    Money PackPrice,
    Money UnitPrice,
    SaleMode SaleMode = SaleMode.Pack,
    long CashRoundingStepMilli = 0);

/// <summary>
/// The engine's answer for one sale line: the gross line amount, plus the difference between
/// the all-loose value of the line and the priced amount.
/// </summary>
/// <param name="Gross">Gross line amount, milli.</param>
/// <param name="RoundingAdjustment">
/// <c>all-loose amount − priced amount</c>, milli, where <i>all-loose</i> is what the identical
/// quantity costs with no pack price in play (every unit at the unit price). Positive whenever
/// the pack price made the line cheaper; ZERO when no pack price is set. A subpack-mode strip
/// price that rounded up above its loose equivalent makes it negative.
/// </param>
public sealed record PriceResult(Money Gross, Money RoundingAdjustment);

/// <summary>
/// The pack spine's pricing engine (D-23): pure functions over pure inputs, so the same functions
/// back the live cashier screen, invoice creation, reprint, and the tests.
///
/// All amounts are integer milli; comparisons are ordinary integer ordering.
/// </summary>
public static class LinePricer
{
    /// <summary>
    /// Prices one sale line by pack decomposition (D-23): whole packs charged at the pack price,
    /// the remainder at the unit price (or, in subpack mode, as strips plus loose units).
    /// </summary>
    public static PriceResult Price(PriceInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // What the identical quantity would cost with NO pack price in play: every unit at the
        // unit price. The adjustment returned below is this amount minus the priced gross.
        var allLoose = input.UnitPrice * input.QtyBase;

        // No usable pack price: every unit at the unit price. Any positive pack price is used,
        // even a single milli.
        if (input.PackPrice.Milli <= 0)
        {
            // The adjustment is zero because the priced amount is the all-loose amount itself.
            return new PriceResult(allLoose, Money.Zero);
        }

        Money priced;
        // A quantity that divides evenly into packs skips the remainder branch entirely, so mode
        // and subpack level never matter here.
        if (input.Pack.IsWholePacks(input.QtyBase))
        {
            // A pure whole-pack line has no remainder to divide, so subpack mode can never
            // alter its amount.
            var packs = input.Pack.SplitPacks(input.QtyBase).Item1;
            priced = input.PackPrice * packs;
        }
        else
        {
            var (wholePacks, remainder) = input.Pack.SplitPacks(input.QtyBase);
            var subpackAmount = Money.Zero;
            if (input.SaleMode == SaleMode.Subpack)
            {
                // Without a subpack level the mode is inert and pack pricing stands.
                if (input.Pack.UnitsPerSubpack is not null)
                {
                    // Subpack pricing uses the raw pack price and the cash rounding step; a step
                    // below one milli throws from here, which is the compute-time refusal the
                    // input record describes.
                    var subpackPrice = LineRounding.SubpackPrice(
                        input.PackPrice,
                        input.Pack,
                        input.CashRoundingStepMilli);
                    // Only the remainder left after whole packs is cut into strips; the whole
                    // packs stay at the pack price.
                    var (subpacks, looseUnits) = input.Pack.SplitSubpacks(remainder);
                    subpackAmount = subpackPrice * subpacks;
                    remainder = looseUnits;
                }
            }

            // In pack mode the whole remainder is loose units; in subpack mode it is only what the
            // strips did not cover.
            priced = input.PackPrice * wholePacks + subpackAmount + input.UnitPrice * remainder;
        }

        // Subpack strips rounded up above their loose value make this adjustment negative.
        return new PriceResult(priced, allLoose - priced);
    }
}

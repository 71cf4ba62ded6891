using AlsaNor.Core.Inventory;

namespace AlsaNor.Core.Pricing;

/// <summary>
/// Line-level rounding policy: turning exact arithmetic into the displayed and stored e-Fatura
/// amounts (<see cref="LineAmounts"/>). D-23 makes pharma pricing non-uniform -- the same item has
/// a pack ("جملة") price and a unit price -- so a line's amount is pack-decomposed, with the unit
/// and pack prices taken to the tenant's decimal DISPLAY and SETTLEMENT step (<c>tenant.decimals</c>).
///
/// These are pure functions over pure inputs -- no DB, no session, no store, no floating point:
/// the same functions back the live cashier screen, invoice creation, and reprint, so the sale
/// and its printed receipt cannot disagree. Amounts stay 64-bit milli.
/// </summary>
public static class LineRounding
{
    /// <summary>Milli (fil) per whole currency major unit.</summary>
    public const long MilliPerMajor = 1000L;

    /// <summary>
    /// The tenant's display/settlement step in milli for <paramref name="currencyDecimals"/>
    /// (tenant.decimals, D-17, D-53): 1,000 for 0 decimals, 100 for 1, 10 for 2, 1 for 3 -- the
    /// smallest currency unit at the tenant's scale. Values outside 0..3 are refused.
    /// </summary>
    public static long DisplayStepMilli(int currencyDecimals)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(currencyDecimals);
        // Above 3 decimals the step would fall below one milli, which milli storage cannot
        // represent.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(currencyDecimals, 3);
        var step = MilliPerMajor;
        // Each extra decimal place divides the step by ten: 2 decimals gives 1,000 → 100 → 10.
        for (var i = 0; i < currencyDecimals; i++)
        {
            step /= 10;
        }

        return step;
    }

    /// <summary>
    /// The single source of the line-pricing math (D-25): everything the live cashier screen shows
    /// and everything invoice creation prints comes out of this one function, so the sale and its
    /// printed receipt agree byte-for-byte.
    ///
    /// The unit and pack prices are taken to <see cref="DisplayStepMilli"/> first; the gross is
    /// whole packs at that pack price, plus (in subpack mode, when the model has a subpack level)
    /// whole strips at <see cref="SubpackPrice"/> of the given pack price, plus the loose units
    /// at that unit price.
    /// </summary>
    /// <param name="qtyBase">Quantity in base units (D-30). At least 1.</param>
    /// <param name="pack">The item's pack model (D-23).</param>
    /// <param name="packPrice">Pack ("جملة") price per whole pack; zero = no pack price. Never negative.</param>
    /// <param name="unitPrice">Single-unit price. Never negative.</param>
    /// <param name="currencyDecimals">The tenant's <c>tenant.decimals</c>.</param>
    /// <param name="saleMode">
    /// The line's selling mode (D-49). <see cref="SaleMode.Subpack"/> prices the remainder in
    /// strips when the model HAS a subpack level and falls back to pack pricing when it does not.
    /// Defaults to <see cref="SaleMode.Pack"/>.
    /// </param>
    /// <param name="cashRoundingStepMilli">
    /// The cash rounding step (D-35, <c>tenant.cash_rounding_step</c>) the subpack strip price
    /// rounds up to; refused below one milli in subpack mode and unused otherwise.
    /// </param>
    public static LineAmounts ForLine(
        long qtyBase,
        PackModel pack,
        Money packPrice,
        Money unitPrice,
        int currencyDecimals,
        SaleMode saleMode = SaleMode.Pack,
        long cashRoundingStepMilli = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(qtyBase, 1L);
        ArgumentOutOfRangeException.ThrowIfNegative(unitPrice.Milli, nameof(unitPrice));
        ArgumentOutOfRangeException.ThrowIfNegative(packPrice.Milli, nameof(packPrice));
        // Checked before any pricing and whether or not the model has a subpack level, so a bad
        // step is refused even on lines that would never use it.
        if (saleMode == SaleMode.Subpack && cashRoundingStepMilli < 1)
        {
            // Refuse, never round to something: with no rounding step there is nothing to
            // round the divided strip price up TO, and a silent guess would print a price the
            // till can never settle (D-17: invalid data is refused at the point of truth).
            throw new ArgumentOutOfRangeException(
                nameof(cashRoundingStepMilli),
                cashRoundingStepMilli,
                "SaleMode.Subpack prices a strip by rounding the divided box price UP to the cash " +
                "rounding step (tenant.cash_rounding_step, D-35), so the step must be at least 1 milli.");
        }

        // Unit and pack prices are taken to the display step before multiplying, so the gross is a
        // whole number of steps times whole quantities and matches what the receipt shows per
        // unit.
        var step = DisplayStepMilli(currencyDecimals);
        var grossUnitPrice = FloorToStep(unitPrice, step);
        var unitsPerPack = pack.UnitsPerPack;

        // No pack price: every unit charged individually -- nothing to reconcile.
        if (packPrice.Milli <= 0)
        {
            return new LineAmounts(
                grossUnitPrice,
                0,
                checked(grossUnitPrice * qtyBase),
                0,
                unitsPerPack);
        }

        // The pack price is stepped only after the zero check, so a zero pack price is never
        // bumped to one step by FloorToStep.
        var grossPackPrice = FloorToStep(packPrice, step);

        if (pack.IsWholePacks(qtyBase))
        {
            // IsWholePacks guarantees this division has no remainder, so packs × unitsPerPack
            // equals qtyBase.
            var packs = qtyBase / unitsPerPack;
            return new LineAmounts(
                grossUnitPrice,
                grossPackPrice,
                checked(grossPackPrice * packs),
                packs,
                unitsPerPack);
        }

        var (wholePacks, remainder) = pack.SplitPacks(qtyBase);
        var subpacks = 0L;
        // The strip price comes from the unstepped pack price and is already a multiple of the
        // cash step, so it is not passed through FloorToStep.
        var subpackPrice = 0L;
        if (saleMode == SaleMode.Subpack && pack.UnitsPerSubpack is not null)
        {
            subpackPrice = SubpackPrice(packPrice, pack, cashRoundingStepMilli).Milli;
            (subpacks, remainder) = pack.SplitSubpacks(remainder);
        }

        // Each term is milli × count; checked makes an out-of-range line throw instead of wrapping
        // into a wrong amount.
        var gross = checked(grossPackPrice * wholePacks + subpackPrice * subpacks + grossUnitPrice * remainder);

        // The applied pack price is recorded only when some pack or strip was actually charged; a
        // remainder-only line stores zero.
        return new LineAmounts(
            grossUnitPrice,
            wholePacks > 0 || subpacks > 0 ? grossPackPrice : 0,
            gross,
            wholePacks,
            unitsPerPack);
    }

    /// <summary>
    /// The subpack strip's price for <paramref name="packPrice"/> (the whole pack's price) under
    /// the D-49 rule: the box price is divided by its number of subpacks, and the DIVIDED price
    /// rounds UP to <paramref name="cashRoundingStepMilli"/> -- the cash rounding step (D-35,
    /// <c>tenant.cash_rounding_step</c>) -- so a strip is one clean till-friendly amount.
    ///
    /// Worked example: with a step of 50, a 750 box of 3 strips prices at 250 per strip; a 4000
    /// box of 6 strips divides to 666.67 and rounds UP to 700. Rounding UP only: a strip never
    /// lands below its undivided share.
    /// </summary>
    /// <exception cref="InvalidOperationException">The pack model has no subpack level.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="cashRoundingStepMilli"/> is
    /// below one milli, or <paramref name="packPrice"/> is negative.</exception>
    public static Money SubpackPrice(Money packPrice, PackModel pack, long cashRoundingStepMilli)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(packPrice.Milli, nameof(packPrice));
        ArgumentOutOfRangeException.ThrowIfLessThan(cashRoundingStepMilli, 1L);
        var subpacksPerPack = pack.SubpacksPerPack
            ?? throw new InvalidOperationException(
                "This pack model has no subpack level, so it has no strip price; UnitsPerSubpack is null.");

        // Divide, then round up -- pure integer milli in 128 bits so a dear price times a dear
        // step cannot wrap; the fold back to 64-bit milli is checked.
        var price = (System.Int128)packPrice.Milli;
        // Dividing by subpacks × step counts whole steps per strip; the remainder test below turns
        // any partial step into one more.
        var divisor = (System.Int128)subpacksPerPack * cashRoundingStepMilli;
        var strip = price / divisor;
        if (price % divisor != 0)
        {
            strip += 1;
        }

        // Worked example: a 4,000 box of 6 strips with step 50 gives 4,000 / 300 = 13 remainder
        // 100, so 14 steps and 14 × 50 = 700.
        var rounded = checked(strip * cashRoundingStepMilli);
        return Money.FromMilli(checked((long)rounded));
    }

    /// <summary>
    /// Takes a price to the display step. A positive price that rounds to zero (a tiny price on a
    /// low-decimals tenant) is bumped to one step, so a set price never silently collapses to
    /// nothing.
    /// </summary>
    private static long FloorToStep(Money price, long step)
    {
        var floored = price.RoundToStep(step).Milli;
        // Worked example: a 30 milli price on a 0-decimal tenant, step 1,000, rounds to 0 and is
        // raised to 1,000; a zero price stays zero.
        return floored == 0 && price.Milli > 0 ? step : floored;
    }
}

/*
 * Pins the line-pricing rules. A quantity is split into whole packs, optional strips and loose
 * units, each priced separately. LineRounding takes unit prices to a display step set by the
 * currency's decimals, and strip prices up to a cash step.
 */
using AlsaNor.Core;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Tests.Core;

public class PricingTests
{
    private static readonly PackModel TenTablets = PackModel.Create("tablet", 10, null);

    [Fact]
    public void Sale_line_is_priced_as_whole_packs_plus_loose_units()
    {
        // 23 units of a 10-pack make 2 packs at 5,000 plus 3 loose units at 600, so the gross is
        // 11,800.
        var price = LinePricer.Price(new PriceInput(23, TenTablets, Money.FromMilli(5_000), Money.FromMilli(600)));
        var amounts = LineRounding.ForLine(23, TenTablets, Money.FromMilli(5_000), Money.FromMilli(600), currencyDecimals: 3);

        Assert.Equal(11_800, price.Gross.Milli);
        Assert.Equal(2_000, price.RoundingAdjustment.Milli); // 23 × 600 loose − 11,800
        // The 2 and the 10 match this line's whole-pack count and pack size.
        Assert.Equal(new LineAmounts(600, 5_000, 11_800, 2, 10), amounts);
    }

    [Theory]
    [InlineData(1_500, 2_000)] // midpoint rounds away from zero
    [InlineData(1_499, 1_000)]
    [InlineData(30, 1_000)]    // a tiny price is raised to one step, not lost
    [InlineData(0, 0)]
    public void Unit_price_is_taken_to_the_display_step(long unitMilli, long expectedMilli)
    {
        // With zero currency decimals the step is 1,000 milli. Three units stay below the pack
        // size, so the gross is three unit prices.
        var amounts = LineRounding.ForLine(3, TenTablets, Money.Zero, Money.FromMilli(unitMilli), currencyDecimals: 0);

        Assert.Equal(expectedMilli, amounts.UnitPriceMilli);
        Assert.Equal(expectedMilli * 3, amounts.GrossAmountMilli);
    }

    [Theory]
    [InlineData(750, 30, 250)]   // the code's worked examples: 750 box of 3 strips
    [InlineData(4_000, 60, 700)] // 4,000 box of 6 strips → 666.67 rounded UP to 700
    public void Subpack_price_divides_the_box_and_rounds_up_to_the_cash_step(long packMilli, int unitsPerPack, long expected)
    {
        // The third argument is the strip size, so 60 tablets make 6 strips and 30 make 3.
        var pack = PackModel.Create("tablet", unitsPerPack, 10);

        Assert.Equal(expected, LineRounding.SubpackPrice(Money.FromMilli(packMilli), pack, 50).Milli);
    }

    [Fact]
    public void Subpack_mode_prices_strips_then_loose_units()
    {
        var pack = PackModel.Create("tablet", 60, 10);

        var price = LinePricer.Price(new PriceInput(25, pack, Money.FromMilli(4_000), Money.FromMilli(100), SaleMode.Subpack, 50));

        // 25 units are 2 strips of 10 at the rounded 700, then 5 loose units at 100. The
        // adjustment is 2,500 − 1,900 = 600.
        Assert.Equal(2 * 700 + 5 * 100, price.Gross.Milli);
        Assert.Equal(25 * 100 - 1_900, price.RoundingAdjustment.Milli);
    }

    [Fact]
    public void Subpack_mode_without_a_cash_step_is_refused()
    {
        var pack = PackModel.Create("tablet", 60, 10);

        // A cash step of 0 gives the strip price no step to round up to.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            LineRounding.ForLine(25, pack, Money.FromMilli(4_000), Money.FromMilli(100), 0, SaleMode.Subpack, 0));
    }
}

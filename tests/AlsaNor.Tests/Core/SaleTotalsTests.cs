/*
 * Checks SaleTotalsCalculator from line totals to tender. Compute sums gross less discounts and
 * rounds only the cash part up to the smallest note. It also refuses unsupported tenders and
 * invoice discounts larger than what the lines leave. RequirePaymentsMatch compares the payments
 * with the computed total, and RequireCreditWithinLimit guards the credit share.
 */
using AlsaNor.Core;
using AlsaNor.Core.Pricing;

namespace AlsaNor.Tests.Core;

public class SaleTotalsTests
{
    private static TotalsLine Line(long gross, long discount = 0) => new(Guid.NewGuid(), gross, discount);

    [Fact]
    public void Cash_sale_rounds_the_cash_part_up_to_the_smallest_note()
    {
        // 1,050 in cash, tendered as 2,000 with 950 change.
        var payments = new[] { new TotalsPayment("Cash", 1_050, 2_000, 950) };

        // 1,034 rounded up to the next multiple of 50 is 1,050, an adjustment of 16.
        var totals = SaleTotalsCalculator.Compute([Line(1_034)], 0, payments, 50);

        Assert.Equal(1_034, totals.TaxableBaseMinor);
        Assert.Equal(16, totals.RoundingAdjustmentMinor);
        Assert.Equal(1_050, totals.TotalMinor);
        SaleTotalsCalculator.RequirePaymentsMatch(totals, payments);
        Assert.Throws<PaymentMismatchException>(() =>
            SaleTotalsCalculator.RequirePaymentsMatch(totals, [new TotalsPayment("Cash", 1_034, 1_034, 0)]));
    }

    [Fact]
    public void Only_the_cash_residual_is_rounded_in_a_mixed_tender()
    {
        var payments = new[] { new TotalsPayment("Credit", 500, 0, 0), new TotalsPayment("Cash", 550, 550, 0) };

        // Credit takes exactly 500. The 534 left for cash rounds up to 550, so the total is 1,050.
        var totals = SaleTotalsCalculator.Compute([Line(1_034)], 0, payments, 50);

        Assert.Equal(1_050, totals.TotalMinor);
        Assert.Equal(500, SaleTotalsCalculator.CreditPortion(payments));
    }

    [Fact]
    public void Invoice_discount_beyond_what_the_lines_leave_is_refused()
    {
        // The code's example: gross 1000, line discounts 300, invoice discount 800.
        var ex = Assert.Throws<ArgumentOutOfRangeException>(() =>
            SaleTotalsCalculator.Compute([Line(1_000, 300)], 800, [], 50));
        // After line discounts, 1,000 − 300 leaves 700, which is less than 800. The refusal names
        // the invoice discount parameter.
        Assert.Equal("invoiceDiscountMinor", ex.ParamName);
    }

    [Fact]
    public void Insurance_tender_is_not_accepted()
    {
        Assert.Throws<UnsupportedPaymentMethodException>(() =>
            SaleTotalsCalculator.Compute([Line(1_000)], 0, [new TotalsPayment("Insurance", 1_000, 0, 0)], 50));
    }

    [Theory]
    [InlineData(200, true, null)]                     // exactly at the limit
    [InlineData(201, true, CreditRefusalReason.LimitExceeded)]
    [InlineData(1, false, CreditRefusalReason.CreditNotAllowed)]
    [InlineData(0, false, null)]                      // nothing on credit
    public void Credit_limit_wall(long creditMinor, bool allowed, CreditRefusalReason? refusal)
    {
        // The first figure is 800 and the limit is 1,000. A credit of 200 lands exactly on the
        // limit and 201 passes it. Zero credit is accepted even when credit is not allowed.
        var call = () => SaleTotalsCalculator.RequireCreditWithinLimit(800, creditMinor, 1_000, allowed);

        if (refusal is null)
        {
            call();
            return;
        }

        var ex = Assert.Throws<CreditLimitExceededException>(call);
        Assert.Equal(refusal, ex.Reason);
        Assert.Equal(creditMinor, ex.CreditAmountMinor);
    }
}

using AlsaNor.Core;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// The one place a receipt's printed pieces are added up, so the subtotal-is-the-lines rule and the
/// lines-equal-the-total rule can be tested without running Skia or reading a store. A document that
/// fails this gate is not printed.
/// </summary>
public static class ReceiptArithmetic
{
    /// <summary>
    /// Confirms that everything this document prints in fils adds up the way a reader adding the
    /// printed figures up reaches it.
    /// <para>
    /// Checks two things. The item lines sum to the printed subtotal. The printed subtotal less the
    /// printed discount plus the printed rounding adjustment equals the printed total.
    /// </para>
    /// <para>
    /// Each of the four figures is stored in fils and printed through
    /// <see cref="MoneyFormatting.FormatWholeDinars"/>, which rounds to whole dinars independently.
    /// Rounding is not linear, so subtotal - discount + rounding adjustment computed from exact fils can
    /// print four figures that read as if they add up when they do not, and a customer paying "the
    /// total" is underpaid by a step. For example, subtotal 0.999 and total 0 print as 1 and 0 with
    /// discount and rounding adjustment both zero, a one-dinar gap.
    /// </para>
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The items or the printed totals fail to add up, so the document was built to be wrong. Thrown
    /// before any pixel is drawn, naming the document, so the failure is the pharmacist's problem and
    /// not a calculation a customer walks away with.
    /// </exception>
    public static void AssertPrintedFiguresAgree(ReceiptDocument document, string reference)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Presized to the item count; the list only projects each item's line total into the shape
        // the shared check takes.
        var lineTotals = new List<Money>(document.Items.Count);
        foreach (var item in document.Items)
        {
            lineTotals.Add(item.LineTotal);
        }

        var disagreement = DescribeDisagreement(
            lineTotals,
            document.Subtotal,
            document.Discount,
            document.RoundingAdjustment,
            document.Total,
            reference);
        if (disagreement is not null)
        {
            throw new ArgumentException(disagreement, nameof(document));
        }
    }

    /// <summary>
    /// Confirms that the sum of <paramref name="lineTotals"/> reaches <paramref name="total"/>: sums the
    /// lines' fils and throws when that sum, rounded to whole dinars, disagrees with the whole-dinar
    /// total. No discount and no rounding adjustment are included - a caller that wants those too is
    /// <see cref="AssertPrintedFiguresAgree"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The sum of the lines and the printed total disagree, so a reader adding the lines up reaches
    /// a different figure from the one the page claims.
    /// </exception>
    public static void AssertPrintedTotalIsWhatTheLinesAddUpTo(
        IReadOnlyList<Money> lineTotals,
        Money total,
        string reference)
    {
        ArgumentNullException.ThrowIfNull(lineTotals);

        long sum = 0;
        foreach (var lineTotal in lineTotals)
        {
            // checked makes a line-total sum that overflows a long throw OverflowException instead
            // of wrapping into a small figure that could pass the comparison.
            sum = checked(sum + lineTotal.Milli);
        }

        // This overload rounds only once, on the summed fils, unlike DescribeDisagreement, which
        // rounds each line before adding. Lines of 0.6 and 0.6 sum to 1.2 here, while rounding
        // each line first and then adding gives a different figure.
        var sumWholeDinars = MoneyFormatting.WholeDinars(Money.FromMilli(sum));
        var totalWholeDinars = MoneyFormatting.WholeDinars(total);

        if (sumWholeDinars != totalWholeDinars)
        {
            throw new ArgumentException(
                $"Document '{reference}' prints {lineTotals.Count} line(s) worth {sumWholeDinars} " +
                $"against a printed total of {totalWholeDinars}. The lines are printed in fils and " +
                "nothing rounds them, so a reader adding them reaches a different figure from the one the " +
                "page claims; the document is not printed at all.",
                nameof(total));
        }
    }

    /// <summary>
    /// Reports whether every figure a customer is handed agrees when read down a column, using the same
    /// whole-dinar rounding the page prints. See <see cref="AssertPrintedFiguresAgree"/> for the checks
    /// and why they are on the rounded figures rather than the fils. Returns false instead of throwing,
    /// so a test can assert it without depending on the exception type.
    /// </summary>
    public static bool PrintedFiguresAgree(
        IReadOnlyList<Money> lineTotals,
        Money subtotal,
        Money discount,
        Money roundingAdjustment,
        Money total)
    {
        ArgumentNullException.ThrowIfNull(lineTotals);
        // An empty reference is used because only null versus non-null matters here; the message
        // text is discarded.
        return DescribeDisagreement(lineTotals, subtotal, discount, roundingAdjustment, total, reference: string.Empty) is null;
    }

    /// <summary>
    /// Returns null when the printed figures agree, otherwise a sentence naming the disagreement. One
    /// code path for the guard and the boolean check, so the test and the gate cannot drift apart.
    /// </summary>
    private static string? DescribeDisagreement(
        IReadOnlyList<Money> lineTotals,
        Money subtotal,
        Money discount,
        Money roundingAdjustment,
        Money total,
        string reference)
    {
        long sumWholeDinars = 0;
        foreach (var lineTotal in lineTotals)
        {
            // Each line is rounded before it is added because the reader adds the printed figures,
            // not the stored fils; summing fils first would let lines that each print one way add
            // up to a figure that prints another.
            sumWholeDinars = checked(sumWholeDinars + MoneyFormatting.WholeDinars(lineTotal));
        }

        var subtotalWholeDinars = MoneyFormatting.WholeDinars(subtotal);
        var discountWholeDinars = MoneyFormatting.WholeDinars(discount);
        var roundingWholeDinars = MoneyFormatting.WholeDinars(roundingAdjustment);
        var totalWholeDinars = MoneyFormatting.WholeDinars(total);

        // The subtotal check runs first, so when both checks fail only the item-to-subtotal
        // message is returned.
        if (sumWholeDinars != subtotalWholeDinars)
        {
            return
                $"Receipt '{reference}' prints {lineTotals.Count} item line(s) summing to {sumWholeDinars} " +
                $"under a printed subtotal of {subtotalWholeDinars}. A customer adding " +
                "the items up reaches a different figure from the one the page claims, so the receipt is " +
                "not printed at all.";
        }

        // The discount is subtracted and the rounding adjustment added exactly as the page
        // presents them, so a signed adjustment goes in with its own sign. For example, 12 - 2 + 0
        // must equal a printed total of 10.
        var printed = checked(subtotalWholeDinars - discountWholeDinars + roundingWholeDinars);
        if (printed != totalWholeDinars)
        {
            return
                $"Receipt '{reference}' prints {subtotalWholeDinars} - {discountWholeDinars} + {roundingWholeDinars} = {printed} " +
                $"against a printed total of {totalWholeDinars}. Each figure is " +
                "rounded to a whole dinar on its own, so exact stored amounts can still print four numbers " +
                "that do not add up; the receipt is not printed at all.";
        }

        return null;
    }
}

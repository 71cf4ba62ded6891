namespace AlsaNor.Core.Import;

/// <summary>Whether a scanned invoice's own arithmetic holds.</summary>
public sealed record ScannedInvoiceCheck(
    IReadOnlyList<int> LinesThatDoNotClose,
    long SumOfLinesDinars,
    long? PrintedTotalDinars)
{
    /// <summary>No line's quantity, price and total disagree.</summary>
    public bool EveryLineCloses => LinesThatDoNotClose.Count == 0;

    /// <summary>The lines add up to the printed total, or no total is printed.</summary>
    public bool ReachesPrintedTotal =>
        PrintedTotalDinars is not { } printed || printed == SumOfLinesDinars;

    /// <summary>Every line closes and the lines reach the printed total.</summary>
    public bool Trustworthy => EveryLineCloses && ReachesPrintedTotal;

    internal static ScannedInvoiceCheck Of(ScannedInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Lines that do not close are listed by their line number, and the sum includes them, so a
        // wrong line also shows in the total comparison.
        return new ScannedInvoiceCheck(
            [.. invoice.Lines.Where(l => !l.ArithmeticCloses).Select(l => l.LineNo)],
            invoice.Lines.Sum(l => l.LineTotalDinars),
            invoice.PrintedTotalDinars);
    }
}

namespace AlsaNor.Core.Import;

/// <summary>One OCR route over one page.</summary>
public sealed record ScannedAttempt(
    string ReaderNameAr,
    bool LeftTheBuilding,
    ScannedInvoiceReading Reading)
{
    public int LinesThatClose =>
        Reading.Lines.Count(l => l.ArithmeticCloses);
}

public static class ScannedAttempts
{
    /// <summary>
    /// Of several OCR routes over the same page, the one to publish.
    ///
    /// Only readings without a problem and with at least one closing line are
    /// considered. The most closing lines wins; the remaining keys only separate
    /// equals.
    /// </summary>
    public static ScannedAttempt? Best(IEnumerable<ScannedAttempt> attempts)
    {
        ArgumentNullException.ThrowIfNull(attempts);

        // A route with no closing line is never chosen even with no problem, so Best returns null
        // when nothing closes.
        return attempts.Where(a => a.Reading.Problem == ScannedReadingProblem.None
                                   && a.LinesThatClose > 0)
            .OrderByDescending(a => a.LinesThatClose)
            .ThenBy(a => a.LeftTheBuilding)
            .ThenBy(a => a.Reading.QuantitySettledBy)
            .FirstOrDefault();
    }
}

namespace AlsaNor.Core.Import;

/// <summary>
/// Finds which columns of a scanned delivery note's data rows multiply out to a line total, and
/// names the quantity and the unit price among the two factors from the header where it survived.
/// A header can be missing, so the factor columns are found from the arithmetic alone; only which of
/// the two is the quantity is left to the header.
/// </summary>
public static class ScannedColumnRoles
{
    /// <summary>
    /// Labels are matched whole against the trimmed header cell, ignoring case, so a header reading
    /// "qty." or "quantity (pcs)" matches neither list.
    /// </summary>
    static readonly string[] QuantityLabels = ["qty", "quantity", "الكمية", "الكميه", "كمية", "كميه", "العدد", "عدد"];
    static readonly string[] PriceLabels = ["price", "price iqd", "unit price", "rate", "السعر", "سعر", "سعر الوحدة", "المفرد"];

    /// <summary>
    /// <paramref name="cells"/>, one list per data line, parsed onto the table's columns. Looks for the
    /// two factor columns and the total column whose product closes on at least
    /// <see cref="MinimumRowsThatMustClose"/> rows and on at least half of the rows. The triple that closes
    /// on the most rows wins; when none qualifies, or several tie, the answer is <c>null</c>.
    /// </summary>
    public static ScannedFactorColumns? FindFactors(IReadOnlyList<IReadOnlyList<string>> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        // Rows can be ragged; the widest row sets the width, and a shorter row's missing cells
        // read as having no candidates, so they never close.
        var width = cells.Count == 0 ? 0 : cells.Max(r => r.Count);
        // A product needs two factors and a total, and a single row could close by chance, so
        // fewer than three columns or two rows give no answer.
        if (width < 3 || cells.Count < 2) return null;
        var readings = cells.Select(row =>
        {
            var parsed = new IReadOnlyList<long>[width];
            for (var c = 0; c < width; c++)
                parsed[c] = c < row.Count ? ScannedNumberReadings.Candidates(row[c]) : [];
            return parsed;
        }).ToList();
        var found = new List<ScannedFactorColumns>();
        for (var total = 0; total < width; total++)
            for (var a = 0; a < width; a++)
            {
                if (a == total) continue;
                // Starting at a + 1 tries each unordered factor pair once, since a times b equals
                // b times a; naming which factor is the quantity is left to Name.
                for (var b = a + 1; b < width; b++)
                {
                    if (b == total) continue;
                    var closing = readings.Count(r => Closes(r[a], r[b], r[total]));
                    // With 5 rows, closing on 2 fails the half rule (4 < 5) while 3 passes; with 2
                    // rows, both must close.
                    if (closing < MinimumRowsThatMustClose || closing * 2 < cells.Count) continue;
                    // A strictly better count replaces every earlier candidate, so found only ever
                    // holds triples tied at the best count so far.
                    if (found.Count == 0 || closing > found[0].RowsThatClose) found = [new ScannedFactorColumns(a, b, total, closing)];
                    else if (closing == found[0].RowsThatClose) found.Add(new ScannedFactorColumns(a, b, total, closing));
                }
            }
        // Several triples tied at the best count leave the columns ambiguous, so none is guessed.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>
    /// The roles the two factor columns play, named from the header labels. A column labelled as a
    /// quantity, or the other column labelled as a price, makes it the quantity; with both headers present
    /// the answer is whichever way round they sit and <see cref="QuantitySettledBy.Header"/> records it.
    /// When the header does not decide, the factors stay in column order and the roles are
    /// <see cref="QuantitySettledBy.Unsettled"/>.
    /// </summary>
    public static ScannedMoneyColumns Name(ScannedFactorColumns factors, IReadOnlyList<string> headerCells)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(headerCells);
        var aIsQuantity = Labelled(headerCells, factors.FactorA, QuantityLabels);
        var bIsQuantity = Labelled(headerCells, factors.FactorB, QuantityLabels);
        var aIsPrice = Labelled(headerCells, factors.FactorA, PriceLabels);
        var bIsPrice = Labelled(headerCells, factors.FactorB, PriceLabels);
        // A price label on the other column counts only when neither label contradicts it; a
        // column that matches both lists cannot settle the roles this way.
        var aIsTheQuantity = aIsQuantity || (bIsPrice && !aIsPrice && !bIsQuantity);
        var bIsTheQuantity = bIsQuantity || (aIsPrice && !bIsPrice && !aIsQuantity);
        // Both or neither being the quantity means the header is silent or contradicts itself, so
        // column order stands and the roles stay unsettled.
        if (aIsTheQuantity == bIsTheQuantity) return new ScannedMoneyColumns(factors.FactorA, factors.FactorB, factors.LineTotal, factors.RowsThatClose, QuantitySettledBy.Unsettled);
        return aIsTheQuantity
            ? new ScannedMoneyColumns(factors.FactorA, factors.FactorB, factors.LineTotal, factors.RowsThatClose, QuantitySettledBy.Header)
            : new ScannedMoneyColumns(factors.FactorB, factors.FactorA, factors.LineTotal, factors.RowsThatClose, QuantitySettledBy.Header);
    }

    static bool Labelled(IReadOnlyList<string> headerCells, int column, string[] labels) =>
        column < headerCells.Count && Array.Exists(labels, l => l.Equals(headerCells[column].Trim(), StringComparison.OrdinalIgnoreCase));

    static bool Closes(IReadOnlyList<long> a, IReadOnlyList<long> b, IReadOnlyList<long> totals) =>
        a.Any(x => x > 0 && b.Any(y => y > 0 && totals.Contains(x * y)));

    public const int MinimumRowsThatMustClose = 2;
}

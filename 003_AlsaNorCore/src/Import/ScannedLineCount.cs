namespace AlsaNor.Core.Import;

/// <summary>
/// How many lines the sheet's own numbering says there are, against how many were read.
/// </summary>
public sealed record ScannedLineCount(int? HighestPrintedNumber, int LinesRead)
{
    /// <summary>How many printed lines were not read, or null when none are missing or there is no numbering.</summary>
    public int? Missing => HighestPrintedNumber is int printed && printed > LinesRead
        ? printed - LinesRead
        : null;

    /// <summary>The sheet numbers its lines, so the count read was checked against it.</summary>
    public bool WasChecked => HighestPrintedNumber is not null;

    /// <summary>No printed line is known to be missing.</summary>
    public bool Complete => Missing is null or 0;

    /// <summary>Nothing to verify against.</summary>
    public static ScannedLineCount None => new(null, 0);

    /// <summary>
    /// The numbering column among the not-taken columns of <paramref name="cells"/>:
    /// the one whose whole numbers rise down the sheet.
    /// </summary>
    public static ScannedLineCount Of(
        IReadOnlyList<IReadOnlyList<string>> cells, IReadOnlyList<int> taken)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(taken);
        if (cells.Count == 0)
        {
            // An empty table gives no numbering and no lines read.
            return None;
        }
        int width = cells.Max(r => r.Count);
        var printed = new List<int>();
        for (int c = 0; c < width; c++)
        {
            if (taken.Contains(c) || HighestIfNumbering(cells, c) is not { } highest)
            {
                continue;
            }
            printed.Add(highest);
        }
        // Exactly one candidate settles the count; a second one leaves it unknown.
        return new(printed.Count == 1 ? printed[0] : null, cells.Count);
    }

    /// <summary>
    /// The column's last value when at least half the rows hold a whole number there,
    /// the numbers rise strictly top to bottom and stay within a plausible range.
    /// </summary>
    private static int? HighestIfNumbering(
        IReadOnlyList<IReadOnlyList<string>> cells, int column)
    {
        var values = new List<long>();
        foreach (var row in cells)
        {
            if (column < row.Count && ScannedNumber.TryParseWhole(row[column], out var value))
            {
                values.Add(value);
            }
        }
        // At least half the rows must hold a number: with 6 rows, 3 values suffice.
        bool climbs = values.Count * 2 >= cells.Count
            && values.Count >= 2
            && values.Zip(values.Skip(1)).All(pair => pair.Second > pair.First)
            && values.All(n => n >= 1 && n <= cells.Count * 4 + 10);
        // The last value is the highest because the values strictly rise; a sheet numbered to 12
        // with 10 rows read reports 2 missing.
        return climbs ? (int)values[^1] : null;
    }
}

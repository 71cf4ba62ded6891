namespace AlsaNor.Core.Import;

/// <summary>
/// A vertical band of a page: the x-extent of one column of words. Detected from the geometry of the
/// words rather than from where a header sits, because a delivery note's header is often missing.
/// </summary>
public readonly record struct ScannedColumn(double FromX, double ToX)
{
    /// <summary>
    /// Words are binned by centre, so a word overhanging a band edge still lands in the one column
    /// its middle falls in.
    /// </summary>
    public bool Holds(ScannedWord word) => word.CentreX >= FromX && word.CentreX <= ToX;
}

public static class ScannedColumns
{
    /// <summary>
    /// The corridor between two columns, as a multiple of the median word height, used when no corridor
    /// is given.
    /// </summary>
    public const double DefaultCorridorFactor = 1.5;

    /// <summary>
    /// A line with at least this many whole numbers is taken for a data row.
    /// </summary>
    public const int NumbersThatMakeADataRow = 3;

    /// <summary>
    /// The columns of a page of text, left to right: the words are taken in order of their left edge, and
    /// a boundary lands wherever the next word starts more than <paramref name="minCorridor"/> past the
    /// right edge reached so far. Without a corridor, the median word height times
    /// <see cref="DefaultCorridorFactor"/> is used.
    /// </summary>
    public static IReadOnlyList<ScannedColumn> Detect(IEnumerable<ScannedTextRow> rows, double? minCorridor = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var words = rows.SelectMany(r => r.Words).ToList();
        if (words.Count == 0) return Array.Empty<ScannedColumn>();
        // Scaling by median height keeps the gap threshold independent of scan resolution; with
        // heights 10, 12 and 14 the corridor is 18.
        var corridor = minCorridor ?? MedianHeight(words) * DefaultCorridorFactor;
        var sorted = words.OrderBy(w => w.X).ToList();
        var columns = new List<ScannedColumn>();
        var start = sorted[0].X;
        var end = sorted[0].Right;
        foreach (var next in sorted.Skip(1))
        {
            // The gap is measured from the furthest right edge seen so far, not from the previous
            // word, so a long word keeps its column open over shorter words after it.
            if (next.X - end > corridor)
            {
                columns.Add(new ScannedColumn(start, end));
                start = next.X;
            }
            // This runs for the word that opened a new column as well, so end always holds the
            // right edge of the current column.
            end = Math.Max(end, next.Right);
        }
        columns.Add(new ScannedColumn(start, end));
        return columns;
    }

    static double MedianHeight(List<ScannedWord> words)
    {
        var heights = words.Select(w => w.Height).Order().ToArray();
        // With an even count the two middle heights are averaged: heights 10, 12, 14 and 16 give
        // 13.
        return heights.Length % 2 == 1 ? heights[heights.Length / 2] : (heights[heights.Length / 2 - 1] + heights[heights.Length / 2]) / 2.0;
    }

    /// <summary>
    /// The lines that carry at least <see cref="NumbersThatMakeADataRow"/> whole numbers: quantity, unit
    /// price and line total.
    /// </summary>
    public static IReadOnlyList<ScannedTextRow> LikelyDataRows(IEnumerable<ScannedTextRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Only words that parse whole on their own count, so a number split into two words by the
        // scan may count twice or not at all.
        return [.. rows.Where(r => r.Words.Count(w => ScannedNumber.TryParseWhole(w.Text, out _)) >= NumbersThatMakeADataRow)];
    }

    /// <summary>
    /// The words of a line binned into one entry per column, each entry its words left to right joined
    /// by a space.
    /// </summary>
    public static IReadOnlyList<string> CellsOf(ScannedTextRow row, IReadOnlyList<ScannedColumn> columns)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(columns);
        return [.. columns.Select(c => string.Join(' ', row.Words.Where(c.Holds).OrderBy(w => w.X).Select(w => w.Text)))];
    }
}

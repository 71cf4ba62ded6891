namespace AlsaNor.Core.Import;

/// <summary>
/// One word on a scanned page, with the box the page put it in.
/// </summary>
public readonly record struct ScannedWord(string Text, double X, double Y, double Width, double Height)
{
    public double CentreY => Y + Height / 2;
    public double CentreX => X + Width / 2;
    public double Right => X + Width;
}

/// <summary>
/// One horizontal band of a scanned page: the words clustered into it, ordered left to right,
/// and the mean of their vertical centres.
/// </summary>
public sealed record ScannedTextRow(double CentreY, IReadOnlyList<ScannedWord> Words)
{
    /// <summary>The band's own reading, words separated by spaces.</summary>
    public string Text => string.Join(' ', Words.Select(w => w.Text));
}

/// <summary>
/// Words to the bands a page's rows actually were.
///
/// The tolerance is the median glyph HEIGHT, not a fixed fraction of the page: a scanned invoice
/// and its phone photograph differ by an order of magnitude in pixels, but a printed row is a row
/// on both, and the glyph is the one unit the two share.
/// </summary>
public static class ScannedTextRows
{
    public static IReadOnlyList<ScannedTextRow> Cluster(IEnumerable<ScannedWord> words, double? rowTolerance = null)
    {
        ArgumentNullException.ThrowIfNull(words);
        // Sorting by vertical centre lets one pass split bands where the gap from a band's first
        // word exceeds the tolerance.
        var ordered = words.OrderBy(w => w.CentreY).ToList();
        if (ordered.Count == 0)
        {
            return [];
        }
        var tolerance = rowTolerance ?? MedianHeight(ordered);
        var rows = new List<ScannedTextRow>();
        var open = new List<ScannedWord>();
        // The band is measured from its first word, not its last, so a slow drift of slanted words
        // cannot chain into one endless row.
        var start = ordered[0].CentreY;
        foreach (var word in ordered)
        {
            if (open.Count > 0 && word.CentreY - start > tolerance)
            {
                rows.Add(Close(open));
                open = [];
                start = word.CentreY;
            }
            open.Add(word);
        }
        if (open.Count > 0)
        {
            rows.Add(Close(open));
        }
        return rows;
    }

    private static double MedianHeight(List<ScannedWord> ordered)
    {
        var heights = ordered.Select(w => w.Height).Order().ToArray();
        // For an even count the two middle heights are averaged: heights 8, 10, 12, 20 give 11.
        return heights.Length % 2 == 1 ? heights[heights.Length / 2] : (heights[heights.Length / 2 - 1] + heights[heights.Length / 2]) / 2;
    }

    private static ScannedTextRow Close(List<ScannedWord> open)
    {
        // The row's centre is the mean of its words, while the split used the first word's centre.
        var ys = open.Average(w => w.CentreY);
        var words = new List<ScannedWord>();
        words.AddRange(open.OrderBy(w => w.X));
        return new ScannedTextRow(ys, words);
    }
}

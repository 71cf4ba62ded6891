namespace AlsaNor.Core.Import;

/// <summary>
/// One tabular read of an import file: its header and its body rows.
///
/// This is the seam where the XLSX reader and the delimited reader meet the rest
/// of the program. Everything downstream works on a sheet and never learns which
/// format it came from.
///
/// Every cell is a trimmed string. A number, a date, or an Arabic word is the
/// parser's business, not the reader's.
/// </summary>
public sealed record ImportSheet(
    IReadOnlyList<string> Header,
    IReadOnlyList<IReadOnlyList<string>> Rows)
{
    /// <summary>An empty sheet — the answer for a blank file.</summary>
    public static ImportSheet Empty { get; } =
        new([], Array.Empty<IReadOnlyList<string>>());

    /// <summary>Returns a cell, tolerating a short row.
    /// Real sheets have rows that end early; an exception there would discard the
    /// whole file over a trailing empty cell.</summary>
    public static string Cell(IReadOnlyList<string> row, int column)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A negative or past-the-end column reads as empty rather than throwing; a null row still
        // throws.
        return column < 0 || column >= row.Count ? string.Empty : row[column];
    }
}

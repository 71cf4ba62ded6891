namespace AlsaNor.Core.Import;

/// <summary>
/// Reads CSV / TSV text into an <see cref="ImportSheet"/> — the same shape the
/// XLSX reader returns, so no caller ever branches on the source format.
///
/// RFC 4180 quoting is honoured (a doubled quote inside a quoted field is one
/// literal quote), and the delimiter is detected rather than assumed, because a
/// supplier sheet pasted from Excel may use a tab or a semicolon.
/// </summary>
public static class DelimitedSheetReader
{
    /// <summary>The delimiters a sheet may plausibly be written with, in
    /// preference order when two of them tie.</summary>
    public static IReadOnlyList<char> Delimiters { get; } = [',', ';', '\t'];

    /// <summary>Reads a delimited stream. UTF-8 is assumed unless a byte order
    /// mark says otherwise.</summary>
    public static ImportSheet Read(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // leaveOpen keeps the caller's stream usable after reading; the caller still owns and
        // disposes it. bufferSize -1 takes the default size.
        using var reader = new StreamReader(source, System.Text.Encoding.UTF8,
                                            detectEncodingFromByteOrderMarks: true,
                                            bufferSize: -1, leaveOpen: true);
        return Read(reader.ReadToEnd());
    }

    /// <summary>Reads delimited text already in memory.</summary>
    public static ImportSheet Read(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return ImportSheet.Empty;

        // Detection looks only at the first physical line, so a header with a quoted line break is
        // measured up to that break.
        char delimiter = Detect(text);
        List<List<string>> rows = Split(text, delimiter);

        // Leading blank rows are skipped so the first row with any content becomes the header,
        // wherever it sits.
        int firstContent = 0;
        while (firstContent < rows.Count && IsBlank(rows[firstContent])) firstContent++;
        // A file of only blank rows returns the same empty sheet as blank text.
        if (firstContent >= rows.Count) return ImportSheet.Empty;

        var body = new List<IReadOnlyList<string>>();
        // The header row is excluded from the body, so body rows start after it.
        for (int i = firstContent + 1; i < rows.Count; i++)
        {
            // Drop wholly blank rows rather than excluding them one by one in the
            // mapper.
            if (!IsBlank(rows[i])) body.Add(rows[i]);
        }
        return new ImportSheet(rows[firstContent], body);
    }

    private static bool IsBlank(List<string> row)
    {
        foreach (string cell in row)
            if (!string.IsNullOrWhiteSpace(cell)) return false;
        return true;
    }

    /// <summary>Picks the delimiter that yields the widest first row; ties go to
    /// the earlier entry in <see cref="Delimiters"/>.</summary>
    private static char Detect(string text)
    {
        int firstBreak = text.IndexOf('\n');
        string firstLine = firstBreak < 0 ? text : text[..firstBreak];

        char best = Delimiters[0];
        int bestWidth = 0;
        foreach (char candidate in Delimiters)
        {
            // Splitting the first line always yields at least one row, so index zero is safe even
            // with no line break; a line with no candidate delimiter has width 1.
            int width = Split(firstLine, candidate)[0].Count;
            // Strictly greater keeps the earlier delimiter on a tie: "a,b;c" gives comma and
            // semicolon width 2 each, and comma wins.
            if (width > bestWidth)
            {
                best = candidate;
                bestWidth = width;
            }
        }
        return best;
    }

    /// <summary>Splits text into rows of trimmed cells, honouring quotes.</summary>
    private static List<List<string>> Split(string text, char delimiter)
    {
        var rows = new List<List<string>>();
        var cell = new System.Text.StringBuilder();
        var row = new List<string>();
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');   // an escaped quote, not the end of the field
                        i++;
                    }
                    else quoted = false;
                }
                else cell.Append(c);
                continue;
            }

            // A quote opens a field only when the cell is still empty; a quote mid-cell, as in
            // 5"x, stays a literal character.
            if (c == '"' && cell.Length == 0)
            {
                quoted = true;
            }
            else if (c == delimiter)
            {
                // Trimming happens after unquoting, so spaces inside quotes at a field's edges are
                // also removed.
                row.Add(cell.ToString().Trim());
                cell.Clear();
            }
            else if (c == '\n')
            {
                row.Add(cell.ToString().Trim());
                cell.Clear();
                rows.Add(row);
                row = [];
            }
            else if (c != '\r')
            {
                cell.Append(c);
            }
        }
        // The last cell and row are always flushed, so text ending in a newline yields one final
        // row with a single empty cell, which the blank-row filter removes.
        row.Add(cell.ToString().Trim());
        rows.Add(row);
        return rows;
    }
}

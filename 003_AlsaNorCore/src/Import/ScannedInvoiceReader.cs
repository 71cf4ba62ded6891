namespace AlsaNor.Core.Import;

/// <summary>What a reading run found, beyond the lines it read.</summary>
public sealed record ScannedInvoiceReading(
    IReadOnlyList<ScannedInvoiceLine> Lines,
    long? PrintedTotalDinars,
    QuantitySettledBy QuantitySettledBy,
    ScannedLineCount LineCount,
    ScannedReadingProblem Problem)
{
    /// <summary>A reading that could not be done at all.</summary>
    public static ScannedInvoiceReading Failed(ScannedReadingProblem problem) =>
        new(Array.Empty<ScannedInvoiceLine>(), null, QuantitySettledBy.Unsettled,
            ScannedLineCount.None, problem);
}

/// <summary>Lays scanned words out as a table and reads it.</summary>
/// <remarks>
/// <para>Three decisions, in order, because each depends on the last.</para>
/// <para>
/// First, where the rows are — <see cref="ScannedColumns.LikelyDataRows"/>.
/// </para>
/// <para>
/// Second, what the columns are. The quantity, price and total columns are found
/// from the data, and the header row just above the first line names which is which.
/// </para>
/// <para>
/// Third, which value is the quantity, which is the price and which is the line
/// total — <see cref="ScannedNumberReadings"/>, decided from the whole row.
/// </para>
/// </remarks>
public static class ScannedInvoiceReader
{
    /// <summary>
    /// Multiples of the median word height handed to column detection. Each is
    /// tried, and the reading in which most lines close wins.
    /// </summary>
    private static readonly double[] CorridorFactors = [1.5, 1.1, 0.85, 0.65, 0.5, 2.2];

    /// <summary>Reads word positions as invoice lines.</summary>
    public static ScannedInvoiceReading Read(IEnumerable<ScannedWord> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        var list = words.ToList();

        ScannedInvoiceReading? best = null;
        foreach (var factor in CorridorFactors)
        {
            var result = ReadWith(list, factor);
            // A failed reading is kept only as a fallback, so the first failure is reported if no
            // factor reads a table.
            if (result.Problem != ScannedReadingProblem.None)
            {
                best ??= result;
                continue;
            }
            // Any successful reading beats a failed one; among successes, a later factor wins only
            // with strictly more closing lines, so ties keep the earlier factor.
            if (best is null || best.Problem != ScannedReadingProblem.None
                || Closing(result) > Closing(best))
            {
                best = result;
            }
        }
        // Only reached when no factor was tried at all, since every run sets best.
        return best ?? ScannedInvoiceReading.Failed(ScannedReadingProblem.NoTable);
    }

    private static int Closing(ScannedInvoiceReading reading) =>
        reading.Lines.Count(l => l.ArithmeticCloses);

    private static ScannedInvoiceReading ReadWith(IReadOnlyList<ScannedWord> words, double factor)
    {
        // Rows and data rows do not depend on the factor, so every run finds the same rows and
        // differs only in the columns.
        var rows = ScannedTextRows.Cluster(words);
        var dataRows = ScannedColumns.LikelyDataRows(rows);
        if (dataRows.Count < 2)
        {
            return ScannedInvoiceReading.Failed(ScannedReadingProblem.NoTable);
        }

        // The corridor scales with word height, so the same factor suits large and small scans;
        // with no words the height falls back to 1.
        var columns = ScannedColumns.Detect(dataRows, MedianHeight(words) * factor);
        var body = dataRows.Select(r => ScannedColumns.CellsOf(r, columns)).ToList();

        ScannedFactorColumns factors = ScannedColumnRoles.FindFactors(body);
        // Without the factor columns no row can be resolved, so the run fails rather than
        // guessing.
        if (factors is null)
        {
            return ScannedInvoiceReading.Failed(ScannedReadingProblem.ColumnsNotFound);
        }

        // The header row above the first line says which factor column is which.
        ScannedMoneyColumns money = ScannedColumnRoles.Name(factors, HeaderCells(rows, dataRows, columns));

        // Now the names. Expiry is its own convention, so it is taken first. The lot
        // has no agreed format at all, so it is sought among the columns left over.
        int expiryColumn = ColumnWhere(
            body, LooksLikeAnExpiry, [money.Qty, money.UnitPrice, money.LineTotal]);
        // Expiry is passed as taken even when it is -1, which matches no column and so excludes
        // nothing.
        int lotColumn = ColumnWhere(
            body, LooksLikeALot, [money.Qty, money.UnitPrice, money.LineTotal, expiryColumn]);
        // The column that carries the most text is the name.
        int nameColumn = WidestTextColumn(
            body, [money.Qty, money.UnitPrice, money.LineTotal, expiryColumn, lotColumn]);

        var lines = new List<ScannedInvoiceLine>();
        for (int i = 0; i < body.Count; i++)
        {
            var cells = body[i];
            // The result of the resolve is ignored; a row that does not resolve still becomes a
            // line, and whether it closes is left to the line itself.
            ScannedNumberReadings.TryResolveRow(Cell(cells, money.Qty), Cell(cells, money.UnitPrice),
                Cell(cells, money.LineTotal), out long qty, out long price, out long total);
            // Line numbers count the rows read from 1, not the sheet's printed numbering, which
            // ScannedLineCount compares separately.
            lines.Add(new ScannedInvoiceLine(
                i + 1,
                Cell(cells, nameColumn),
                string.Empty,
                Cell(cells, lotColumn),
                qty,
                0,
                price,
                total,
                Cell(cells, expiryColumn)));
        }

        return new ScannedInvoiceReading(
            lines,
            PrintedTotal(rows, dataRows, lines),
            money.SettledBy,
            ScannedLineCount.Of(
                body, [money.Qty, money.UnitPrice, money.LineTotal, expiryColumn, lotColumn, nameColumn]),
            ScannedReadingProblem.None);
    }

    private static double MedianHeight(IReadOnlyList<ScannedWord> words)
    {
        var heights = words.Select(w => w.Height).Order().ToArray();
        if (heights.Length == 0)
        {
            return 1;
        }
        // With heights 8, 10, 12, 14 the median is (10 + 12) / 2 = 11.
        return heights.Length % 2 == 1
            ? heights[heights.Length / 2]
            : (heights[heights.Length / 2 - 1] + heights[heights.Length / 2]) / 2.0;
    }

    /// <summary>
    /// The TOTAL a document says, when its own maths confirms it.
    /// </summary>
    /// <remarks>
    /// Only the sum of the lines is accepted, and only where a word outside the
    /// data rows reads as it; otherwise there is no printed total.
    /// </remarks>
    private static long? PrintedTotal(
        IReadOnlyList<ScannedTextRow> rows,
        IReadOnlyList<ScannedTextRow> dataRows,
        IReadOnlyList<ScannedInvoiceLine> lines)
    {
        long sum = lines.Sum(l => l.LineTotalDinars);
        // A zero or negative sum is never offered as a printed total, so a sheet whose totals all
        // failed to read gets none.
        if (sum <= 0)
        {
            return null;
        }
        // Every row that is not a line.
        var nonData = rows.Except(dataRows);
        foreach (var row in nonData)
        {
            foreach (var word in row.Words)
            {
                // A word counts if any of its readings equals the sum, so 1.234 and 1,234 can both
                // confirm 1234.
                if (ScannedNumberReadings.Candidates(word.Text).Contains(sum))
                {
                    return sum;
                }
            }
        }
        return null;
    }

    /// <summary>The cells of the nearest row above the first data row, or none.</summary>
    private static IReadOnlyList<string> HeaderCells(
        IReadOnlyList<ScannedTextRow> rows,
        IReadOnlyList<ScannedTextRow> dataRows,
        IReadOnlyList<ScannedColumn> columns)
    {
        // Data rows hold at least two rows here, so Min has something to work on.
        double top = dataRows.Min(r => r.CentreY);
        var header = rows
            .Where(r => r.CentreY < top && !dataRows.Contains(r))
            .OrderByDescending(r => r.CentreY)
            .FirstOrDefault();
        return header is null ? Array.Empty<string>() : ScannedColumns.CellsOf(header, columns);
    }

    private static bool LooksLikeAnExpiry(string cell)
    {
        // Quantity 1 and zero money only fill the record; the expiry text is what is tested.
        var probe = new ScannedInvoiceLine(0, "", "", "", 1, 0, 0, 0, cell);
        return probe.TryExpiryDate(out _, out _);
    }

    /// <summary>
    /// A lot is letters and digits with no gap — <c>02-MW2524155N002</c>,
    /// <c>RX1242516.02</c> — never words.
    /// </summary>
    private static bool LooksLikeALot(string cell)
    {
        string text = cell.Trim();
        // Four characters or more with both a digit and a letter; a plain number or a plain word
        // is never a lot.
        return text.Length >= 4
            && text.Any(char.IsAsciiDigit)
            && text.Any(char.IsAsciiLetter)
            && !text.Contains(' ', StringComparison.Ordinal);
    }

    /// <summary>Which not-taken column the most rows put a match for the test in.</summary>
    /// <remarks>
    /// More than half the rows, not every row, because one row short is not
    /// evidence the column belongs to something else.
    /// </remarks>
    private static int ColumnWhere(
        IReadOnlyList<IReadOnlyList<string>> cells, Func<string, bool> test, IReadOnlyList<int> taken)
    {
        int width = cells.Max(r => r.Count);
        int best = -1;
        int bestCount = 0;
        for (int c = 0; c < width; c++)
        {
            if (taken.Contains(c))
            {
                continue;
            }
            int count = cells.Count(r => c < r.Count && test(r[c]));
            // More than half the rows must match: with 5 rows a column needs 3; with 4 rows also
            // 3. Ties keep the leftmost column.
            if (count > bestCount && count * 2 > cells.Count)
            {
                best = c;
                bestCount = count;
            }
        }
        // Returns -1 when no column qualifies, which Cell reads as an empty cell.
        return best;
    }

    /// <summary>The free column whose cells are longest — a name is text, never a key.</summary>
    private static int WidestTextColumn(
        IReadOnlyList<IReadOnlyList<string>> cells, IReadOnlyList<int> taken)
    {
        int width = cells.Max(r => r.Count);
        var best = -1;
        double bestLength = 0;
        for (int c = 0; c < width; c++)
        {
            if (taken.Contains(c))
            {
                continue;
            }
            // Rows too short for the column count as length 0, so a column present in few rows
            // scores low.
            double averageLength = cells.Average(r => c < r.Count ? r[c].Length : 0);
            if (averageLength > bestLength)
            {
                best = c;
                bestLength = averageLength;
            }
        }
        return best;
    }

    /// <summary>
    /// Any out-of-range column, including -1, reads as empty rather than throwing.
    /// </summary>
    private static string Cell(IReadOnlyList<string> row, int column) =>
        column >= 0 && column < row.Count ? row[column] : string.Empty;
}

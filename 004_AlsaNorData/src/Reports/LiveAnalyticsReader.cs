using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>
/// A pharmacist's window onto the pharmacy's trading: when in the day the customers came, which sections took the trade, what moved fast,
/// and where each branch stands — read off the live ledger of the branch the operator is signed into.
/// </summary>
/// <remarks>
/// A window is a range of BUSINESS DATES, inclusive at both ends. Every read opens its own read connection and never writes.
/// </remarks>
public sealed class LiveAnalyticsReader
{
    /// <summary>
    /// Hourly board. <c>quarter_index</c> is <c>sale_datetime_utc</c> integer-divided by <c>900000</c>; the hour follows after the row
    /// is read, because the local boundary is a zone fact the grouping must not hard-code. A sale without lines still counts as a sale
    /// and contributes no quantity. <c>business_date</c> is carried so the trading days can be counted.
    /// </summary>
    internal const string HourlySql =
        "SELECT s.sale_datetime_utc / 900000 AS quarter_index,\r\n" +
        "       COUNT(*) AS sale_count,\r\n" +
        "       COALESCE(SUM(s.total_amount), 0) AS net_sales,\r\n" +
        "       COALESCE(SUM((SELECT COALESCE(SUM(sl.qty_base), 0)\r\n" +
        "                       FROM sale_lines sl\r\n" +
        "                      WHERE sl.sale_id = s.id)), 0) AS qty_base,\r\n" +
        "       s.business_date AS business_date\r\n" +
        "  FROM sales s\r\n" +
        " WHERE s.branch_id = @branch\r\n" +
        "   AND s.business_date BETWEEN @from AND @to\r\n" +
        "   AND s.status NOT IN ('Parked','Voided')\r\n" +
        " GROUP BY quarter_index, s.business_date;";

    /// <summary>
    /// Sections: the trade grouped by the item's category, with quantity, amount and the count of DISTINCT sales. An item without a
    /// category, or a category without a name, is listed under <see cref="UncategorisedSectionNameAr" />.
    /// </summary>
    internal const string SectionsSql =
        "SELECT i.category_id,\r\n" +
        "       COALESCE(c.name_ar, ''),\r\n" +
        "       SUM(sl.qty_base),\r\n" +
        "       SUM(sl.line_total_amount),\r\n" +
        "       COUNT(DISTINCT s.id)\r\n" +
        "  FROM sales s\r\n" +
        "  JOIN sale_lines sl ON sl.sale_id = s.id\r\n" +
        "  JOIN items i ON i.id = sl.item_id\r\n" +
        "  LEFT JOIN item_categories c ON c.id = i.category_id\r\n" +
        " WHERE s.branch_id = @branch\r\n" +
        "   AND s.business_date BETWEEN @from AND @to\r\n" +
        "   AND s.status NOT IN ('Parked','Voided')\r\n" +
        " GROUP BY i.category_id\r\n" +
        " ORDER BY SUM(sl.qty_base) DESC, i.category_id;";

    /// <summary>
    /// Section name shown for a trade whose item files no section or whose section carries no name.
    /// </summary>
    public const string UncategorisedSectionNameAr = "بلا قسم";

    /// <summary>
    /// FAST MOVERS: ranked by the number of distinct business dates the item sold on, then by quantity, truncated to <c>@limit</c> rows.
    /// </summary>
    internal const string FastMoversSql =
        "SELECT sl.item_id, i.sku, i.name_ar,\r\n" +
        "       COUNT(DISTINCT s.business_date),\r\n" +
        "       SUM(sl.qty_base)\r\n" +
        "  FROM sales s\r\n" +
        "  JOIN sale_lines sl ON sl.sale_id = s.id\r\n" +
        "  JOIN items i ON i.id = sl.item_id\r\n" +
        " WHERE s.branch_id = @branch\r\n" +
        "   AND s.business_date BETWEEN @from AND @to\r\n" +
        "   AND s.status NOT IN ('Parked','Voided')\r\n" +
        " GROUP BY sl.item_id\r\n" +
        " ORDER BY COUNT(DISTINCT s.business_date) DESC, SUM(sl.qty_base) DESC, sl.item_id\r\n" +
        " LIMIT @limit;";

    /// <summary>
    /// Branch board: every branch not deleted, with its sales count and net sales over the window and the refunds of its completed
    /// returns, ordered by branch code.
    /// </summary>
    internal const string BranchBoardSql =
        "SELECT b.id, b.branch_code, b.name_ar, b.is_active,\r\n" +
        "       (SELECT COUNT(*) FROM sales s\r\n" +
        "         WHERE s.branch_id = b.id\r\n" +
        "           AND s.business_date BETWEEN @from AND @to\r\n" +
        "           AND s.status NOT IN ('Parked','Voided')),\r\n" +
        "       (SELECT COALESCE(SUM(s.total_amount), 0) FROM sales s\r\n" +
        "         WHERE s.branch_id = b.id\r\n" +
        "           AND s.business_date BETWEEN @from AND @to\r\n" +
        "           AND s.status NOT IN ('Parked','Voided')),\r\n" +
        "       (SELECT COALESCE(SUM(sr.total_refund_amount), 0) FROM sale_returns sr\r\n" +
        "         WHERE sr.branch_id = b.id\r\n" +
        "           AND sr.business_date BETWEEN @from AND @to\r\n" +
        "           AND sr.status = 'Completed')\r\n" +
        "  FROM branches b\r\n" +
        " WHERE b.is_deleted = 0\r\n" +
        " ORDER BY b.branch_code;";

    private readonly IMainDbConnectionSource _connections;

    /// <param name="connections">Source of the read connections.</param>
    public LiveAnalyticsReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>
    /// Read a window of BUSINESS DATES against the installed branch. Every sum is checked.
    /// </summary>
    /// <param name="fromBusinessDate">First business date, 'yyyy-MM-dd'.</param>
    /// <param name="toBusinessDate">Last business date, inclusive.</param>
    /// <param name="fastMoverLimit">How many movers to list, 1 to 100.</param>
    public async Task<LiveAnalyticsReport> ReadAsync(
        string fromBusinessDate, string toBusinessDate, int fastMoverLimit = 10, CancellationToken cancellationToken = default)
    {
        ReportDates.Require(fromBusinessDate, nameof(fromBusinessDate));
        ReportDates.Require(toBusinessDate, nameof(toBusinessDate));
        ArgumentOutOfRangeException.ThrowIfLessThan(fastMoverLimit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(fastMoverLimit, 100);
        // The window is worked out before any connection opens, so a reversed or over-long range
        // fails without touching the database. For example, 2024-01-01 to 2024-01-31 gives 31
        // days.
        int windowDays = WindowDaysOf(fromBusinessDate, toBusinessDate);

        var connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        // Each query is re-scoped to ONE branch; the board is the one whole-company read across them.
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        // The tenant is read for its time zone, which is what turns each quarter instant into a
        // local hour.
        TenantSettings tenant = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);

        (IReadOnlyList<HourlySalesBucket> hourly, PeakHourFinding peak) =
            await ReadHourlyAsync(connection, branchId, fromBusinessDate, toBusinessDate, tenant.TimeZoneId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<SectionSalesRow> sections =
            await ReadSectionsAsync(connection, branchId, fromBusinessDate, toBusinessDate, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FastMovingItemRow> fastMovers = await ReadFastMoversAsync(
            connection, branchId, fromBusinessDate, toBusinessDate, windowDays, fastMoverLimit, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<BranchComparisonRow> board =
            await ReadBranchBoardAsync(connection, branchId, fromBusinessDate, toBusinessDate, cancellationToken).ConfigureAwait(false);

        return new LiveAnalyticsReport(fromBusinessDate, toBusinessDate, windowDays, hourly, peak, sections, fastMovers, board);
    }

    /// <summary>The window in days, at most 92.</summary>
    private static int WindowDaysOf(string fromBusinessDate, string toBusinessDate)
    {
        var from = DateOnly.ParseExact(fromBusinessDate, ReportDates.IsoDateFormat, System.Globalization.CultureInfo.InvariantCulture);
        var to = DateOnly.ParseExact(toBusinessDate, ReportDates.IsoDateFormat, System.Globalization.CultureInfo.InvariantCulture);
        int windowDays = to.DayNumber - from.DayNumber + 1;
        // A result of zero or less means the window ends before it starts. Equal dates give 1, a
        // one-day window.
        if (windowDays < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(toBusinessDate), toBusinessDate, "The window ends before it starts.");
        }

        // The cap is 92 days inclusive, so a full quarter of three 31-day months still fits.
        return windowDays <= 92
            ? windowDays
            : throw new ArgumentOutOfRangeException(
                nameof(toBusinessDate), windowDays, "The hourly board buckets at most 92 days.");
    }

    private static async Task<(IReadOnlyList<HourlySalesBucket> Hourly, PeakHourFinding Peak)> ReadHourlyAsync(
        SqliteConnection connection, Guid branchId,
        string fromBusinessDate, string toBusinessDate, string timeZoneId, CancellationToken cancellationToken)
    {
        TimeZoneInfo zone = BusinessCalendar.FindZone(timeZoneId);
        // Exact integer accumulators, one slot per hour of the day.
        var saleCounts = new int[24];
        var netSales = new long[24];
        var quantities = new long[24];
        // The distinct business dates that had trade; the peak hour needs fourteen of them and 100 sales.
        var tradingDays = new HashSet<string>(StringComparer.Ordinal);
        int totalSales = 0;
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = HourlySql;
            // The branch id is bound as big-endian bytes, the same form in which the ids are
            // decoded back from the rows.
            command.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(branchId));
            command.Parameters.AddWithValue("@from", fromBusinessDate);
            command.Parameters.AddWithValue("@to", toBusinessDate);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using ((reader as IAsyncDisposable).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    long quarterInstant = reader.GetInt64(0);
                    int count = reader.GetInt32(1);
                    long minor = reader.GetInt64(2);
                    long qty = reader.GetInt64(3);
                    // The hour on the business zone's clock at the start of the quarter hour.
                    int hour = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(quarterInstant * 900000L), zone).Hour;
                    // The checked additions throw OverflowException rather than wrap. A report
                    // that overflowed would fail outright instead of printing a wrapped total.
                    saleCounts[hour] = checked(saleCounts[hour] + count);
                    netSales[hour] = checked(netSales[hour] + minor);
                    quantities[hour] = checked(quantities[hour] + qty);
                    totalSales = checked(totalSales + count);
                    // One reader row is one quarter within one business date, so the same date
                    // arrives many times. The set keeps each date once, and the day count is its
                    // size.
                    tradingDays.Add(reader.GetString(4));
                }
            }
        }

        var hourly = new List<HourlySalesBucket>(24);
        for (int hour = 0; hour < 24; hour++)
        {
            hourly.Add(new HourlySalesBucket(hour, saleCounts[hour], netSales[hour], quantities[hour]));
        }

        // Both thresholds must hold: at least 14 distinct trading days and at least 100 sales.
        // Below either, the peak is left null and the finding is marked unreliable, but the hourly
        // board is still returned in full.
        bool reliable = tradingDays.Count >= 14 && totalSales >= 100;
        int? peak = null;
        if (reliable)
        {
            // Strictly greater and visited ascending, so a tie resolves to the EARLIER hour.
            int best = 0;
            // The scan starts at hour 1 with hour 0 as the first best. If every hour has zero
            // sales, the peak would be 0, but the thresholds already rule that case out.
            for (int hour = 1; hour < 24; hour++)
            {
                if (saleCounts[hour] > saleCounts[best])
                {
                    best = hour;
                }
            }

            peak = best;
        }

        // The thresholds 14 and 100 are passed along with the counts, so a caller can show how far
        // short an unreliable window falls.
        return (hourly, new PeakHourFinding(peak, tradingDays.Count, 14, totalSales, 100, reliable));
    }

    private static async Task<IReadOnlyList<SectionSalesRow>> ReadSectionsAsync(
        SqliteConnection connection, Guid branchId, string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken)
    {
        var rows = new List<SectionSalesRow>();
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = SectionsSql;
            command.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(branchId));
            command.Parameters.AddWithValue("@from", fromBusinessDate);
            command.Parameters.AddWithValue("@to", toBusinessDate);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using ((reader as IAsyncDisposable).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // category_id comes back NULL when the item has no category, because the
                    // grouping key is taken from items. Such rows become a null id and the
                    // uncategorised name.
                    Guid? categoryId = reader.IsDBNull(0) ? null : GuidBigEndian.FromBytes((byte[])reader[0]);
                    // An empty name is listed like a missing section.
                    string name = reader.GetString(1);
                    rows.Add(new SectionSalesRow(
                        categoryId,
                        categoryId is null || name.Length == 0 ? UncategorisedSectionNameAr : name,
                        reader.GetInt64(2),
                        reader.GetInt64(3),
                        reader.GetInt32(4)));
                }
            }
        }

        return rows;
    }

    private static async Task<IReadOnlyList<FastMovingItemRow>> ReadFastMoversAsync(
        SqliteConnection connection, Guid branchId,
        string fromBusinessDate, string toBusinessDate, int windowDays, int limit, CancellationToken cancellationToken)
    {
        var rows = new List<FastMovingItemRow>();
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = FastMoversSql;
            command.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(branchId));
            command.Parameters.AddWithValue("@from", fromBusinessDate);
            command.Parameters.AddWithValue("@to", toBusinessDate);
            // The limit is bound as a parameter. The caller has already held it to between 1 and
            // 100.
            command.Parameters.AddWithValue("@limit", limit);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using ((reader as IAsyncDisposable).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(new FastMovingItemRow(
                        GuidBigEndian.FromBytes((byte[])reader[0]),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetInt32(3),
                        windowDays,
                        reader.GetInt64(4)));
                }
            }
        }

        return rows;
    }

    private static async Task<IReadOnlyList<BranchComparisonRow>> ReadBranchBoardAsync(
        SqliteConnection connection, Guid thisBranchId, string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken)
    {
        var rows = new List<BranchComparisonRow>();
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = BranchBoardSql;
            // No branch parameter is bound here, because this board reads every branch that is not
            // deleted. The signed-in branch is only flagged on its row.
            command.Parameters.AddWithValue("@from", fromBusinessDate);
            command.Parameters.AddWithValue("@to", toBusinessDate);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using ((reader as IAsyncDisposable).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The branch id is decoded once here so that it can feed both the row and the
                    // comparison that marks the signed-in branch.
                    var branchId = GuidBigEndian.FromBytes((byte[])reader[0]);
                    rows.Add(new BranchComparisonRow(
                        branchId,
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetInt64(3) != 0,
                        branchId == thisBranchId,
                        reader.GetInt32(4),
                        reader.GetInt64(5),
                        reader.GetInt64(6)));
                }
            }
        }

        return rows;
    }
}

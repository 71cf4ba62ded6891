using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>One row of the top-sellers board - a value object crossing back to the ViewModel.</summary>
public sealed record TopSellingItemRow(
    Guid ItemId,
    string Sku,
    string ItemNameAr,
    long QtySoldBase,
    long PacksSoldDisplay,
    long RevenueMinor,
    long CostMinor,
    long GrossProfitMinor,
    int SaleCount);

/// <summary>The top-selling-items ranking. Single round trip;
/// <c>GROUP BY sl.item_id</c>; parked + voided excluded at
/// the read path; gross profit is a checked signed subtraction.
/// <c>SaleCount</c> is <c>COUNT(DISTINCT s.id)</c> - distinct SALES, never rows (anti-flattery:
/// five separate sales of a single unit each must count as five, not one).</summary>
public sealed class TopSellingItemsReader
{
    /// <summary>
    /// Rows tie on quantity, so item_id is the final sort key; without it LIMIT/OFFSET pages could
    /// repeat or skip items across calls.
    /// </summary>
    internal const string TopSellingSql = """
SELECT sl.item_id, i.sku, i.name_ar,
       SUM(sl.qty_base), SUM(sl.qty_packs_display),
       SUM(sl.line_total_amount), SUM(sl.qty_base * sl.unit_cost_snapshot),
       COUNT(DISTINCT s.id)
  FROM sales s
  JOIN sale_lines sl ON sl.sale_id = s.id
  JOIN items i ON i.id = sl.item_id
 WHERE s.branch_id = @branch
   AND s.business_date BETWEEN @from AND @to
   AND s.status NOT IN ('Parked','Voided')
 GROUP BY sl.item_id
 ORDER BY SUM(sl.qty_base) DESC, sl.item_id
 LIMIT @limit OFFSET @offset;
""";

    private readonly IMainDbConnectionSource _connections;

    /// <summary>Builds the reader over the cashier's own database connections.</summary>
    public TopSellingItemsReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>Reads one page of the top-sellers board. Every argument is required; the
    /// page-trim happens in pure C# inside <see cref="ReportPaging.PageOf{T}"/>.</summary>
    /// <exception cref="OverflowException">A checked signed subtraction exceeded the range of
    /// <see cref="long"/> (never a silent wrap).</exception>
    public async Task<ReportPage<TopSellingItemRow>> ReadAsync(
        string fromBusinessDate,
        string toBusinessDate,
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        ReportDates.Require(fromBusinessDate, nameof(fromBusinessDate));
        ReportDates.Require(toBusinessDate, nameof(toBusinessDate));
        // Paging is validated before a connection is opened, so bad page arguments fail without
        // touching the database.
        ReportPaging.Require(pageIndex, pageSize);

        await using SqliteConnection connection = _connections.OpenRead();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        var fetched = new List<TopSellingItemRow>();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = TopSellingSql;
        // Binds branch, dates, limit and offset for the LIMIT/OFFSET clause; the SQL returns at
        // most one page, and PageOf wraps it.
        ReportWindow.Bind(command, branchId, fromBusinessDate, toBusinessDate, pageIndex, pageSize);

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns 5 and 6 are the revenue and cost sums; cost is qty_base times the unit cost
            // snapshot on each line, so later cost changes do not alter past profit.
            long revenueMinor = reader.GetInt64(5);
            long costMinor = reader.GetInt64(6);
            fetched.Add(new TopSellingItemRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                revenueMinor,
                costMinor,
                checked(revenueMinor - costMinor),
                reader.GetInt32(7)));
        }

        return ReportPaging.PageOf(fetched, pageIndex, pageSize);
    }
}

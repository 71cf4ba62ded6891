using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>
/// .c «Batch-level profitability» — which batches carried the margin, a paged sum over
/// the branch's sales. Attribution is off sale_lines.item_batch_id; GrossProfit = revenue − cost;
/// MarginBp in BASIS POINTS (10000 = 100%, integer-only), 0 when revenue is 0, integer division
/// otherwise.
/// </summary>
public sealed class BatchProfitabilityReader
{
    /// <summary>
    /// Batchless lines are excluded BY the JOIN on item_batches, and a sale still «Parked» or already
    /// «Voided» is set aside by status: neither became a real sale.
    /// </summary>
    internal const string BatchProfitSql =
        "SELECT sl.item_batch_id, sl.item_id, i.name_ar, b.batch_no, b.expiry_date,\r\n"
        + "       SUM(sl.qty_base),\r\n"
        + "       SUM(sl.line_total_amount), SUM(sl.qty_base * sl.unit_cost_snapshot)\r\n"
        + "  FROM sales s\r\n"
        + "  JOIN sale_lines sl ON sl.sale_id = s.id\r\n"
        + "  JOIN item_batches b ON b.id = sl.item_batch_id\r\n"
        + "  JOIN items i ON i.id = sl.item_id\r\n"
        + " WHERE s.branch_id = @branch\r\n"
        + "   AND s.business_date BETWEEN @from AND @to\r\n"
        + "   AND s.status NOT IN ('Parked','Voided')\r\n"
        + " GROUP BY sl.item_batch_id\r\n"
        + " ORDER BY SUM(sl.line_total_amount) - SUM(sl.qty_base * sl.unit_cost_snapshot) DESC,\r\n"
        + "          sl.item_batch_id\r\n"
        + " LIMIT @limit OFFSET @offset;";

    private readonly IMainDbConnectionSource _connections;

    public BatchProfitabilityReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>
    /// Basis points of revenue by integer division (no Math.Round).
    /// </summary>
    /// <remarks>INTERNAL, not private, so tests can pin it directly. The guard tests revenue != 0 and
    /// NOT > 0.</remarks>
    internal static int MarginBpOf(long grossProfitMinor, long revenueMinor) =>
        revenueMinor != 0 ? checked((int)(grossProfitMinor * 10000L / revenueMinor)) : 0;

    public async Task<ReportPage<BatchProfitRow>> ReadAsync(
        string fromBusinessDate,
        string toBusinessDate,
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        ReportDates.Require(fromBusinessDate, nameof(fromBusinessDate));
        ReportDates.Require(toBusinessDate, nameof(toBusinessDate));
        ReportPaging.Require(pageIndex, pageSize);

        SqliteConnection connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        // The branch comes from the database itself rather than from the caller, so the report
        // always covers the current branch only.
        Guid branch = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        var fetched = new List<BatchProfitRow>();
        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = BatchProfitSql;
            // Paging is bound in SQL with LIMIT and OFFSET. The order ends with item_batch_id as a
            // tiebreak, so batches with equal profit keep a fixed order from one page to the next.
            ReportWindow.Bind(command, branch, fromBusinessDate, toBusinessDate, pageIndex, pageSize);

            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                long rev = reader.GetInt64(6);
                long cost = reader.GetInt64(7);
                // checked makes an overflow throw instead of wrapping into a wrong profit figure.
                long gross = checked(rev - cost);
                // The batch and item ids are stored as big-endian GUID blobs and converted back
                // here. Expiry date is read as a non-null string, so a null in b.expiry_date would
                // throw at this point.
                fetched.Add(new BatchProfitRow(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    GuidBigEndian.FromBytes((byte[])reader[1]),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt64(5),
                    rev,
                    cost,
                    gross,
                    MarginBpOf(gross, rev)));
            }
        }
        return ReportPaging.PageOf(fetched, pageIndex, pageSize);
    }
}

using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Reads recent receipts and the lines of an existing sale, each netted against the returns that have
/// posted against it and were not voided.
/// </summary>
public sealed class SaleHistoryReader
{
    /// <summary>The most recent non-parked sales, newest first, with their refunded total.</summary>
    internal const string RecentSql =
        """
        SELECT s.id, s.invoice_number, s.sale_datetime_utc, s.business_date,
               s.total_amount, s.credit_amount, s.status,
               COALESCE((SELECT SUM(r.total_refund_amount) FROM sale_returns r
                          WHERE r.original_sale_id = s.id AND r.status <> 'Voided'), 0)
          FROM sales s
         WHERE s.status <> 'Parked'
         ORDER BY s.sale_datetime_utc DESC
         LIMIT @limit;
        """;

    /// <summary>The lines of one sale with the base quantity already returned from each.</summary>
    internal const string ReturnableLinesSql =
        """
        SELECT sl.id, sl.item_name_snapshot, sl.batch_no_snapshot, sl.qty_base, sl.line_total_amount,
               COALESCE((SELECT SUM(rl.qty_base)
                           FROM sale_return_lines rl
                           JOIN sale_returns r ON r.id = rl.sale_return_id
                          WHERE rl.original_sale_line_id = sl.id AND r.status <> 'Voided'), 0)
          FROM sale_lines sl
         WHERE sl.sale_id = @saleId
         ORDER BY sl.line_no;
        """;

    private readonly IMainDbConnectionSource _connections;

    public SaleHistoryReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>Up to <paramref name="limit"/> recent receipts, newest first.</summary>
    public async Task<IReadOnlyList<RecentSaleRow>> ReadRecentAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        // The value goes straight into LIMIT, so zero or a negative is refused here rather than
        // sent to SQLite.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = RecentSql;
        command.Parameters.Add(new SqliteParameter("@limit", limit));

        // Fewer than limit rows come back when fewer non-parked sales exist.
        List<RecentSaleRow> rows = [];
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns are read by position, so this argument order must track the SELECT list in
            // RecentSql; the refund sum is column 7 and is never null because COALESCE turns a
            // sale with no unvoided returns into 0.
            rows.Add(new RecentSaleRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetString(6),
                reader.GetInt64(7)));
        }

        return rows;
    }

    /// <summary>The lines of the given sale, in line order, with what has already been returned from each.</summary>
    public async Task<IReadOnlyList<ReturnableSaleLine>> ReadReturnableLinesAsync(
        Guid saleId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = ReturnableLinesSql;
        // The id is bound as a big-endian blob so it matches the byte form stored in
        // sale_lines.sale_id; the same conversion is reversed when reading ids back.
        command.Parameters.Add(new SqliteParameter("@saleId", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(saleId),
        });

        // A sale id with no lines, or no such sale, yields an empty list rather than null.
        List<ReturnableSaleLine> lines = [];
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // ReturnableSaleLine lists QtyReturnedBase before OriginalLineTotalMinor while the SELECT
            // has the line total at 4 and the returned sum at 5, hence reading 5 before 4.
            lines.Add(new ReturnableSaleLine(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetInt64(5),
                reader.GetInt64(4)));
        }

        return lines;
    }
}

/// <summary>
/// One recent receipt with its live posture — <see cref="RefundedMinor"/> is the total of the returns that
/// have posted against the sale and were not voided.
/// </summary>
public sealed record RecentSaleRow(
    Guid SaleId,
    string InvoiceNumber,
    long SoldAtUtcMs,
    string BusinessDate,
    long TotalMinor,
    long CreditMinor,
    string Status,
    long RefundedMinor)
{
    /// <summary>
    /// The comparison ignores case, so a stored status differing only in letter case still counts.
    /// </summary>
    public bool IsParked =>
        string.Equals(Status, SalesRepository.StatusParked, StringComparison.OrdinalIgnoreCase);

    public bool IsCancelled =>
        string.Equals(Status, SalesRepository.StatusCancelled, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One line of an existing sale, with the base quantity that has already been returned from it by returns
/// that were not voided — what the return screen works from.
/// </summary>
public sealed record ReturnableSaleLine(
    Guid SaleLineId,
    string ItemNameSnapshot,
    string BatchNoSnapshot,
    long QtySoldBase,
    long QtyReturnedBase,
    long OriginalLineTotalMinor);

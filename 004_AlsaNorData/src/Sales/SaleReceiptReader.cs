using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Reads one recorded sale, header and lines, as its receipt prints it. Nothing is recomputed: every
/// figure is the stored one, so a reprint shows what the ledger holds.
/// </summary>
public sealed class SaleReceiptReader
{
    private readonly IMainDbConnectionSource _connections;

    public SaleReceiptReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>The stored sale, or <c>null</c> when no sale has that id.</summary>
    public async Task<StoredSale?> ReadAsync(Guid saleId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        byte[] id = GuidBigEndian.ToBytes(saleId);

        List<ReceiptSaleLine> lines = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT l.draft_line_no, l.item_name_snapshot, i.base_unit_code, l.units_per_pack_snapshot,
                       i.units_per_subpack, l.qty_base, l.qty_packs_display, l.unit_price,
                       l.pack_price_applied, l.gross_amount, i.pack_sale_price
                  FROM sale_lines l
                  JOIN items i ON i.id = l.item_id
                 WHERE l.sale_id = @sale
                 ORDER BY l.line_no;
                """;
            command.Parameters.Add(new SqliteParameter("@sale", SqliteType.Blob) { Value = id });
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                lines.Add(new ReceiptSaleLine(
                    reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3),
                    reader.IsDBNull(4) ? null : reader.GetInt32(4), reader.GetInt64(5), reader.GetInt64(6),
                    reader.GetInt64(7), reader.GetInt64(8), reader.GetInt64(9), reader.GetInt64(10)));
            }
        }

        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT s.invoice_number, s.business_date, s.sale_datetime_utc, s.subtotal_amount,
                       s.line_discount_amount, s.invoice_discount_amount, s.rounding_adjustment_amount,
                       s.total_amount, s.paid_amount, s.change_amount, s.credit_amount, s.payment_method,
                       s.customer_id, c.balance_amount
                  FROM sales s
                  LEFT JOIN customers c ON c.id = s.customer_id
                 WHERE s.id = @sale;
                """;
            command.Parameters.Add(new SqliteParameter("@sale", SqliteType.Blob) { Value = id });
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            return new StoredSale(
                saleId,
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetInt64(6),
                reader.GetInt64(7),
                reader.GetInt64(8),
                reader.GetInt64(9),
                reader.GetInt64(10),
                reader.GetString(11),
                reader.IsDBNull(12) ? null : GuidBigEndian.FromBytes((byte[])reader[12]),
                reader.IsDBNull(13) ? null : reader.GetInt64(13),
                lines);
        }
    }
}

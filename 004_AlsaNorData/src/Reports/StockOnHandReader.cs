using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>One item at or below its reorder level on this branch.</summary>
public sealed record LowStockItemRow(string NameAr, long OnHandBase, long ReorderLevelBase, bool IsOutOfStock);

/// <summary>The reorder list: items at or below their reorder level, the sold-out ones first.</summary>
public sealed record LowStockReport(IReadOnlyList<LowStockItemRow> Rows, int OutOfStockCount);

/// <summary>
/// The stored on-hand balance of items: the sum of <c>item_batches.qty_on_hand_base</c> over every live
/// batch of this branch, a negative batch included.
/// </summary>
public sealed class StockOnHandReader
{
    // Every active item with a reorder level whose balance over all its live lots has reached it.
    internal const string LowStockSql = """
        SELECT i.name_ar, COALESCE(SUM(b.qty_on_hand_base), 0) AS on_hand, i.reorder_level_base
          FROM items i
          LEFT JOIN item_batches b
                 ON b.item_id = i.id AND b.branch_id = @branch AND b.is_deleted = 0
         WHERE i.is_deleted = 0 AND i.is_active = 1 AND i.reorder_level_base > 0
         GROUP BY i.id, i.name_ar, i.reorder_level_base
        HAVING on_hand <= i.reorder_level_base
         ORDER BY on_hand > 0, i.name_ar;
        """;

    private readonly IMainDbConnectionSource _connections;

    public StockOnHandReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>This branch's reorder list.</summary>
    public async Task<LowStockReport> ReadLowStockThisBranchAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = LowStockSql;
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
        var rows = new List<LowStockItemRow>();
        int outOfStock = 0;
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            long onHand = reader.GetInt64(1);
            bool isOut = onHand <= 0;
            outOfStock += isOut ? 1 : 0;
            rows.Add(new LowStockItemRow(reader.GetString(0), onHand, reader.GetInt64(2), isOut));
        }

        return new LowStockReport(rows, outOfStock);
    }

    /// <summary>One item's stored balance on a branch, read on the caller's connection.</summary>
    public static async Task<long> ReadForItemOverAsync(
        SqliteConnection connection, Guid branchId, Guid itemId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT COALESCE(SUM(qty_on_hand_base), 0) FROM item_batches
             WHERE branch_id = @branch AND item_id = @item AND is_deleted = 0;
            """;
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
        command.Parameters.Add(new SqliteParameter("@item", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(itemId) });
        return (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
    }
}

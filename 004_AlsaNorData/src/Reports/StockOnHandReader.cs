using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>One item at or under its reorder level in this branch.</summary>
/// <param name="ItemId">The catalogue item.</param>
/// <param name="Sku">The catalogue SKU.</param>
/// <param name="NameAr">The catalogue Arabic name.</param>
/// <param name="OnHandBase">The stored balance over every live batch, negative ones included, in base units.</param>
/// <param name="ReorderLevelBase">The item card's reorder level, in base units.</param>
public sealed record LowStockItemRow(
    Guid ItemId,
    string Sku,
    string NameAr,
    long OnHandBase,
    long ReorderLevelBase)
{
    /// <summary>Nothing left on the shelf.</summary>
    public bool IsOutOfStock => OnHandBase <= 0;
}

/// <summary>The reorder list of one branch: every active item at or under its reorder level, emptiest first.</summary>
/// <param name="Rows">The items, emptiest first, then by Arabic name.</param>
public sealed record LowStockReport(IReadOnlyList<LowStockItemRow> Rows)
{
    /// <summary>How many of the rows are out of stock.</summary>
    public int OutOfStockCount => Rows.Count(static row => row.IsOutOfStock);
}

/// <summary>
/// The stored on-hand balance — the sum of <c>item_batches.qty_on_hand_base</c> over every live batch,
/// a negative one included — and the reorder list built on it. <b>Read-only.</b>
/// </summary>
public sealed class StockOnHandReader
{
    private const string ItemOnHandSql = """
SELECT COALESCE(SUM(qty_on_hand_base), 0)
  FROM item_batches
 WHERE item_id = @item
   AND branch_id = @branch
   AND is_deleted = 0;
""";

    private const string LowStockSql = """
SELECT i.id, i.sku, i.name_ar, COALESCE(SUM(b.qty_on_hand_base), 0) AS on_hand, i.reorder_level_base
  FROM items i
  LEFT JOIN item_batches b
         ON b.item_id = i.id
        AND b.branch_id = @branch
        AND b.is_deleted = 0
 WHERE i.is_active = 1
   AND i.is_deleted = 0
   AND i.reorder_level_base > 0
 GROUP BY i.id, i.sku, i.name_ar, i.reorder_level_base
HAVING on_hand <= i.reorder_level_base
 ORDER BY on_hand, i.name_ar, i.id;
""";

    private readonly IMainDbConnectionSource _connections;

    /// <summary>Builds the reader over the main database's read connections.</summary>
    public StockOnHandReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>The stored balance of one item in one branch, over an open connection.</summary>
    public static async Task<long> ReadForItemOverAsync(
        SqliteConnection connection, Guid branchId, Guid itemId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = ItemOnHandSql;
        command.Parameters.AddWithValue("@item", GuidBigEndian.ToBytes(itemId));
        command.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(branchId));
        return (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L);
    }

    /// <summary>The reorder list of this device's branch.</summary>
    public async Task<LowStockReport> ReadLowStockThisBranchAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = LowStockSql;
        command.Parameters.AddWithValue("@branch", GuidBigEndian.ToBytes(branchId));
        var rows = new List<LowStockItemRow>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new LowStockItemRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetInt64(4)));
        }

        return new LowStockReport(rows);
    }
}

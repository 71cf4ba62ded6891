/*
 * Lists stock per shelf location for the current branch and lists the batches on one chosen
 * location. Each public method opens its own read connection and resolves the branch id on that
 * connection. It then binds the branch id as a big-endian GUID blob, runs its fixed query and maps
 * every row into a record. A location code returned by ReadShelvesAsync can be passed to
 * ReadBatchesAsync, since both read the same location_code column.
 */
namespace AlsaNor.Data.Inventory;

public sealed class ShelfRegisterReader
{
    /// <summary>
    /// Depleted batches are counted too, so a location whose stock ran out still appears. In the
    /// ORDER BY, the comparison yields 1 for a blank code, so DESC puts the blank location first
    /// and the rest follow alphabetically. COALESCE turns a NULL sum into 0 so GetInt64 can read
    /// it.
    /// </summary>
    internal const string ShelvesSql =
        """
        SELECT b.location_code,
               COUNT(*)                                  AS batch_count,
               COUNT(DISTINCT b.item_id)                 AS item_count,
               COALESCE(SUM(b.qty_on_hand_base), 0)      AS units
          FROM item_batches b
         WHERE b.branch_id = @branchId
           AND b.is_deleted = 0
           AND b.status IN ('Active','Depleted')
         GROUP BY b.location_code
         ORDER BY b.location_code = '' DESC, b.location_code ASC;
        """;

    /// <summary>
    /// Only Active batches with units left are listed, matched exactly on location. Rows are sorted
    /// by item name, then by earliest expiry within each item.
    /// </summary>
    internal const string BatchesSql =
        """
        SELECT b.id, i.name_ar, b.batch_no, b.expiry_date, b.qty_on_hand_base, b.location_code
          FROM item_batches b
          JOIN items i ON i.id = b.item_id
         WHERE b.branch_id = @branchId
           AND b.is_deleted = 0
           AND b.status = 'Active'
           AND b.qty_on_hand_base > 0
           AND b.location_code = @location
         ORDER BY i.name_ar ASC, b.expiry_date ASC;
        """;

    private readonly MainDatabase.IMainDbConnectionSource _connections;

    public ShelfRegisterReader(MainDatabase.IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<IReadOnlyList<ShelfRow>> ReadShelvesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        var branchId = await Sales.SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = ShelvesSql;
        // Blob equality compares raw bytes, so the id must be encoded in the same byte order the
        // table stores.
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@branchId", Microsoft.Data.Sqlite.SqliteType.Blob)
        {
            Value = Core.Ids.GuidBigEndian.ToBytes(branchId),
        });
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<ShelfRow>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new ShelfRow(
                reader.GetString(0),
                reader.GetInt32(1),
                reader.GetInt32(2),
                reader.GetInt64(3)));
        }

        return rows;
    }

    public async Task<IReadOnlyList<ShelfBatchRow>> ReadBatchesAsync(
        string locationCode,
        CancellationToken cancellationToken = default)
    {
        // Null is rejected, but an empty string is allowed and selects batches with a blank
        // location code.
        ArgumentNullException.ThrowIfNull(locationCode);
        await using var connection = _connections.OpenRead();
        var branchId = await Sales.SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandText = BatchesSql;
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@branchId", Microsoft.Data.Sqlite.SqliteType.Blob)
        {
            Value = Core.Ids.GuidBigEndian.ToBytes(branchId),
        });
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@location", locationCode));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<ShelfBatchRow>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column 0 is a blob; it is read as byte[] and decoded with the same big-endian helper
            // used to bind the parameter.
            rows.Add(new ShelfBatchRow(
                Core.Ids.GuidBigEndian.FromBytes((byte[])reader.GetValue(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetString(5)));
        }

        return rows;
    }
}

/*
 * Lists the supplier register for the supplier choosers. One query over a read connection returns
 * the active, undeleted suppliers sorted by Arabic name and then by code, and each row becomes a
 * SupplierListing.
 */
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Purchasing;

/// <summary>Reads the supplier register over a read connection.</summary>
public sealed class SupplierReader
{
    private readonly IMainDbConnectionSource _connections;

    public SupplierReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>The suppliers that are active and not deleted, by Arabic name.</summary>
    public async Task<IReadOnlyList<SupplierListing>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        var rows = new List<SupplierListing>();
        // The connection, command and reader are all disposed when the method returns, after every
        // row has been copied into the list.
        await using var connection = _connections.OpenRead();
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT id, supplier_code, name_ar
              FROM suppliers
             WHERE is_active = 1 AND is_deleted = 0
             ORDER BY name_ar, supplier_code;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ids are stored as blobs and decoded with the same big-endian Guid layout the writers
            // use to encode them. A register with no active supplier yields an empty list.
            rows.Add(new SupplierListing(GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetString(1), reader.GetString(2)));
        }

        return rows;
    }
}

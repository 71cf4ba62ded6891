using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Prescriptions;

/// <summary>
/// One abbreviation of this branch's shorthand register (<c>prescription_shorthand</c>), with the name of
/// the item it expands to (empty for a text-only entry).
/// </summary>
public sealed record ShorthandRow(
    Guid ShorthandId,
    string Code,
    string ExpansionAr,
    string ItemNameAr,
    long? QtyBase,
    string Notes,
    long UseCount);

/// <summary>Reads this branch's live shorthand register, by code.</summary>
public sealed class ShorthandReader
{
    private readonly IMainDbConnectionSource _connections;

    public ShorthandReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>This branch's live abbreviations, in code order.</summary>
    public async Task<IReadOnlyList<ShorthandRow>> ReadThisBranchAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT s.id, s.code, s.expansion_ar, COALESCE(i.name_ar, ''), s.qty_base, s.notes, s.use_count
              FROM prescription_shorthand s
              LEFT JOIN items i ON i.id = s.item_id
             WHERE s.branch_id = @branch AND s.is_deleted = 0
             ORDER BY s.code;
            """;
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
        var rows = new List<ShorthandRow>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new ShorthandRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetInt64(4),
                reader.GetString(5),
                reader.GetInt64(6)));
        }

        return rows;
    }
}

/*
 * Compares the two newest price lists of a branch, using reads only. The branch comes from the
 * caller or from SaleContextReader. The two newest list ids are read first, then each list's
 * linked lines are loaded into a map from item id to name and price. An item gets a row if it is
 * only in the newer list, only in the older list, or priced differently in the two. Items whose
 * price did not change produce no row.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using static AlsaNor.Core.Import.PriceImportPlanner;

namespace AlsaNor.Data.Import;

/// <summary>
/// Compares the two most recent price lists at this branch — pure reads: reports how prices
/// moved after an import.
/// </summary>
public sealed class PriceListComparisonReader
{
    /// <summary>
    /// When two lists have the same import time, the higher rowid wins, so the list inserted later
    /// counts as newer.
    /// </summary>
    internal const string RecentListsSql = """
                                           SELECT id, source_label, imported_at_utc
                                             FROM price_lists
                                            WHERE branch_id = @branch
                                            ORDER BY imported_at_utc DESC, rowid DESC
                                            LIMIT 2;
                                           """;

    /// <summary>
    /// Lines with no item_id are excluded, so import lines that matched no item never show up in
    /// the comparison.
    /// </summary>
    internal const string LinesSql = """
                                     SELECT item_id, source_name, new_price_milli
                                       FROM price_list_lines
                                      WHERE price_list_id = @list AND item_id IS NOT NULL
                                      ORDER BY line_number;
                                     """;

    private readonly IMainDbConnectionSource _connections;

    public PriceListComparisonReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<IReadOnlyList<PriceComparisonRow>>
        CompareLatestThisBranchAsync(CancellationToken cancellationToken = default)
    {
        Guid branchId;
        // This connection is disposed before CompareLatestAsync opens its own.
        await using (var connection = _connections.OpenRead())
        {
            branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
                .ConfigureAwait(false);
        }
        return await CompareLatestAsync(branchId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PriceComparisonRow>>
        CompareLatestAsync(Guid branchId, CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        var lists = await RecentListsAsync(connection, branchId, cancellationToken)
            .ConfigureAwait(false); // newest first
        // With zero or one list for the branch there is nothing to compare, so the result is
        // empty.
        if (lists.Count < 2) return [];
        var current = await LinesAsync(connection, lists[0], cancellationToken).ConfigureAwait(false);
        var previous = await LinesAsync(connection, lists[1], cancellationToken).ConfigureAwait(false);

        var rows = new List<PriceComparisonRow>();
        foreach (var (id, (name, price)) in current)
        {
            // An item that is missing from the older list gets the new-item label, with old price
            // 0 and change 0. For example, a previous price of 1500 and a current price of 1800
            // gives the rise label, old 1500, new 1800, and the change from
            // ChangeBasisPoints(1500, 1800).
            if (!previous.TryGetValue(id, out var before)) rows.Add(new(name, "جديد", 0, price, 0));
            else if (before.Item2 != price)
                rows.Add(new(name, price > before.Item2 ? "ارتفع" : "نزل", before.Item2, price,
                    ChangeBasisPoints(before.Item2, price)));
        }
        // Items found only in the older list are added after all current-list rows, with new price
        // 0 and change 0.
        foreach (var (id, (name, price)) in previous)
            if (!current.ContainsKey(id)) rows.Add(new(name, "محذوف", price, 0, 0));
        return rows;
    }

    private static async Task<List<Guid>> RecentListsAsync(SqliteConnection connection, Guid branchId,
        CancellationToken ct)
    {
        var lists = new List<Guid>();
        await using var command = connection.CreateCommand();
        command.CommandText = RecentListsSql;
        // Guids are stored as big-endian byte blobs, so the parameter is converted with
        // GuidBigEndian to match them.
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            lists.Add(GuidBigEndian.FromBytes((byte[])reader[0]));
        return lists;
    }

    private static async Task<Dictionary<Guid, (string Name, long Price)>>
        LinesAsync(SqliteConnection connection, Guid listId, CancellationToken ct)
    {
        var lines = new Dictionary<Guid, (string, long)>();
        await using var command = connection.CreateCommand();
        command.CommandText = LinesSql;
        command.Parameters.Add(new SqliteParameter("@list", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(listId) });
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            lines[GuidBigEndian.FromBytes((byte[])reader[0])] = (reader.GetString(1), reader.GetInt64(2));
        return lines;
    }
}

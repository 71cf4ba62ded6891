/*
 * Builds a per-branch stock card for one item: the item's identity, each stock movement in time
 * order with a running balance, and a comparison of that ledger total against the stored on-hand
 * figure. Both public reads open one read connection and resolve the branch, either through
 * SaleContextReader on that connection or from the caller. They then run three queries on that
 * same connection: the item row, the movement rows and the stored balance. The row query and the
 * balance query share one FROM/WHERE scope, so the card's running total and ReadLedgerBalanceAsync
 * sum the same rows. An unknown item id raises UnknownLedgerItemException before any movement is
 * read.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Core.Ids;

namespace AlsaNor.Data.Reports;

/// <summary>
/// LedgerBalanceBase is the last running balance in Rows, or 0 when there are none.
/// StoredBalanceBase comes from the stock-on-hand reader.
/// </summary>
public sealed record ItemLedgerCard(
    Guid ItemId,
    string Sku,
    string NameAr,
    string BaseUnitCode,
    IReadOnlyList<ItemLedgerRow> Rows,
    long LedgerBalanceBase,
    long StoredBalanceBase)
{
    /// <summary>
    /// Positive when the stored figure exceeds the ledger: for example, stored 120 and ledger 100
    /// give a Drift of 20, so HasDrift is true.
    /// </summary>
    public long Drift => StoredBalanceBase - LedgerBalanceBase;

    public bool HasDrift => Drift != 0;
}

/// <summary>
/// Thrown by the item lookup when no items row matches. Only the Guid constructor sets ItemId; the
/// other constructors leave it as Guid.Empty.
/// </summary>
public sealed class UnknownLedgerItemException : Exception
{
    public UnknownLedgerItemException(Guid itemId)
        : base($"No item with id {itemId} exists.") => ItemId = itemId;

    public UnknownLedgerItemException()
    {
    }

    public UnknownLedgerItemException(string message)
        : base(message)
    {
    }

    public UnknownLedgerItemException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public Guid ItemId { get; }
}

public sealed class ItemLedgerReader
{
    // `item_batches.is_deleted` is filtered because a soft-deleted batch's movements are dead —
    // excluded from the balance — so a card that counted them would not reconcile against
    // that balance.
    internal const string ScopeFromWhere = """
          FROM stock_movements sm
          JOIN item_batches b ON b.id = sm.item_batch_id
         WHERE b.item_id = @item AND b.branch_id = @branch AND b.is_deleted = 0
        """;

    // The two usernames are read by subquery, so a row whose user cannot be found still
    // appears and shows `null` rather than dropping out of the card.
    internal const string RowsSql = $"""
        SELECT sm.id, sm.occurred_at_utc, sm.business_date, sm.movement_type, sm.movement_role,
               sm.qty_delta, sm.unit_cost, b.batch_no, b.expiry_date, sm.source_doc_type,
               sm.reason_code, sm.notes,
               (SELECT username FROM app_users WHERE id = sm.app_user_id),
               (SELECT username FROM app_users WHERE id = sm.approved_by_user_id){ScopeFromWhere}
         ORDER BY sm.occurred_at_utc, sm.device_sequence, sm.id;
        """;

    /// <summary>
    /// SUM over zero rows yields NULL, so COALESCE turns an item with no live movements in this
    /// branch into 0.
    /// </summary>
    internal const string LedgerBalanceSql = "SELECT COALESCE(SUM(sm.qty_delta), 0)"
        + ScopeFromWhere + ";";

    internal const string ItemSql =
        "SELECT sku, name_ar, base_unit_code FROM items WHERE id = @item;";

    private readonly IMainDbConnectionSource _connections;

    public ItemLedgerReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<ItemLedgerCard> ReadThisBranchAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        // This method owns the connection and disposes it on return. The branch lookup and the
        // card read both use this one connection.
        SqliteConnection connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        return await ReadOverAsync(connection, branchId, itemId, cancellationToken)
            .ConfigureAwait(false);
    }

    // The same read under the branch the caller names.
    public async Task<ItemLedgerCard> ReadAsync(
        Guid branchId,
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        SqliteConnection connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);

        return await ReadOverAsync(connection, branchId, itemId, cancellationToken).ConfigureAwait(false);
    }

    // The signed sum of the item's rows — the identity `stored == ledger + drift` rests on.
    internal static async Task<long> ReadLedgerBalanceAsync(
        SqliteConnection connection,
        Guid branchId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = LedgerBalanceSql;
        Bind(command, branchId, itemId);

        // Any scalar that is not a long falls back to 0.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long sum
            ? sum : 0;
    }

    private static async Task<ItemLedgerCard> ReadOverAsync(
        SqliteConnection connection,
        Guid branchId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        // The item is read first, so a missing item throws before the movement query runs. An item
        // that exists but has no movements here yields an empty card with both balances taken from
        // the queries.
        var (sku, nameAr, unit) = await ReadItemAsync(connection, itemId, cancellationToken)
            .ConfigureAwait(false);

        var rows = new List<ItemLedgerRow>();
        long balance = 0;

        SqliteCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = RowsSql;
            Bind(command, branchId, itemId);

            SqliteDataReader reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column 5 is qty_delta. The running balance follows the SQL order (time, then
                // device_sequence, then id), so each row's balance is the total up to and
                // including that row. For example, deltas of +10 and then -3 give balances of 10
                // and 7. Because the sum is checked, overflow throws OverflowException instead of
                // wrapping.
                long qty = reader.GetInt64(5);
                balance = checked(balance + qty);

                // The id blob is decoded with GuidBigEndian, matching how Bind encodes ids. Only
                // the two username subqueries (12 and 13) are read as nullable.
                rows.Add(new ItemLedgerRow(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetInt64(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    qty,
                    balance,
                    reader.GetInt64(6),
                    reader.GetString(7),
                    reader.GetString(8),
                    reader.GetString(9),
                    reader.GetString(10),
                    reader.GetString(11),
                    reader.IsDBNull(12) ? null : reader.GetString(12),
                    reader.IsDBNull(13) ? null : reader.GetString(13)));
            }
        }

        // The stored on-hand figure is read on the same connection after the rows are consumed.
        // The card's Drift compares it with the running total.
        long stored = await StockOnHandReader.ReadForItemOverAsync(
            connection, branchId, itemId, cancellationToken).ConfigureAwait(false);

        return new ItemLedgerCard(itemId, sku, nameAr, unit, rows, balance, stored);
    }

    private static async Task<(string Sku, string NameAr, string UnitCode)> ReadItemAsync(
        SqliteConnection connection,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = ItemSql;
        command.Parameters.Add(new SqliteParameter("@item", SqliteType.Blob)
            { Value = GuidBigEndian.ToBytes(itemId) });

        SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);

        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new UnknownLedgerItemException(itemId);
        }

        return (reader.GetString(0), reader.GetString(1), reader.GetString(2));
    }

    private static void Bind(SqliteCommand command, Guid branchId, Guid itemId)
    {
        command.Parameters.Add(new SqliteParameter("@item", SqliteType.Blob)
            { Value = GuidBigEndian.ToBytes(itemId) });
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob)
            { Value = GuidBigEndian.ToBytes(branchId) });
    }
}

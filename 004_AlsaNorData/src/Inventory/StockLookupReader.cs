using System.Data.Common;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One row of the stock lookup — an active item, how much of it this branch holds, how many
/// batches with stock that is, and when the nearest of them expires.
/// </summary>
/// <remarks>
/// <para>
/// «How much» is Σ <c>item_batches.qty_on_hand_base</c> over every live batch of this branch,
/// negative ones included; an item with no batches reads 0, not «unknown». The count of batches
/// and the nearest expiry only look at batches that still hold stock.
/// </para>
/// <para>
/// <b>Money is not recomputed here.</b> The shelf value is folded INSIDE SQLite
/// (<c>qty_on_hand_base * purchase_price</c>) rather than multiplied in C#.
/// </para>
/// </remarks>
public sealed record StockLookupRow(
    Guid ItemId,
    string NameAr,
    string NameEn,
    string FormAr,
    long OnHandBase,
    int BatchCount,
    string NearestExpiry,
    long PackSalePriceMilli,
    long ShelfValueMilli,
    long ReorderLevelBase,
    string LocationCode)
{
    /// <summary>OUT — none left of it, including the item that was never given a single batch.</summary>
    public bool IsOut => OnHandBase <= 0;

    /// <summary>
    /// LOW — something left, but at or below the line its owner said it must not fall past.
    /// </summary>
    /// <remarks>
    /// No reorder level means nobody has ever said where the line is, so an item with level 0 is
    /// never «low», only «out» once it really is out.
    /// </remarks>
    public bool IsLow => OnHandBase > 0 && ReorderLevelBase > 0 && OnHandBase <= ReorderLevelBase;

    /// <summary>Whether any batch is actually on this shelf to sell from.</summary>
    public bool HasBatches => BatchCount > 0;
}

/// <summary>The tallies over every row the lookup found.</summary>
/// <param name="ItemCount">How many items the screen listed.</param>
/// <param name="LowCount">How many of them are at or below their reorder level.</param>
/// <param name="OutCount">How many have nothing left on this shelf.</param>
/// <param name="WithBatchesCount">How many hold at least one batch with stock to sell from.</param>
/// <param name="StockValueMilli">
/// Σ (<c>qty_on_hand_base × purchase_price</c>) over what showed — the money sitting on these
/// shelves, at what each unit cost on its way here.
/// </param>
public sealed record StockLookupTotals(
    int ItemCount,
    int LowCount,
    int OutCount,
    int WithBatchesCount,
    long StockValueMilli);

/// <summary>
/// What one read of the stock lookup says: every row it found, and the tallies over them.
/// </summary>
public sealed record StockLookupPage(IReadOnlyList<StockLookupRow> Rows, StockLookupTotals Totals);

/// <summary>
/// The screen's one read — one row per active item, sorted by Arabic name, with how much of it
/// a branch holds, how many batches with stock that is, the nearest expiry, and the shelf's value.
/// </summary>
public sealed class StockLookupReader
{
    /// <summary>
    /// Column order is a contract with ReadOverAsync, which reads every field by ordinal, so
    /// reordering or inserting a column here shifts every GetXxx call below. The branch test sits
    /// in the LEFT JOIN's ON clause rather than in WHERE, so an active item with no batches in this
    /// branch still yields one row, with on_hand 0, batch_count 0 and empty strings for expiry and
    /// location. Moving it to WHERE would drop those items from the screen and from the totals.
    /// </summary>
    internal const string SelectSql =
        """
        SELECT i.id,
               i.name_ar,
               i.name_en,
               COALESCE(df.name_ar, '')                                        AS form_ar,
               -- OVER EVERY LIVE BATCH, INCLUDING A NEGATIVE ONE. item_batches carries an
               -- is_negative flag because a batch CAN go below zero, and StockOnHandReader's own
               -- balance sums them all. The first draft here filtered the join to qty > 0, so an
               -- item holding +10 and -3 read 10 on this screen and 7 on the reorder list — two
               -- answers to «كم الموجود؟» from two readers over one table.
               COALESCE(SUM(b.qty_on_hand_base), 0)                            AS on_hand,
               -- The COUNT and the EXPIRY are the ones that want «a carton actually on the shelf»:
               -- a depleted or negative batch is not something a hand can reach for, and its date is
               -- not the one a pharmacist is watching. Hence the CASE rather than a join filter —
               -- the filter would have taken the balance with it.
               COUNT(CASE WHEN b.qty_on_hand_base > 0 THEN 1 END)              AS batch_count,
               COALESCE(MIN(CASE WHEN b.qty_on_hand_base > 0
                                 THEN b.expiry_date END), '')                  AS nearest_expiry,
               i.pack_sale_price,
               COALESCE(SUM(b.qty_on_hand_base * b.purchase_price), 0)         AS shelf_value,
               i.reorder_level_base,
               -- A BARE COLUMN BESIDE MIN(), WHICH IS NOT AN ACCIDENT: SQLite takes bare columns
               -- from the very row that produced the min, so this IS the earliest-expiring batch's
               -- shelf. It replaced a correlated subquery whose plan, explained against a real
               -- database, read «SEARCH f USING INDEX ix_batches_expiry (branch_id=?)» — the branch
               -- alone, so every item re-scanned the whole branch's batches.
               COALESCE(b.location_code, '')                                   AS location_code
          FROM items i
          LEFT JOIN dosage_forms df
                 ON df.id = i.dosage_form_id AND df.is_deleted = 0
          LEFT JOIN item_batches b
                 ON b.item_id = i.id AND b.branch_id = @branch
                AND b.is_deleted = 0
         WHERE i.is_deleted = 0 AND i.is_active = 1
         GROUP BY i.id
         ORDER BY i.name_ar;
        """;

    private readonly IMainDbConnectionSource _connections;

    public StockLookupReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);

        _connections = connections;
    }

    /// <summary>
    /// The lookup over this device's own branch.
    /// </summary>
    public async Task<StockLookupPage> ReadThisBranchAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();

        // The branch is resolved on the same open connection as the lookup, so both reads share
        // one connection instead of opening a second.
        var branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        return await ReadOverAsync(connection, branchId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The same lookup over a named branch's stock.
    /// </summary>
    public async Task<StockLookupPage> ReadAsync(Guid branchId, CancellationToken cancellationToken = default)
    {
        // The connection lives only for this call. The page returned holds fully materialised
        // rows, so nothing in it depends on the connection after disposal.
        await using var connection = _connections.OpenRead();

        return await ReadOverAsync(connection, branchId, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<StockLookupPage> ReadOverAsync(
        SqliteConnection connection, Guid branchId, CancellationToken cancellationToken)
    {
        var rows = new List<StockLookupRow>();

        await using var command = connection.CreateCommand();

        command.CommandText = SelectSql;
        // BLOB, same reasoning as SaleContextReader — 16 bytes share no bytes with their text form.
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals 0 to 10 follow the SELECT list. Columns that could be NULL after the LEFT
            // JOINs are COALESCEd in SQL, so the string and integer getters never meet NULL there.
            // Column 0 is cast straight to byte[], which assumes items.id is stored as a BLOB.
            rows.Add(new StockLookupRow(
                ItemId: GuidBigEndian.FromBytes((byte[])reader.GetValue(0)),
                NameAr: reader.GetString(1),
                NameEn: reader.GetString(2),
                FormAr: reader.GetString(3),
                OnHandBase: reader.GetInt64(4),
                BatchCount: reader.GetInt32(5),
                NearestExpiry: reader.GetString(6),
                PackSalePriceMilli: reader.GetInt64(7),
                ShelfValueMilli: reader.GetInt64(8),
                ReorderLevelBase: reader.GetInt64(9),
                LocationCode: reader.GetString(10)));
        }

        return new StockLookupPage((IReadOnlyList<StockLookupRow>)rows, Count(rows));
    }

    /// <summary>
    /// IsOut and IsLow never both hold for one row, because IsLow requires OnHandBase &gt; 0, so
    /// LowCount + OutCount never exceeds ItemCount. An item can still count as out while HasBatches
    /// is false or true. For example, +10 and -12 on two batches gives -2 on hand, which is out,
    /// yet one batch has stock.
    /// </summary>
    private static StockLookupTotals Count(List<StockLookupRow> rows)
    {
        var low = 0;
        var outCount = 0;
        var withBatches = 0;
        long stockValueMilli = 0;

        foreach (var row in rows)
        {
            if (row.IsLow) low++;
            if (row.IsOut) outCount++;
            if (row.HasBatches) withBatches++;
            // The value total adds each row's SQL-computed shelf value, negative batches included.
            // For example, batches of +10 and -3 at purchase_price 2000 give 10×2000 + (-3)×2000 =
            // 14000. Items with no batches add 0.
            stockValueMilli += row.ShelfValueMilli;
        }

        // ItemCount is every row read, not only the flagged ones. An empty branch or an empty item
        // table yields all zeros.
        return new StockLookupTotals(rows.Count, low, outCount, withBatches, stockValueMilli);
    }
}

/*
 * Reads ingredient data from the main database, opening one read connection per call and disposing
 * it, with its command and reader, before returning. The register query lists every live
 * ingredient with a count of its live product links, then filters those rows in memory against a
 * trimmed, normalized query. Composition lists one product's live ingredient lines with the
 * primary line first. Shares first resolves this branch on the same connection, then lists other
 * products using an ingredient with their stock there. Ids cross the database as big-endian GUID
 * byte blobs both ways.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Text;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// The three facts behind the ingredient add-on: the register, a product's
/// composition, and the lateral "معها". The register is a full scan, filtered in
/// memory by an optional query.
/// </summary>
public sealed class IngredientReader
{
    /// <summary>
    /// The is_deleted test sits in the ON clause so ingredients with no live links still appear
    /// with a count of 0, since COUNT(ii.id) skips the NULLs the LEFT JOIN produces; in WHERE it
    /// would drop them.
    /// </summary>
    internal const string RegisterSql =
        """
        SELECT a.id, a.name_en, a.name_ar, COUNT(ii.id)
          FROM active_ingredients a
          LEFT JOIN item_ingredients ii
                 ON ii.ingredient_id = a.id AND ii.is_deleted = 0
         WHERE a.is_deleted = 0
         GROUP BY a.id, a.name_en, a.name_ar
         ORDER BY a.name_en;
        """;

    /// <summary>
    /// The inner join drops a line whose ingredient is soft-deleted, and is_primary DESC puts
    /// primary lines ahead of the alphabetical rest.
    /// </summary>
    internal const string CompositionSql =
        """
        SELECT ii.id, a.id, a.name_en, a.name_ar,
               ii.strength_value, ii.strength_unit, ii.is_primary
          FROM item_ingredients ii
          JOIN active_ingredients a ON a.id = ii.ingredient_id AND a.is_deleted = 0
         WHERE ii.item_id = @item AND ii.is_deleted = 0
         ORDER BY ii.is_primary DESC, a.name_en;
        """;

    // معها, with on-hand summed from this branch's batches that still hold stock.
    // Stock without batches reads as 0, so the quantity is a lower bound.
    internal const string SharesSql =
        """
        SELECT i.id, i.name_ar, i.sku, ii.strength_value, ii.strength_unit,
               COALESCE((SELECT SUM(b.qty_on_hand_base) FROM item_batches b
                          WHERE b.item_id = i.id AND b.branch_id = @branch
                            AND b.qty_on_hand_base > 0), 0)
          FROM item_ingredients ii
          JOIN items i ON i.id = ii.item_id AND i.is_deleted = 0
         WHERE ii.ingredient_id = @ingredient AND ii.is_deleted = 0 AND ii.item_id <> @exclude
         ORDER BY i.name_ar;
        """;

    private readonly IMainDbConnectionSource _connections;

    public IngredientReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<IReadOnlyList<IngredientRow>> ReadRegisterAsync(
        string? query = null, CancellationToken cancellationToken = default)
    {
        var rows = new List<IngredientRow>();
        // A null or blank query trims to an empty needle, which returns the whole register; the
        // needle gets the same normalization Matches applies to each name, so both sides compare
        // in one form.
        var needle = ArabicTextNormalizer.Normalize((query ?? string.Empty).Trim());

        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = RegisterSql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var row = new IngredientRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3));
            // Filtering happens after the full scan, so every ingredient row is still read even
            // when few match.
            if (needle.Length == 0 || Matches(row, needle))
            {
                rows.Add(row);
            }
        }
        return rows;
    }

    public async Task<IReadOnlyList<CompositionRow>> ReadCompositionAsync(
        Guid itemId, CancellationToken cancellationToken = default)
    {
        var rows = new List<CompositionRow>();
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = CompositionSql;
        command.Parameters.Add(Blob("@item", itemId));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column 0 is the link row's id and column 1 the ingredient's id; is_primary is true
            // only when the stored integer is exactly 1.
            rows.Add(new CompositionRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                GuidBigEndian.FromBytes((byte[])reader[1]),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetString(5),
                reader.GetInt64(6) == 1));
        }
        return rows;
    }

    public async Task<IReadOnlyList<SharesIngredientRow>> ReadSharesAsync(
        Guid ingredientId, Guid excludeItemId, CancellationToken cancellationToken = default)
    {
        var rows = new List<SharesIngredientRow>();
        await using var connection = _connections.OpenRead();
        // The branch must be known before the command runs because it fills @branch in the stock
        // subquery.
        var branch = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = SharesSql;
        command.Parameters.Add(Blob("@ingredient", ingredientId));
        // Excluding the product being viewed keeps it out of its own list of products that share
        // the ingredient.
        command.Parameters.Add(Blob("@exclude", excludeItemId));
        command.Parameters.Add(Blob("@branch", branch));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new SharesIngredientRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetString(4),
                reader.GetInt64(5)));
        }
        return rows;
    }

    /// <summary>
    /// English names match ignoring case; Arabic names match ordinally.
    /// </summary>
    private static bool Matches(IngredientRow row, string needle) =>
        ArabicTextNormalizer.Normalize(row.NameEn).Contains(needle, StringComparison.OrdinalIgnoreCase)
        || ArabicTextNormalizer.Normalize(row.NameAr).Contains(needle, StringComparison.Ordinal);

    /// <summary>
    /// Stored ids are big-endian blobs, so parameters are encoded the same way
    /// GuidBigEndian.FromBytes decodes results, otherwise equality in SQL would never match.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, Microsoft.Data.Sqlite.SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}

using Microsoft.Data.Sqlite;
using AlsaNor.Core.Text;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Search;

/// <summary>
/// The derived search document: the item's names, Arabic normalised, stored per column in
/// <c>item_search_docs</c> rather than as one welded string.
/// </summary>
/// <remarks>
/// Only rows whose stored document differs from the freshly normalised one are written. A large
/// backfill drops the document triggers, writes every row, rebuilds <c>items_fts</c> and
/// <c>items_tri</c> once and then restores the triggers.
/// </remarks>
public sealed class ItemSearchDocRebuild
{
    private readonly IMainDbWriteGate gate;
    private readonly IClock clock;

    public ItemSearchDocRebuild(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        this.gate = gate;
        this.clock = clock;
    }

    /// <summary>
    /// Backfills the documents through <see cref="IMainDbWriteGate"/> and returns what changed.
    /// </summary>
    public Task<ItemSearchDocRebuildReport> RunAsync(CancellationToken cancellationToken = default)
        => RunAsync(gate, clock.UnixMillisecondsUtc(), cancellationToken);

    /// <summary>
    /// The same backfill through the given write gate, stamped with <paramref name="nowUtcMs"/>.
    /// </summary>
    public static Task<ItemSearchDocRebuildReport> RunAsync(
        IMainDbWriteGate gate, long nowUtcMs, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(gate);
        return gate.ExecuteAsync(
            WriteIntent.On(
                "item_search_docs",
                "items_fts",
                "items_tri"),
            (connection, ct) => RebuildAsync(connection, nowUtcMs, ct),
            cancellationToken);
    }

    /// <summary>
    /// The backfill written directly against an open connection, inside the caller's transaction.
    /// </summary>
    public static async Task<ItemSearchDocRebuildReport> RebuildAsync(
        SqliteConnection connection, long nowUtcMs, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Compare first and write second: an UPDATE that changes nothing would still fire the
        // document triggers and pay the index maintenance for every row.
        List<PendingDoc> pending = [];
        // filled, withoutName and liveItems only count rows. None of them affect which rows are
        // written, except that liveItems feeds the bulk-or-per-row choice.
        int filled = 0;
        int withoutName = 0;
        int liveItems = 0;

        await using (var read = WriteGate.CreateCommand(connection))
        {
            read.CommandText = ReadSql;
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                liveItems++;
                var nameAr = ArabicTextNormalizer.Normalize(reader.GetString(1));
                var nameEn = ArabicTextNormalizer.Normalize(reader.GetString(2));
                var scientific = ArabicTextNormalizer.Normalize(reader.GetString(3));
                // The SKU is stored as read, without normalising, and it is compared that way too.
                var sku = reader.GetString(4);

                // An item whose three name fields all normalise to empty is only counted here. It
                // still gets a document like any other row.
                if (nameAr.Length == 0 && nameEn.Length == 0 && scientific.Length == 0)
                {
                    withoutName++;
                }

                // A NULL in column 5 means the LEFT JOIN found no document, so the columns that
                // follow are never read as strings.
                bool existing = !await reader.IsDBNullAsync(5, cancellationToken).ConfigureAwait(false);
                if (existing
                    && string.Equals(nameAr, reader.GetString(5), StringComparison.Ordinal)
                    && string.Equals(nameEn, reader.GetString(6), StringComparison.Ordinal)
                    && string.Equals(scientific, reader.GetString(7), StringComparison.Ordinal)
                    && string.Equals(sku, reader.GetString(8), StringComparison.Ordinal))
                {
                    continue;
                }

                // A new document counts as filled. A rewrite of an existing but differing document
                // counts as corrected, which is pending.Count minus filled.
                if (!existing)
                {
                    filled++;
                }

                pending.Add(new PendingDoc((byte[])reader[0], nameAr, nameEn, scientific, sku));
            }
        }

        if (pending.Count > 0)
        {
            // The bulk path wins once pending rows times 1,300 exceed live items times 14. With
            // 10,000 live items the cutoff is 140,000 µs, so 108 pending rows stay per-row and 108
            // or more go bulk.
            if (ShouldWriteInBulk(pending.Count, liveItems))
            {
                // The bool returned by the bulk path is ignored. Its fallback writes the same
                // documents, so the report is the same either way.
                await WriteBulkAsync(connection, pending, nowUtcMs, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await WriteAsync(connection, pending, nowUtcMs, cancellationToken).ConfigureAwait(false);
            }
        }

        // Items marked deleted are never read here. Their documents are left as they are and do
        // not appear in these counts.
        return new ItemSearchDocRebuildReport(filled, pending.Count - filled, withoutName);
    }

    /// <summary>
    /// Writes the one document whose source row is <paramref name="itemId"/>, inside the caller's
    /// transaction. The row is read afresh, so the document reflects the committed row.
    /// </summary>
    /// <returns>Whether the document was written. A missing item row and a document that already
    /// agrees both answer <see langword="false"/>.</returns>
    public static async Task<bool> WriteDocForItemAsync(
        SqliteConnection connection, byte[] itemId, long nowUtcMs, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(itemId);

        PendingDoc? doc = null;
        bool agrees = false;
        await using (var read = WriteGate.CreateCommand(connection))
        {
            // The same read and comparison as the full backfill, narrowed to one item.
            read.CommandText =
                "SELECT i.id, i.name_ar, i.name_en, i.scientific_name, i.sku,\r\n" +
                "       d.name_ar, d.name_en, d.scientific_name, d.sku\r\n" +
                "  FROM items i\r\n" +
                "  LEFT JOIN item_search_docs d ON d.item_id = i.id\r\n" +
                " WHERE i.id = @id;";
            read.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = itemId });

            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                doc = new PendingDoc(
                    (byte[])reader[0],
                    ArabicTextNormalizer.Normalize(reader.GetString(1)),
                    ArabicTextNormalizer.Normalize(reader.GetString(2)),
                    ArabicTextNormalizer.Normalize(reader.GetString(3)),
                    reader.GetString(4));

                bool existing = !await reader.IsDBNullAsync(5, cancellationToken).ConfigureAwait(false);
                agrees = existing
                    && string.Equals(doc.NameAr, reader.GetString(5), StringComparison.Ordinal)
                    && string.Equals(doc.NameEn, reader.GetString(6), StringComparison.Ordinal)
                    && string.Equals(doc.ScientificName, reader.GetString(7), StringComparison.Ordinal)
                    && string.Equals(doc.Sku, reader.GetString(8), StringComparison.Ordinal);
            }
        }

        if (doc is null)
        {
            return false; // no item row
        }

        if (agrees)
        {
            return false; // the stored document is already correct
        }

        await WriteAsync(connection, [doc], nowUtcMs, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private sealed record PendingDoc(
        byte[] ItemId, string NameAr, string NameEn, string ScientificName, string Sku);

    /// <summary>
    /// Estimated cost of writing one row through the per-row path, firing the document triggers and
    /// their index maintenance. Only the ratio to the per-indexed-row rebuild cost matters for the
    /// choice below.
    /// </summary>
    private const long RowMicroseconds = 1_300;
    private const long RebuildMicrosecondsPerIndexedRow = 14;

    /// <summary>
    /// Whether a backfill should take the bulk path rather than one statement per row. Either choice
    /// writes the identical documents.
    /// </summary>
    internal static bool ShouldWriteInBulk(int pending, int liveItems)
        => pending * RowMicroseconds > liveItems * RebuildMicrosecondsPerIndexedRow;

    /// <summary>
    /// Writes every document and rebuilds the indexes once, inside the caller's transaction.
    ///
    /// Returns <see langword="false"/> rather than throwing when the three document triggers are not
    /// all present: the fallback is the per-row path, which converges on the identical documents.
    /// </summary>
    private static async Task<bool> WriteBulkAsync(
        SqliteConnection connection,
        IReadOnlyList<PendingDoc> docs,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        List<(string Name, string Sql)> triggers = [];
        await using (var query = WriteGate.CreateCommand(connection))
        {
            query.CommandText =
                "SELECT name, sql FROM sqlite_master\r\n" +
                " WHERE type = 'trigger' AND name IN ('trg_isd_ai', 'trg_isd_ad', 'trg_isd_au')\r\n" +
                " ORDER BY name;";
            await using var reader = await query.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!await reader.IsDBNullAsync(1, cancellationToken).ConfigureAwait(false))
                {
                    triggers.Add((reader.GetString(0), reader.GetString(1)));
                }
            }
        }

        // Fewer than three matching triggers with stored SQL means they cannot all be dropped and
        // recreated as a set. The rows are then written one by one with the triggers left in
        // place, and nothing is rebuilt.
        if (triggers.Count != 3)
        {
            await WriteAsync(connection, docs, nowUtcMs, cancellationToken).ConfigureAwait(false);
            return false;
        }

        // The triggers are dropped first so the writes below do not pay per-row index maintenance.
        // Because of that, the two rebuilds that follow are mandatory.
        foreach (var (name, _) in triggers)
        {
            await ExecuteAsync(connection, "DROP TRIGGER " + name + ";", cancellationToken)
                .ConfigureAwait(false);
        }

        await WriteAsync(connection, docs, nowUtcMs, cancellationToken).ConfigureAwait(false);

        // With the triggers gone, items_fts and items_tri no longer match item_search_docs. Each
        // needs its full rebuild before the triggers return.
        await ExecuteAsync(
                connection,
                "INSERT INTO items_fts(items_fts) VALUES('rebuild');",
                cancellationToken)
            .ConfigureAwait(false);
        await ExecuteAsync(
                connection,
                "INSERT INTO items_tri(items_tri) VALUES('rebuild');",
                cancellationToken)
            .ConfigureAwait(false);

        // The triggers come back from the exact SQL read out of sqlite_master, so their
        // definitions are unchanged. This relies on the caller's transaction: a failure before
        // this point would leave them dropped unless it rolls back.
        foreach (var (_, sql) in triggers)
        {
            await ExecuteAsync(connection, sql + ";", cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteAsync(
        SqliteConnection connection,
        IReadOnlyList<PendingDoc> docs,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        await using var write = WriteGate.CreateCommand(connection);
        write.CommandText = WriteSql;
        // One prepared command is reused for every row, with only the parameter values changing
        // between executions.
        var id = write.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob));
        var nameAr = write.Parameters.Add(new SqliteParameter("@nameAr", string.Empty));
        var nameEn = write.Parameters.Add(new SqliteParameter("@nameEn", string.Empty));
        var scientific = write.Parameters.Add(new SqliteParameter("@scientific", string.Empty));
        var sku = write.Parameters.Add(new SqliteParameter("@sku", string.Empty));
        // All rows in one call share the same updated_at_utc stamp.
        write.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

        foreach (var doc in docs)
        {
            id.Value = doc.ItemId;
            nameAr.Value = doc.NameAr;
            nameEn.Value = doc.NameEn;
            scientific.Value = doc.ScientificName;
            sku.Value = doc.Sku;
            await write.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The startup summary line for a finished rebuild.</summary>
    public static string Describe(ItemSearchDocRebuildReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "item_search_docs {0} filled / {1} corrected / {2} with no searchable name",
            report.Filled,
            report.Corrected,
            report.WithoutSearchableName);
    }

    /// <summary>Read with LEFT JOIN so a row with no document reads NULL in every document column.</summary>
    internal const string ReadSql = """
        SELECT i.id, i.name_ar, i.name_en, i.scientific_name, i.sku,
               d.name_ar, d.name_en, d.scientific_name, d.sku
          FROM items i
          LEFT JOIN item_search_docs d ON d.item_id = i.id
         WHERE i.is_deleted = 0;
        """;

    /// <summary>
    /// This is an upsert keyed on item_id, so the same statement fills missing documents and
    /// corrects existing ones. Running it twice gives the same result.
    /// </summary>
    internal const string WriteSql = """
        INSERT INTO item_search_docs (item_id, name_ar, name_en, scientific_name, sku, updated_at_utc)
        VALUES (@id, @nameAr, @nameEn, @scientific, @sku, @now)
        ON CONFLICT(item_id) DO UPDATE SET
            name_ar = excluded.name_ar, name_en = excluded.name_en,
            scientific_name = excluded.scientific_name, sku = excluded.sku,
            updated_at_utc = excluded.updated_at_utc;
        """;
}

using System.Collections.Immutable;
using System.Globalization;
using AlsaNor.Core.Text;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Search;

/// <summary>
/// Stamps every stored <c>sound_key</c> with the sound key of its row's name.
///
/// Walks every non-deleted row of each searchable table, recomputes the key from the
/// first non-empty name column and writes back only the rows whose stored key differs.
/// </summary>
public sealed class SoundKeyRebuild(IMainDbWriteGate gate)
{
    private readonly IMainDbWriteGate _gate = gate ?? throw new ArgumentNullException(nameof(gate));

    /// <summary>Item names.</summary>
    public static readonly SoundKeySource Items = new(
        "items",
        "SELECT id, sound_key, name_ar FROM items WHERE is_deleted = 0;",
        "UPDATE items SET sound_key = @sound WHERE id = @id;");

    /// <summary>Search terms attached to items.</summary>
    public static readonly SoundKeySource SearchTerms = new(
        "item_search_terms",
        "SELECT id, sound_key, term_normalized FROM item_search_terms WHERE is_deleted = 0;",
        "UPDATE item_search_terms SET sound_key = @sound WHERE id = @id;");

    /// <summary>
    /// Drug catalogue rows, keyed on the first non-empty of their trade and scientific names.
    /// </summary>
    public static readonly SoundKeySource Catalogue = new(
        "drug_catalogue",
        """
        SELECT id, sound_key, trade_name_ar, trade_name_en, scientific_name_ar, scientific_name_en
          FROM drug_catalogue WHERE is_deleted = 0;
        """,
        "UPDATE drug_catalogue SET sound_key = @sound WHERE id = @id;");

    /// <summary>The sources in the order <see cref="RunAsync"/> rebuilds them.</summary>
    public static readonly ImmutableArray<SoundKeySource> Columns =
        [Items, SearchTerms, Catalogue];

    /// <summary>
    /// Rebuilds all three sources in one call through the write gate and reports each.
    /// </summary>
    public Task<ImmutableArray<SoundKeyTableRebuild>> RunAsync(CancellationToken cancellationToken = default)
        => _gate.ExecuteAsync<ImmutableArray<SoundKeyTableRebuild>>(WriteIntent.On(["items", "item_search_terms", "drug_catalogue"]), async (connection, ct) =>
        {
            // Results are collected in the order of Columns, so the report always lists items,
            // then search terms, then the catalogue.
            var done = new List<SoundKeyTableRebuild>();
            foreach (var source in Columns)
                done.Add(await RebuildAsync(connection, source, ct).ConfigureAwait(false));
            return [.. done];
        }, cancellationToken);

    /// <summary>
    /// Runs on the connection the write gate hands out, so every read and update here shares that
    /// gate's single call.
    /// </summary>
    internal static async Task<SoundKeyTableRebuild> RebuildAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        SoundKeySource source,
        CancellationToken cancellationToken)
    {
        // All rows are read before any update, so the reader is closed before the same table is
        // written through the same connection.
        var pending = new List<(byte[] Id, string Sound)>();
        var withoutKey = 0;

        await using (var read = WriteGate.CreateCommand(connection))
        {
            read.CommandText = source.ReadSql;
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A row whose name columns are all blank gets an empty key; it is still counted
                // and still written if its stored key differs.
                var sound = ArabicSoundMap.SoundKey(FirstNameOn(reader));
                // Rows without a key are counted whether or not they change, so the count reflects
                // the table as it now stands.
                if (sound.Length == 0) withoutKey++;
                // Ordinal comparison: only an exact character-for-character mismatch queues a
                // write, so a second run on unchanged data writes nothing.
                if (!string.Equals(sound, reader.GetString(1), StringComparison.Ordinal))
                    pending.Add(((byte[])reader[0], sound));
            }
        }

        // Counts rows the database reports as changed, which can be fewer than pending if a row
        // was deleted in between.
        var written = 0;
        if (pending.Count > 0)
        {
            await using var write = WriteGate.CreateCommand(connection);
            write.CommandText = source.WriteSql;
            // One prepared command is reused for every row; only the two parameter values change
            // per iteration.
            var sound = write.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@sound", string.Empty));
            var id = write.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@id", Microsoft.Data.Sqlite.SqliteType.Blob));
            foreach (var (rowId, value) in pending)
            {
                sound.Value = value;
                id.Value = rowId;
                written += await write.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        return new SoundKeyTableRebuild(source.Table, written, withoutKey);
    }

    /// <summary>
    /// The first non-empty name column, or empty. Column zero is the id and column one the
    /// stored key; every column after them is a name.
    /// </summary>
    private static string FirstNameOn(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        // Starts at column two because columns zero and one are the id and the stored key.
        for (var i = 2; i < reader.FieldCount; i++)
        {
            // Column order in each source's select decides precedence, e.g. trade Arabic before
            // trade English before scientific names.
            var value = reader.GetString(i);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return string.Empty;
    }

    /// <summary>One line per table, for the shell to show without knowing this type.</summary>
    public static string Describe(ImmutableArray<SoundKeyTableRebuild> tables)
        => tables.Length == 0
            ? "nothing"
            : string.Join(", ", tables.Select(t => string.Create(CultureInfo.InvariantCulture,
                $"{t.Table} {t.Rewritten} rewritten / {t.WithoutKey} with no key")));
}

using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Search;
using AlsaNor.Core.Security;
using AlsaNor.Core.Text;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Search;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Catalogue;

/// <summary>
/// The reference drug catalogue, its ranked lookup, and its pull into the pharmacy's productive tables.
/// Reads go through the main database's read connections; the pull runs as one write through the gate.
/// </summary>
public sealed class DrugCatalogueStore
{
    // The first-stage candidates: every column the ranking reads, reached by a prefix match, a substring
    // match, or an equal non-empty sound key.
    internal const string CandidatesSql = """
        SELECT id, source_name, catalogue_code, trade_name_ar, trade_name_en,
               scientific_name_ar, scientific_name_en, company_ar, company_en,
               dosage_form_ar, dosage_form_en, strength_text, pack_description, pulled_item_id
          FROM drug_catalogue
         WHERE is_deleted = 0
           AND id IN (
                   SELECT id FROM drug_catalogue
                    WHERE is_deleted = 0 AND search_normalized GLOB @prefix
                   UNION
                   SELECT id FROM drug_catalogue
                    WHERE is_deleted = 0 AND search_normalized GLOB @contains
                   UNION
                   SELECT id FROM drug_catalogue
                    WHERE is_deleted = 0 AND sound_key = @sound AND sound_key <> '')
         ORDER BY CASE WHEN search_normalized GLOB @prefix THEN 0
                       WHEN search_normalized GLOB @contains THEN 1
                       ELSE 2 END,
                  length(search_normalized), trade_name_ar, trade_name_en, catalogue_code
         LIMIT @limit;
        """;

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public DrugCatalogueStore(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>How many live drugs are on file.</summary>
    public async Task<long> CountAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM drug_catalogue WHERE is_deleted = 0;";
        // COUNT(*) always yields one non-null integer row, which the provider returns as long.
        return (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Ranks the catalogue against <paramref name="query"/>. The ranking itself lives in
    /// <see cref="ItemSearchEngine.Rank"/>; the catalogue supplies only the candidate pool, pulled by the
    /// normalised query as a prefix, as a substring, and by its sound key.
    /// </summary>
    public async Task<IReadOnlyList<CatalogueEntry>> SearchAsync(
        string query, int limit = 25, CancellationToken cancellationToken = default)
    {
        // Zero or negative limits are rejected before any query runs.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        string normalised = ArabicTextNormalizer.Normalize(query);
        // An empty normalised query would turn the patterns into "*" and "**" and match every live
        // row, so it returns nothing instead.
        if (normalised.Length == 0)
        {
            return [];
        }

        var byId = new Dictionary<Guid, CatalogueEntry>();
        var pool = new List<SearchCandidate>();
        await using (SqliteConnection connection = _connections.OpenRead())
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = CandidatesSql;
            // The GLOB patterns take the normalised query verbatim. A normalised query containing
            // GLOB metacharacters such as '?' or '[' matches by pattern rules, not literally.
            command.Parameters.AddWithValue("@prefix", normalised + "*");
            command.Parameters.AddWithValue("@contains", "*" + normalised + "*");
            // The SQL drops an empty sound key itself (sound_key <> ''), so a query whose key
            // comes out empty reaches candidates only through the prefix and substring arms.
            command.Parameters.AddWithValue("@sound", ArabicSoundMap.SoundKey(normalised));
            // The SQL LIMIT applies before ranking, after sorting prefix matches first, then
            // substring matches, then sound matches, shorter normalised text first within each.
            // Rank then reorders and trims within that pool.
            command.Parameters.AddWithValue("@limit", limit);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                CatalogueEntry entry = Map(reader);
                // Rows come back one per id because of the IN (…UNION…) form, so this keyed store
                // never overwrites. It exists to map each ranked match back to its full entry.
                byId[entry.Id] = entry;
                pool.Add(new SearchCandidate(entry.Id, entry.DisplayNameAr, entry.Terms));
            }
        }

        // Ordering is ItemSearchEngine.Rank's.
        var results = new List<CatalogueEntry>(pool.Count);
        // Rank receives the raw query, not the normalised one. The normalised form is used only to
        // gather candidates.
        foreach (SearchMatch match in ItemSearchEngine.Rank(query, pool, limit))
        {
            // Every match id comes from the pool built above, so this lookup cannot miss.
            results.Add(byId[match.ItemId]);
        }

        return results;
    }

    /// <summary>
    /// Pulls one catalogue row into a productive item and returns the new item's ID. The item is created
    /// by the same routine every save runs; its terms are the four name columns and the shorthand code,
    /// and its manufacturer and dosage form are resolved onto existing rows or created. The pull is one
    /// transaction — the item, its search terms, and the catalogue row marked pulled.
    /// </summary>
    /// <remarks>
    /// <b>Manufacturer</b> matches an existing row by its Arabic name exactly, or gets a new one — but only
    /// where the value reads as a company and not as a nationality. <b>Dosage form</b> matches by Arabic
    /// name or code, preferring the name, and is created only when no row matches.
    /// </remarks>
    public Task<Guid> PullAsync(
        Guid catalogueId, CataloguePull choices, Guid appUserId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choices);

        // All IDs and the timestamp are minted before the gate runs, so the delegate only uses
        // values fixed up front. The manufacturer and dosage-form IDs are used only when those
        // rows have to be created; when an existing row matches, they are discarded.
        Guid itemId = Ids.NewId();
        Guid barcodeId = Ids.NewId();
        Guid auditId = Ids.NewId();
        Guid manufacturerId = Ids.NewId();
        Guid dosageFormId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        // One pre-minted ID per seeded surface — trade Arabic, trade foreign, scientific Arabic, scientific
        // foreign, shorthand.
        Guid[] termIds = [Ids.NewId(), Ids.NewId(), Ids.NewId(), Ids.NewId(), Ids.NewId()];

        return _gate.ExecuteAsync(
            WriteIntent.On(
                "items", "item_barcodes", "item_search_docs", "number_sequences", "outbox_messages",
                "sync_gate", "audit_log", "audit_chain", "drug_catalogue", "item_search_terms",
                "manufacturers", "dosage_forms"),
            async (connection, ct) =>
            {
                // The permission check runs inside the write, on the gate's connection, before any
                // row is read or written. A denied user therefore changes nothing.
                await ActorAuthority
                    .RequireAsync(connection, appUserId, PosPermission.CreateItems, ct)
                    .ConfigureAwait(false);

                // The manufacturer and dosage form are resolved before the item is created because
                // the draft carries their IDs.
                CatalogueEntry entry = await ReadForPullAsync(connection, catalogueId, ct).ConfigureAwait(false);
                Guid? manufacturer =
                    await ResolveManufacturerAsync(connection, entry, manufacturerId, appUserId, nowUtcMs, ct)
                        .ConfigureAwait(false);
                Guid? dosageForm =
                    await ResolveDosageFormAsync(connection, entry, dosageFormId, appUserId, nowUtcMs, ct)
                        .ConfigureAwait(false);

                string arabicName = entry.DisplayNameAr;
                string foreignName = entry.TradeNameEn;
                // The English scientific name is preferred whenever it has any non-whitespace
                // text. Otherwise the Arabic one is used, even if it is also empty.
                string scientific = string.IsNullOrWhiteSpace(entry.ScientificNameEn)
                    ? entry.ScientificNameAr
                    : entry.ScientificNameEn;

                var draft = new NewItem(
                    NameAr: arabicName,
                    NameEn: foreignName,
                    ScientificName: scientific,
                    BaseUnitCode: choices.BaseUnitCode,
                    UnitsPerPack: choices.UnitsPerPack,
                    UnitsPerSubpack: choices.UnitsPerSubpack,
                    SaleMode: choices.UnitsPerSubpack.HasValue ? "Subpack" : "Pack",
                    PackSalePriceMilli: choices.PackSalePriceMilli,
                    DefaultSalePriceMilli: choices.DefaultSalePriceMilli,
                    CategoryId: null,
                    ManufacturerId: manufacturer,
                    DosageFormId: dosageForm,
                    StrengthText: entry.StrengthText,
                    PackDescription: entry.PackDescription,
                    UnitCostMilli: 0,
                    ReorderLevelBase: 0,
                    ReorderQtyBase: 0,
                    RequiresPrescription: false,
                    IsControlled: false,
                    TrackBatches: true,
                    IsActive: true,
                    Notes: "",
                    Barcode: choices.Barcode,
                    PackWholesalePriceMilli: 0);

                await ItemStore.CreateCoreAsync(
                    connection, draft, itemId, barcodeId, auditId, appUserId, txnId, nowUtcMs, ct).ConfigureAwait(false);

                // Terms are seeded and the row is marked only after the item exists, within the
                // same transaction.
                await SeedTermsAsync(connection, entry, itemId, termIds, nowUtcMs, ct).ConfigureAwait(false);
                await MarkPulledAsync(connection, catalogueId, itemId, nowUtcMs, ct).ConfigureAwait(false);

                return itemId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Seeds the pulled item's five searchable names: trade Arabic, trade foreign, both scientific names,
    /// and the catalogue code as shorthand.
    /// </summary>
    private static async Task SeedTermsAsync(
        SqliteConnection connection, CatalogueEntry entry, Guid itemId, Guid[] termIds,
        long nowUtcMs, CancellationToken ct)
    {
        (string Name, string TypeCode)[] seeds =
        [
            (entry.TradeNameAr, "Trade"),
            (entry.TradeNameEn, "Foreign"),
            (entry.ScientificNameAr, "Scientific"),
            (entry.ScientificNameEn, "Scientific"),
            (entry.CatalogueCode, "Shorthand"),
        ];

        // Two source cells that normalize alike stay one searchable surface, so empty and repeated terms
        // are skipped rather than inserted.
        var written = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < seeds.Length; i++)
        {
            (string name, string typeCode) = seeds[i];
            string normalized = ArabicTextNormalizer.Normalize(name);
            // Comparison is on the normalised form with ordinal equality. For example, if the
            // trade and scientific Arabic names normalise to the same string, only the first one
            // (typed "Trade") is written. An empty or whitespace-only cell, including an empty
            // catalogue code, is never written.
            if (normalized.Length == 0 || !written.Add(normalized))
            {
                continue;
            }

            // The stored display text is the trimmed source cell. The normalised form is what
            // makes it searchable.
            await SearchTermStore.InsertTermAsync(
                connection, termIds[i], itemId, name.Trim(), normalized, typeCode,
                SearchTermSource.Catalogue, 0, nowUtcMs, ct).ConfigureAwait(false);
        }
    }

    private static async Task<CatalogueEntry> ReadForPullAsync(
        SqliteConnection connection, Guid catalogueId, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT id, source_name, catalogue_code, trade_name_ar, trade_name_en,
                   scientific_name_ar, scientific_name_en, company_ar, company_en,
                   dosage_form_ar, dosage_form_en, strength_text, pack_description, pulled_item_id
              FROM drug_catalogue
             WHERE id = @id AND is_deleted = 0;
            """;
        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(catalogueId) });

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException($"No live drug_catalogue row carries id {catalogueId}.");
        }

        CatalogueEntry entry = Map(reader);
        // A non-null pulled_item_id is the only thing that stops a drug from being pulled twice.
        // MarkPulledAsync repeats the check inside the UPDATE, so a race between this read and the
        // mark still cannot produce two items.
        if (entry.PulledItemId is not null)
        {
            throw new InvalidOperationException(
                $"This catalogue row has already been pulled into item {entry.PulledItemId}; pulling it again "
                + "would create a second item for one drug, which is the duplicate ٣.٥ exists to prevent.");
        }

        return entry;
    }

    /// <summary>
    /// True where the catalogue's company value reads as a nationality rather than a manufacturer: a single
    /// word starting with «ال» and ending in «ية» or «يه».
    /// </summary>
    internal static bool IsNationalityRatherThanCompany(string nameAr)
    {
        ArgumentNullException.ThrowIfNull(nameAr);
        string trimmed = nameAr.Trim();
        // The value must be a single word, with no space after trimming. It must start with «ال»
        // and end in «ية» or «يه». A multi-word value is always treated as a company.
        return trimmed.Contains(' ', StringComparison.Ordinal) is false && trimmed.StartsWith("ال", StringComparison.Ordinal)
            && (trimmed.EndsWith("ية", StringComparison.Ordinal) || trimmed.EndsWith("يه", StringComparison.Ordinal));
    }

    private static async Task<Guid?> ResolveManufacturerAsync(
        SqliteConnection connection, CatalogueEntry entry, Guid newId, Guid appUserId, long nowUtcMs,
        CancellationToken ct)
    {
        // When the Arabic company name is blank, the English one is stored as name_ar. Lookups and
        // inserts then match on that English text.
        string nameAr = string.IsNullOrWhiteSpace(entry.CompanyAr) ? entry.CompanyEn.Trim() : entry.CompanyAr.Trim();
        // A company value that reads as a nationality leaves the item with no manufacturer rather
        // than creating a manufacturer row named after it. If both company columns are blank, the
        // result is also null.
        if (nameAr.Length == 0 || IsNationalityRatherThanCompany(nameAr))
        {
            return null;
        }

        await using (SqliteCommand find = WriteGate.CreateCommand(connection))
        {
            find.CommandText = "SELECT id FROM manufacturers WHERE name_ar = @name AND is_deleted = 0;";
            find.Parameters.Add(new SqliteParameter("@name", nameAr));
            // Only an id read back as a blob counts as a match. Any other scalar, including no row
            // at all, falls through to the insert.
            if (await find.ExecuteScalarAsync(ct).ConfigureAwait(false) is byte[] existing)
            {
                return GuidBigEndian.FromBytes(existing);
            }
        }

        await using SqliteCommand insert = WriteGate.CreateCommand(connection);
        insert.CommandText = """
            INSERT INTO manufacturers (id, name_ar, name_en, created_at_utc, created_by_user_id,
                                       updated_at_utc, updated_by_user_id)
            VALUES (@id, @nameAr, @nameEn, @now, @user, @now, @user);
            """;
        insert.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(newId) });
        insert.Parameters.Add(new SqliteParameter("@nameAr", nameAr));
        // name_en always takes the English column, even when it was also used as name_ar above. An
        // entry with no Arabic company therefore stores the same text in both columns.
        insert.Parameters.Add(new SqliteParameter("@nameEn", entry.CompanyEn.Trim()));
        insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        insert.Parameters.Add(new SqliteParameter("@user", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(appUserId) });
        await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return newId;
    }

    private static async Task<Guid?> ResolveDosageFormAsync(
        SqliteConnection connection, CatalogueEntry entry, Guid newId, Guid appUserId, long nowUtcMs,
        CancellationToken ct)
    {
        string nameAr = string.IsNullOrWhiteSpace(entry.DosageFormAr) ? entry.DosageFormEn.Trim() : entry.DosageFormAr.Trim();
        if (nameAr.Length == 0)
        {
            return null;
        }

        // With no English dosage form, the Arabic name also serves as the code. Otherwise the
        // trimmed English text is the code.
        string code = string.IsNullOrWhiteSpace(entry.DosageFormEn) ? nameAr : entry.DosageFormEn.Trim();

        await using (SqliteCommand find = WriteGate.CreateCommand(connection))
        {
            find.CommandText =
                "SELECT id FROM dosage_forms WHERE (name_ar = @name OR code = @code) AND is_deleted = 0 "
                + "ORDER BY CASE WHEN name_ar = @name THEN 0 ELSE 1 END LIMIT 1;";
            find.Parameters.Add(new SqliteParameter("@name", nameAr));
            find.Parameters.Add(new SqliteParameter("@code", code));
            if (await find.ExecuteScalarAsync(ct).ConfigureAwait(false) is byte[] existing)
            {
                return GuidBigEndian.FromBytes(existing);
            }
        }

        await using SqliteCommand insert = WriteGate.CreateCommand(connection);
        insert.CommandText = """
            INSERT INTO dosage_forms (id, code, name_ar, name_en, is_system,
                                      created_at_utc, updated_at_utc, updated_by_user_id)
            VALUES (@id, @code, @nameAr, @nameEn, 0, @now, @now, @user);
            """;
        insert.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(newId) });
        insert.Parameters.Add(new SqliteParameter("@code", code));
        insert.Parameters.Add(new SqliteParameter("@nameAr", nameAr));
        insert.Parameters.Add(new SqliteParameter("@nameEn", entry.DosageFormEn.Trim()));
        insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        insert.Parameters.Add(new SqliteParameter("@user", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(appUserId) });
        await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return newId;
    }

    private static async Task MarkPulledAsync(
        SqliteConnection connection, Guid catalogueId, Guid itemId, long nowUtcMs, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        // The IS NULL guard protects against a second pull of one row: if the row was marked in the
        // meantime the update matches zero rows and the pull throws, rolling its transaction back.
        command.CommandText = """
            UPDATE drug_catalogue
               SET pulled_item_id = @item, pulled_at_utc = @now,
                   updated_at_utc = @now, row_version = row_version + 1
             WHERE id = @id AND is_deleted = 0 AND pulled_item_id IS NULL;
            """;
        command.Parameters.Add(new SqliteParameter("@item", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(itemId) });
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(catalogueId) });
        // Exactly one row must change. Zero means another pull marked this row after
        // ReadForPullAsync read it. The throw escapes the gate's delegate, so the item, its
        // barcode, its terms and any manufacturer or dosage form created in this pull all roll
        // back together.
        if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException(
                "The catalogue row was taken between the read and the mark; the pull is rolled back.");
        }
    }

    private static CatalogueEntry Map(SqliteDataReader reader) => new(
        GuidBigEndian.FromBytes((byte[])reader[0]),
        reader.GetString(1), reader.GetString(2),
        reader.GetString(3), reader.GetString(4),
        reader.GetString(5), reader.GetString(6),
        reader.GetString(7), reader.GetString(8),
        reader.GetString(9), reader.GetString(10),
        reader.GetString(11), reader.GetString(12),
        reader.IsDBNull(13) ? null : GuidBigEndian.FromBytes((byte[])reader[13]));
}

/// <summary>
/// A node of the therapeutic hierarchy: its path, its label, its depth, and how many drugs are filed
/// under it.
/// </summary>
public sealed record TherapeuticNode(string Path, string Label, int Depth, int DrugCount);

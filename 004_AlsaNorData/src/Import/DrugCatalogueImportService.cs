using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Import;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Text;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Import;

/// <summary>
/// Loads the drug catalogue (Rule 324): trade names with their distributing
/// companies, dosage forms and strengths.
/// </summary>
public sealed class DrugCatalogueImportService
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public DrugCatalogueImportService(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// Loads one catalogue sheet. A row already present by
    /// (source_name, catalogue_code) is replaced in place; a row not yet present
    /// is added. Nothing is deleted. Attributed via audit_log in the same
    /// transaction, as every FK driven write is (Rule 42).
    ///
    /// No warehouse item, no stock, no outbox row is written: a catalogue entry
    /// is not stock. (Rules 327, 329)
    /// </summary>
    public Task<CatalogueLoadOutcome> LoadAsync(
        ImportSheet sheet,
        CatalogueColumns map,
        string        sourceName,
        Guid          actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);

        // Checked before any row is read, so a bad column map fails with its own message rather
        // than as a sheet of unnamed rows.
        if (!map.IsUsable) throw new ArgumentException(map.ComplaintAr, nameof(map));
        // An empty sheet is refused outright rather than reported as zero added, zero replaced.
        if (sheet.Rows.Count == 0)
            throw new ArgumentException(
                "This sheet has a header and no rows; loading it would replace nothing and report a catalogue that is still empty.",
                nameof(sheet));

        // --- Pass 1: every row is read in memory before the write gate is taken.
        var rows = new List<CatalogueRow>(sheet.Rows.Count);
        var skipped = 0;

        foreach (var raw in sheet.Rows)
        {
            var parsed = Read(raw, map, sourceName);
            if (parsed is null)
            {
                skipped++;            // no name in any of the four name columns
                continue;
            }
            rows.Add(parsed);
        }

        // All rows unnamed is refused before the gate, so no audit entry is written for a load
        // that changed nothing.
        if (rows.Count == 0)
            throw new ArgumentException(
                "Every row in this sheet is missing a name in all four name columns, so the table would refuse all of them.",
                nameof(sheet));

        // --- Ids and the instant first, then the writes under the one write gate (Rule 4).
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        // Ids are drawn before the gate so the work inside it is only reads and writes. One id per
        // parsed row, indexed alongside rows; skipped rows get none.
        var ids = new Guid[rows.Count];
        for (var i = 0; i < ids.Length; i++) ids[i] = Ids.NewId();

        return _gate.ExecuteAsync(
            WriteIntent.On("drug_catalogue", "audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                // --- Authority, and everything the two writes need: inside the
                //     transaction, as every mutating service does it (Rules 39, 42).
                await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageCatalogue, ct)
                                    .ConfigureAwait(false);

                var tenant = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
                var (outletId, _, _, _, _)
                    = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // The business date is computed from the same instant stamped on every row and on
                // the audit entry, so a load that crosses the tenant's day cutoff while running is
                // still filed under one date.
                var businessDate = new BusinessCalendar(
                                        new FixedInstantClock(nowUtcMs),
                                        tenant.TimeZoneId,
                                        tenant.DayCutoffMinutes).BusinessDate();

                var added   = 0;
                var revised = 0;

                for (var i = 0; i < rows.Count; i++)
                {
                    // Each row is its own statement; a failure on any row fails the gate's work
                    // and leaves the counts unreported.
                    var inserted = await UpsertAsync(connection, ids[i], rows[i], nowUtcMs, ct)
                                            .ConfigureAwait(false);
                    // With a code repeated in one file, the first occurrence counts as added and
                    // the second as replaced, so added plus revised always equals the number of
                    // parsed rows.
                    if (inserted) added++; else revised++;
                }

                // --- Who brought the catalogue in (Rule 334). This records the
                //     act of loading it, not each row.
                await AuditLogWriter.AppendAsync(
                    connection,
                    new AuditEntry(
                        auditId,
                        nowUtcMs,
                        businessDate,
                        actingAppUserId,
                        outletId,
                        "SettingChanged",
                        "Info",
                        "drug_catalogue",
                        Guid.Empty,
                        string.Empty,
                        string.Empty,
                        null,
                        string.Create(CultureInfo.InvariantCulture,
                            $"drug catalogue load «{sourceName}»: {added} new, {revised} replaced, {skipped} unnamed rows skipped; no items created, no stock, no outbox")),
                    ct).ConfigureAwait(false);

                // skipped counts only rows with no name in any of the four name columns; it is
                // captured from pass 1.
                return new CatalogueLoadOutcome(added, revised, skipped);
            },
            cancellationToken);
    }

    // ----------------------------------------------------------------
    // Reading one row.
    // ----------------------------------------------------------------

    private sealed record CatalogueRow(
        string SourceName,
        string CatalogueCode,
        string TradeAr, string TradeEn,
        string ScientificAr, string ScientificEn,
        string CompanyAr, string CompanyEn,
        string FormAr, string FormEn,
        string Strength,
        string Pack,
        string SearchNormalized,
        string SoundKey,
        string TherapeuticGroup);

    /// <summary>
    /// Reads one row. Null when none of the four name columns holds a name.
    /// A row without its own source name takes the load's source name.
    /// </summary>
    private static CatalogueRow? Read(
        IReadOnlyList<string> raw,
        CatalogueColumns map,
        string           sourceName)
    {
        var tradeAr = Cell(raw, map.TradeNameAr);
        var tradeEn = Cell(raw, map.TradeNameEn);
        var sciAr   = Cell(raw, map.ScientificNameAr);
        var sciEn   = Cell(raw, map.ScientificNameEn);

        if (tradeAr.Length == 0 && tradeEn.Length == 0 && sciAr.Length == 0 && sciEn.Length == 0)
            return null;

        var company = Cell(raw, map.CompanyAr);
        var companyEn = Cell(raw, map.CompanyEn);
        var formAr  = Cell(raw, map.DosageFormAr);
        var formEn  = Cell(raw, map.DosageFormEn);

        // A row that names a product in either language is a row. The sound key
        // is taken from whichever name there is, the Arabic trade name first.
        var search = ArabicTextNormalizer.Normalize(string.Join(' ',
            tradeAr, tradeEn, sciAr, sciEn, company, companyEn));

        // The display name follows the order Arabic trade, English trade, Arabic scientific,
        // English scientific; the guard above ensures at least one is non-empty, so the sound key
        // never comes from an empty name.
        var displayName = tradeAr.Length != 0 ? tradeAr
                        : tradeEn.Length != 0 ? tradeEn
                        : sciAr.Length   != 0 ? sciAr
                        :                       sciEn;

        return new CatalogueRow(
            SourceName    : Cell(raw, map.SourceName) is { Length: > 0 } sn ? sn : sourceName,
            // Rows are keyed by (source_name, catalogue_code), so a row without a code of its own is
            // keyed by its name and strength rather than all such rows sharing the empty code.
            CatalogueCode : Cell(raw, map.Code) is { Length: > 0 } code ? code
                          : $"{displayName} {Cell(raw, map.StrengthText)}".TrimEnd(),
            TradeAr       : tradeAr,
            TradeEn       : tradeEn,
            ScientificAr  : sciAr,
            ScientificEn  : sciEn,
            CompanyAr     : company,
            CompanyEn     : companyEn,
            FormAr        : formAr,
            FormEn        : formEn,
            Strength      : Cell(raw, map.StrengthText),
            Pack          : Cell(raw, map.PackDescription),
            SearchNormalized : search,
            SoundKey         : ArabicSoundMap.SoundKey(displayName),
            TherapeuticGroup : Cell(raw, map.TherapeuticGroup));
    }

    /// <summary>A column may not be used; the row is read all the same. Trimmed,
    /// so a cell that is only spaces is an absent name, not a name of spaces the
    /// operator could never see.</summary>
    private static string Cell(IReadOnlyList<string> row, int column)
        => ImportSheet.Cell(row, column).Trim();

    // ----------------------------------------------------------------
    // The writes.
    // ----------------------------------------------------------------

    /// <summary>
    /// The table carries its own uniqueness (Rule 7): a source's code is held
    /// once among its live rows. So the load is the table's own rule applied to
    /// a file, not a parallel check maintained against it: true when the
    /// statement inserted, false when it updated.
    /// A repeated code in one file is the file's disagreement with itself;
    /// whichever of the two wins is what the database holds, and the next load
    /// settles it.
    /// </summary>
    private static async Task<bool> UpsertAsync(
        SqliteConnection connection,
        Guid             id,
        CatalogueRow     row,
        long             nowUtcMs,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO drug_catalogue (
                id, source_name, catalogue_code,
                trade_name_ar, trade_name_en, scientific_name_ar, scientific_name_en,
                company_ar, company_en, dosage_form_ar, dosage_form_en,
                strength_text, pack_description, search_normalized, sound_key,
                therapeutic_group,
                is_deleted, row_version, created_at_utc, updated_at_utc)
            VALUES (
                @id, @source, @code,
                @tradeAr, @tradeEn, @sciAr, @sciEn,
                @companyAr, @companyEn, @formAr, @formEn,
                @strength, @pack, @search, @sound,
                @group,
                0, 1, @now, @now)
            ON CONFLICT(source_name, catalogue_code) WHERE is_deleted = 0
            DO UPDATE SET
                trade_name_ar      = excluded.trade_name_ar,
                trade_name_en      = excluded.trade_name_en,
                scientific_name_ar = excluded.scientific_name_ar,
                scientific_name_en = excluded.scientific_name_en,
                company_ar         = excluded.company_ar,
                company_en         = excluded.company_en,
                dosage_form_ar     = excluded.dosage_form_ar,
                dosage_form_en     = excluded.dosage_form_en,
                strength_text      = excluded.strength_text,
                pack_description   = excluded.pack_description,
                search_normalized  = excluded.search_normalized,
                sound_key          = excluded.sound_key,
                therapeutic_group  = excluded.therapeutic_group,
                row_version        = drug_catalogue.row_version + 1,
                updated_at_utc     = excluded.updated_at_utc
            RETURNING row_version;
            """;

        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob)
            { Value = GuidBigEndian.ToBytes(id) });
        command.Parameters.AddWithValue("@source",    row.SourceName);
        command.Parameters.AddWithValue("@code",      row.CatalogueCode);
        command.Parameters.AddWithValue("@tradeAr",   row.TradeAr);
        command.Parameters.AddWithValue("@tradeEn",   row.TradeEn);
        command.Parameters.AddWithValue("@sciAr",     row.ScientificAr);
        command.Parameters.AddWithValue("@sciEn",     row.ScientificEn);
        command.Parameters.AddWithValue("@companyAr", row.CompanyAr);
        command.Parameters.AddWithValue("@companyEn", row.CompanyEn);
        command.Parameters.AddWithValue("@formAr",    row.FormAr);
        command.Parameters.AddWithValue("@formEn",    row.FormEn);
        command.Parameters.AddWithValue("@strength",  row.Strength);
        command.Parameters.AddWithValue("@pack",      row.Pack);
        command.Parameters.AddWithValue("@group",     row.TherapeuticGroup);
        command.Parameters.AddWithValue("@search",    row.SearchNormalized);
        command.Parameters.AddWithValue("@sound",     row.SoundKey);
        command.Parameters.AddWithValue("@now",       nowUtcMs);

        var newRowVersion = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // The update arm increments row_version from the stored value, so only a fresh insert
        // returns 1. Any row revised at least once returns 2 or more and counts as replaced; a
        // null or non-long scalar also counts as replaced.
        return newRowVersion is long version && version == 1;
    }

    // ----------------------------------------------------------------
    // A fixed instant, for stamping a load.
    // ----------------------------------------------------------------

    /// <summary>
    /// A clock that always reads the instant of the load, so the business date
    /// is the one the load happened in.
    /// </summary>
    private sealed class FixedInstantClock : IClock
    {
        private readonly long _ms;
        public FixedInstantClock(long ms) => _ms = ms;
        public long UnixMillisecondsUtc() => _ms;
    }
}

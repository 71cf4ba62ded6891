using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Catalogue;

/// <summary>
/// One classified member of the drug catalogue as the Therapeutic Group
/// explorer shows it. The display name is the Arabic trade name when
/// present, then the English trade name, then the Arabic and English
/// scientific names. <see cref="AlreadyPulled"/> marks a member already
/// carried onto this branch's own pulled items.
/// </summary>
public sealed record ClassifiedDrug(
    Guid CatalogueId,
    string DisplayNameAr,
    string CompanyAr,
    string DosageFormAr,
    string StrengthText,
    bool AlreadyPulled);

/// <summary>
/// Reads the Therapeutic Group hierarchy and its classified drugs. It opens
/// a read connection per call and implements no cross-table business
/// behaviour. The first level is the part of a group before the first
/// separator; deeper levels are the full separator-joined paths below it.
/// </summary>
public sealed class TherapeuticGroupReader
{
    /// <summary>
    /// The system is the text before the first " / ", or the whole group when it has none; rows
    /// with an empty group are left out. Largest systems come first, ties in name order.
    /// </summary>
    internal const string SystemsSql =
        """
        SELECT CASE WHEN instr(therapeutic_group, ' / ') > 0
                    THEN substr(therapeutic_group, 1, instr(therapeutic_group, ' / ') - 1)
                    ELSE therapeutic_group END AS system,
               COUNT(*)
          FROM drug_catalogue
         WHERE is_deleted = 0 AND therapeutic_group <> ''
         GROUP BY system
         ORDER BY COUNT(*) DESC, system;
        """;

    /// <summary>
    /// A path matches when it equals the system or starts with the system plus " / ", so "Cardio"
    /// does not pull in "Cardiology / Beta". The ESCAPE clause must match the backslash used by
    /// Escape.
    /// </summary>
    internal const string PathsSql =
        """
        SELECT therapeutic_group, COUNT(*)
          FROM drug_catalogue
         WHERE is_deleted = 0
           AND (therapeutic_group = @system OR therapeutic_group LIKE @prefix ESCAPE '\')
         GROUP BY therapeutic_group
         ORDER BY therapeutic_group;
        """;

    /// <summary>
    /// ORDER BY 2 sorts by the chosen display name. A row counts as pulled whenever pulled_item_id
    /// is set, so the record flag follows that column alone.
    /// </summary>
    internal const string DrugsSql =
        """
        SELECT id,
               CASE WHEN trade_name_ar <> '' THEN trade_name_ar
                    WHEN trade_name_en <> '' THEN trade_name_en
                    WHEN scientific_name_ar <> '' THEN scientific_name_ar
                    ELSE scientific_name_en END,
               company_ar, dosage_form_ar, strength_text,
               CASE WHEN pulled_item_id IS NULL THEN 0 ELSE 1 END
          FROM drug_catalogue
         WHERE is_deleted = 0 AND therapeutic_group = @path
         ORDER BY 2
         LIMIT @take;
        """;

    /// <summary>
    /// Maximum drugs returned for one path, so the panel never renders an
    /// unbounded list.
    /// </summary>
    public const int PageSize = 200;

    private readonly IMainDbConnectionSource _connections;

    /// <summary>Separator between levels in a therapeutic-group path.</summary>
    public const string Separator = " / ";

    /// <summary>
    /// Creates a reader over the connection source.
    /// </summary>
    public TherapeuticGroupReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>First-level systems (the part before the first separator) with drug counts.</summary>
    public async Task<IReadOnlyList<TherapeuticNode>> ReadSystemsAsync(
        CancellationToken cancellationToken = default)
    {
        List<TherapeuticNode> nodes = [];
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SystemsSql;
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string system = reader.GetString(0);
            nodes.Add(new TherapeuticNode(system, system, 1, reader.GetInt32(1)));
        }
        return nodes;
    }

    /// <summary>
    /// The system path itself and every path below it, with the drug count
    /// at each.
    /// </summary>
    public async Task<IReadOnlyList<TherapeuticNode>> ReadPathsAsync(
        string system, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(system);
        List<TherapeuticNode> nodes = [];
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = PathsSql;
        command.Parameters.Add(new SqliteParameter("@system", system));
        // Escaping keeps a literal % or _ in the system name from acting as a wildcard; the
        // separator is appended after escaping, so its spaces and slash stay literal.
        command.Parameters.Add(new SqliteParameter("@prefix", Escape(system) + " / %"));
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string path = reader.GetString(0);
            // Depth counts segments, so "A / B / C" gives depth 3 and display name "C".
            nodes.Add(new TherapeuticNode(path, LastSegment(path), Depth(path), reader.GetInt32(1)));
        }
        return nodes;
    }

    /// <summary>
    /// The classified drugs of one exact path: a node's own drugs are the
    /// rows classified to exactly that path. A drug deeper in the hierarchy
    /// appears under its own path, not double-counted above.
    /// </summary>
    public async Task<IReadOnlyList<ClassifiedDrug>> ReadDrugsAsync(
        string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        List<ClassifiedDrug> drugs = [];
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = DrugsSql;
        // Matching is exact, so drugs under deeper paths are not returned here even though
        // PathsSql counted them at their own paths.
        command.Parameters.Add(new SqliteParameter("@path", path));
        // At most PageSize rows come back; a path holding 250 drugs shows only the first 200 by
        // display name.
        command.Parameters.Add(new SqliteParameter("@take", PageSize));
        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            drugs.Add(new ClassifiedDrug(
                GuidBigEndian.FromBytes((byte[])reader[0]!),
                reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4),
                reader.GetInt64(5) == 1));
        }
        return drugs;
    }

    /// <summary>The display depth of a therapeutic-group path.</summary>
    public static int Depth(string path)
    {
        // Split always yields at least one element, so null or empty input gives depth 1, never 0.
        return (path ?? string.Empty).Split(Separator).Length;
    }

    /// <summary>The path's final segment, the node's display name.</summary>
    public static string LastSegment(string path)
    {
        string[] segments = (path ?? string.Empty).Split(Separator);
        // Split never returns an empty array, so the zero-length branch is never taken; empty
        // input yields an empty name.
        return segments.Length == 0 ? string.Empty : segments[^1];
    }

    /// <summary>
    /// Escapes LIKE wildcards in free text so a path containing % or _
    /// reads literally under the prefix query.
    /// </summary>
    private static string Escape(string value)
    {
        // The backslash is escaped first; doing it later would double the backslashes added for %
        // and _.
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
    }
}

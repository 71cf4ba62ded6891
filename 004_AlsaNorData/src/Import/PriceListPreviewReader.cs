using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Import;
using AlsaNor.Core.Text;
using AlsaNor.Data.Search;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Import;

/// <summary>
/// Matches a parsed price-list grid against the live catalogue and decides what to do
/// with each line — read-only, no transaction, no write (§20).
/// </summary>
public sealed class PriceListPreviewReader
{
    /// <summary>Candidates listed per row for the operator's confirmation.</summary>
    internal const int CandidateLimit = 3;

    /// <summary>Reads one application setting by its key.</summary>
    internal const string ThresholdSql =
        "SELECT setting_value FROM app_settings WHERE setting_key = @key;";

    private readonly ItemSearchService _search;
    private readonly IMainDbConnectionSource _connections;

    /// <summary>
    /// The item search ranks candidates for each row; the connection source opens the
    /// read-only connection the threshold is read through.
    /// </summary>
    public PriceListPreviewReader(ItemSearchService search, IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(connections);
        _search = search;
        _connections = connections;
    }

    /// <summary>
    /// Every row resolved, in the order the rows arrived, so the operator's grid and
    /// the plan line up by eye. The suspect threshold is read from
    /// <c>import.price_jump_warn_percent</c>.
    /// </summary>
    public async Task<ImportPlan> PreviewAsync(
        ImportSheet sheet,
        string sourceLabel,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var columns = PriceListColumnMap.For(sheet.Header);
        // A header the column map rejects aborts the whole preview before any row is searched.
        if (columns.ComplaintAr is { } complaint)
            throw new ArgumentException(complaint, nameof(sheet));

        // The threshold is read once per preview, so every row is judged against the same
        // percentage.
        var suspectPercent = await ReadSuspectPercentAsync(cancellationToken).ConfigureAwait(false);

        var lines = new List<ImportPlanLine>(sheet.Rows.Count);
        for (var i = 0; i < sheet.Rows.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var line = sheet.Rows[i];
            var name = ImportSheet.Cell(line, columns.Name);
            // A missing code column is signalled by a negative index, so the code falls back to
            // empty rather than reading out of range.
            var code = columns.Code >= 0 ? ImportSheet.Cell(line, columns.Code) : string.Empty;

            var priceText = ImportSheet.Cell(line, columns.Price);
            // An unparsable price leaves the new price null instead of failing the preview; the
            // raw text still goes to the planner so the row can explain itself.
            var newMilli = MoneyEntry.TryParseWholeDinars(priceText, out var dinars)
                ? dinars
                : (long?)null;

            var candidates = await CandidatesAsync(name, cancellationToken).ConfigureAwait(false);
            // Line numbers start at 2 because the header takes the first sheet row; row index 0 is
            // sheet line 2, which keeps the plan aligned with what the operator sees.
            lines.Add(PriceImportPlanner.Decide(
                lineNumber: i + 2, name, code, newMilli, priceText, candidates, suspectPercent));
        }

        return new ImportPlan(sourceLabel ?? string.Empty, Deduplicate(lines));
    }

    /// <summary>
    /// Keeps the first line per catalogue item and skips the later ones, named. Unmatched
    /// lines have no item to key on, so they are deduplicated by their normalized name.
    /// </summary>
    private static IReadOnlyList<ImportPlanLine> Deduplicate(IReadOnlyList<ImportPlanLine> lines)
    {
        // Matched lines are keyed by catalogue item, so two differently spelled rows that resolve
        // to the same medicine still collide here; the value is the first line's number, quoted in
        // the skip reason.
        var claimed = new Dictionary<Guid, int>();
        var decided = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<ImportPlanLine>(lines.Count);
        foreach (var line in lines)
        {
            // Only unmatched lines are deduplicated by name; any other verdict without an item
            // passes through untouched, even when its name repeats.
            if (line.ItemId is not { } itemId)
            {
                if (line.Verdict != ImportLineVerdict.New) { result.Add(line); continue; }
                var key = ArabicTextNormalizer.Normalize(line.SourceName);
                // A name that normalizes to nothing has no usable key, so the line is kept rather
                // than letting every blank row collapse into the first.
                if (key.Length == 0) { result.Add(line); continue; }
                if (decided.TryGetValue(key, out var firstLine))
                    result.Add(line with
                    {
                        Verdict = ImportLineVerdict.Skip,
                        OldPriceMilli = 0, NewPriceMilli = 0, ChangeBp = 0, IsSuspect = false,
                        ReasonAr = FormattableString.Invariant(
                            $"«{line.SourceName}» مذكور في سطر سابق ({firstLine}) — هذا السطر متروك، وإلّا أُنشئ صنفان لدواءٍ واحد.")
                    });
                else
                {
                    decided[key] = line.LineNumber;
                    result.Add(line);
                }
                continue;
            }
            // Later duplicates lose their item id as well as their prices, so nothing downstream
            // can apply a second price to the same medicine.
            if (claimed.TryGetValue(itemId, out var winner))
                result.Add(line with
                {
                    ItemId = null,
                    Verdict = ImportLineVerdict.Skip,
                    OldPriceMilli = 0, NewPriceMilli = 0, ChangeBp = 0, IsSuspect = false,
                    ReasonAr = FormattableString.Invariant(
                        $"«{line.MatchedNameAr}» مذكور في سطر سابق ({winner}) — هذا السطر متروك.")
                });
            else
            {
                claimed[itemId] = line.LineNumber;
                result.Add(line);
            }
        }
        return result;
    }

    private async Task<IReadOnlyList<ImportCandidate>> CandidatesAsync(
        string name, CancellationToken cancellationToken)
    {
        // Blank names yield no candidates without querying the search.
        if (string.IsNullOrWhiteSpace(name)) return [];

        var outcome = await _search.SearchAsync(name, CandidateLimit, cancellationToken)
            .ConfigureAwait(false);

        var candidates = new List<ImportCandidate>(outcome.Items.Count);
        // Results without a match layer are dropped, so a row may end up with fewer than three
        // candidates, or none.
        foreach (var item in outcome.Items)
            if (item.Layer is { } layer)
                candidates.Add(new ImportCandidate(
                    item.Card.ItemId, item.Card.NameAr, layer, item.Card.PackSalePriceMilli));
        return candidates;
    }

    /// <summary>
    /// One connection for one read, disposed at once (§7.7.4). A missing, unreadable or
    /// negative setting falls back to 100.
    /// </summary>
    private async Task<int> ReadSuspectPercentAsync(CancellationToken cancellationToken)
    {
        var connection = _connections.OpenRead();
        // Both the connection and the command are disposed on leaving the method, so no connection
        // outlives this single read.
        await using var connectionScope = connection.ConfigureAwait(false);
        var command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = ThresholdSql;
        command.Parameters.AddWithValue("@key", "import.price_jump_warn_percent");
        var raw = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Only a string value is accepted; a null from a missing row, a non-numeric text or a
        // negative number all give 100, while zero is kept as a valid threshold.
        return raw is string text
               && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent)
               && percent >= 0
            ? percent
            : 100;
    }
}

using AlsaNor.Core.Text;

namespace AlsaNor.Core.Search;

/// <summary>
/// One searchable item.
/// </summary>
public sealed record SearchCandidate(
    Guid ItemId,
    string DisplayNameAr,
    IReadOnlyList<string> Terms,
    bool InStock = false,
    long SalesRank = 0);

/// <summary>One ranked item.</summary>
public sealed record SearchMatch(
    Guid ItemId,
    string DisplayNameAr,
    string MatchedTerm,
    SearchLayer Layer,
    int Distance,
    bool InStock,
    long SalesRank);

/// <summary>
/// Thresholds for the search and the LASA guard, in one place, so changing a
/// threshold is visible.
/// </summary>
public static class SearchPolicy
{
    /// <summary>Shorter queries get no approximate matching.</summary>
    public const int MinLengthForApproximate = 4;

    /// <summary>A sound key shorter than this cannot be retrieved cheaply.</summary>
    public const int MinSoundKeyLength = 2;

    /// <summary>The trigram width, shared with the SQL retrieval.</summary>
    public const int TrigramWidth = 3;

    /// <summary>
    /// Cap on what one retrieval query may return — keeps a one-letter query
    /// from dragging half the catalog up.
    /// </summary>
    public const int TrigramRetrievalCap = 200;

    /// <summary>The fuzzy distance ceiling for a query of this length.</summary>
    public static int FuzzyCeilingFor(int queryLength)
        => queryLength < 8 ? 1 : 2;

    /// <summary>The sound key to retrieve on — empty when it is too short to use.</summary>
    public static string SoundKeyForRetrieval(string normalizedQuery)
    {
        // A null query throws here, unlike Rank, which passes the raw query straight to the
        // normalizer.
        ArgumentNullException.ThrowIfNull(normalizedQuery);

        // Short queries get no sound key, matching the rule in Rank that approximate layers start
        // at MinLengthForApproximate letters.
        if (normalizedQuery.Length < MinLengthForApproximate)
        {
            return string.Empty;
        }

        var key = ArabicSoundMap.SoundKey(normalizedQuery);

        // A key that collapses to fewer than MinSoundKeyLength symbols becomes empty, and callers
        // treat empty as "skip phonetic retrieval".
        return key.Length >= MinSoundKeyLength ? key : string.Empty;
    }

    /// <summary>
    /// Word lengths a fuzzy match may have. Nothing outside this window can be
    /// within the distance ceiling.
    /// </summary>
    public static (int Minimum, int Maximum) FuzzyLengthWindow(int queryLength)
    {
        // Example: a query of 8 letters has ceiling 2, so the window is (6, 10). A 3-letter query
        // gives (2, 4).
        var ceiling = FuzzyCeilingFor(queryLength);

        // The minimum can reach zero or below for tiny lengths. Callers that filter on it get no
        // lower bound in effect.
        return (queryLength - ceiling, queryLength + ceiling);
    }

    /// <summary>
    /// Trigram fuzzy retrieval by overlap cannot see a transposed pair: swapping two
    /// letters damages <i>two</i> trigram windows, so a one-edit query like
    /// <c>متفوفين</c> shares few trigrams with <c>متوفرين</c> and may get no
    /// candidate at all. The query is therefore split into contiguous pieces;
    /// within the distance ceiling at least one piece survives untouched, so
    /// retrieving on the pieces still finds the name.
    /// </summary>
    public static IReadOnlyList<string> FuzzyRetrievalPieces(string normalizedQuery)
    {
        ArgumentNullException.ThrowIfNull(normalizedQuery);

        // Below four letters there are no pieces. The caller then does no piece-based fuzzy
        // retrieval.
        if (normalizedQuery.Length < MinLengthForApproximate)
        {
            return [];
        }

        // One piece more than the ceiling: that many edits can damage at most
        // that many pieces, so one stays intact. Each piece must keep at least
        // three letters to be usable for trigram retrieval.
        var pieces = Math.Min(FuzzyCeilingFor(normalizedQuery.Length) + 1, normalizedQuery.Length / 3);

        // Example: 4 or 5 letters gives min(2, 1) = 1 piece, so nothing is returned. 7 letters
        // gives min(2, 2) = 2 pieces. 9 letters gives min(3, 3) = 3 pieces.
        if (pieces < 2)
        {
            return [];
        }

        // Integer division. Any remainder goes to the last piece.
        var width = normalizedQuery.Length / pieces;
        var result = new List<string>(pieces);
        var start = 0;

        for (var i = 0; i < pieces; i++)
        {
            // Example: 7 letters in 2 pieces gives a width of 3 and lengths 3 and 4. The pieces
            // always cover the whole query with no overlap.
            var length = i == pieces - 1 ? normalizedQuery.Length - start : width;
            result.Add(normalizedQuery[start..(start + length)]);
            start += length;
        }

        return result;
    }
}

/// <summary>
/// The Layer 3 engine: one ranking of a query against a set of items. Pure —
/// the candidates are loaded by the caller, the tests feed them in.
/// </summary>
public static class ItemSearchEngine
{
    /// <summary>
    /// Ranks the candidates against the query. An item appears once, on its
    /// best layer: exact beats prefix beats contains beats fuzzy beats
    /// phonetic. Ties are broken by availability, then sales rank, then
    /// distance, then name.
    /// </summary>
    public static IReadOnlyList<SearchMatch> Rank(
        string query,
        IEnumerable<SearchCandidate> candidates,
        int limit = 20)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // A limit below one throws rather than returning an empty list.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        var normalized = ArabicTextNormalizer.Normalize(query);

        // An empty or all-ignorable query matches nothing instead of prefix-matching every term.
        if (normalized.Length == 0)
        {
            return [];
        }

        // Computed once per query rather than once per term. Best only consults it for queries of
        // four or more letters.
        var querySound = ArabicSoundMap.SoundKey(normalized);
        var matches = new List<SearchMatch>();

        foreach (var candidate in candidates)
        {
            var best = Best(candidate, normalized, querySound);

            if (best is not null)
            {
                matches.Add(best);
            }
        }

        // Sorting by Layer relies on the enum's numeric order, Exact lowest. The ItemId key makes
        // the order total, so equal names still rank deterministically.
        return matches
            .OrderBy(m => m.Layer)
            .ThenByDescending(m => m.InStock)
            .ThenByDescending(m => m.SalesRank)
            .ThenBy(m => m.Distance)
            .ThenBy(m => m.DisplayNameAr, StringComparer.Ordinal)
            .ThenBy(m => m.ItemId)
            .Take(limit)
            .ToArray();
    }

    /// <summary>An item's best match over its terms, or null when none matched.</summary>
    private static SearchMatch? Best(SearchCandidate candidate, string query, string querySound)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        SearchMatch? best = null;

        // Each term is tested in turn, and only the best match per item survives. An item
        // therefore contributes at most one SearchMatch.
        foreach (var raw in candidate.Terms)
        {
            var term = ArabicTextNormalizer.Normalize(raw);

            // Terms that normalize to nothing are skipped so they cannot equal or contain an empty
            // query.
            if (term.Length == 0)
            {
                continue;
            }

            // The branches run cheapest and strongest first. Exact, prefix and contains apply at
            // any query length, while fuzzy and phonetic need MinLengthForApproximate letters.
            SearchMatch? found = null;

            if (string.Equals(term, query, StringComparison.Ordinal))
            {
                found = Match(candidate, raw, SearchLayer.Exact, 0);
            }
            else if (term.StartsWith(query, StringComparison.Ordinal))
            {
                // For prefix and contains, Distance is the number of extra letters in the term. A
                // shorter completion therefore ranks ahead.
                found = Match(candidate, raw, SearchLayer.StartsWith, term.Length - query.Length);
            }
            else if (term.Contains(query, StringComparison.Ordinal))
            {
                found = Match(candidate, raw, SearchLayer.Contains, term.Length - query.Length);
            }
            else if (query.Length >= SearchPolicy.MinLengthForApproximate)
            {
                var ceiling = SearchPolicy.FuzzyCeilingFor(query.Length);
                // A negative result means the term is farther than the ceiling.
                var distance = EditDistance.Within(query, term, ceiling);

                if (distance >= 0)
                {
                    found = Match(candidate, raw, SearchLayer.Fuzzy, distance);
                }
                else if (querySound.Length > 0
                         && string.Equals(
                             ArabicSoundMap.SoundKey(term),
                             querySound,
                             StringComparison.Ordinal))
                {
                    // Phonetic distance is just the length difference, not an edit count.
                    found = Match(candidate, raw, SearchLayer.Phonetic, Math.Abs(term.Length - query.Length));
                }
            }

            // If the layer and distance are equal, the earlier term is kept, since Better requires
            // strict improvement.
            if (found is not null && (best is null || Better(found, best)))
            {
                best = found;
            }
        }

        return best;
    }

    private static SearchMatch Match(SearchCandidate candidate, string term, SearchLayer layer, int distance)
        => new(candidate.ItemId, candidate.DisplayNameAr, term, layer, distance, candidate.InStock, candidate.SalesRank);

    private static bool Better(SearchMatch a, SearchMatch b)
        => a.Layer == b.Layer ? a.Distance < b.Distance : a.Layer < b.Layer;
}

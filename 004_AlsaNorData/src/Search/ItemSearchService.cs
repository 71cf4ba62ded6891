using AlsaNor.Core.Search;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Data.Search;

/// <summary>
/// The one surface the picker reads: the merged, layer-ranked result list plus the LASA verdict for
/// it, and the evidence hook for a chosen row.
/// </summary>
public sealed class ItemSearchService
{
    private readonly ItemStore _items;
    private readonly SearchTermStore _terms;

    public ItemSearchService(ItemStore items, SearchTermStore terms)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(terms);

        _items = items;
        _terms = terms;
    }

    /// <summary>
    /// The ranked, LASA-guarded result for <paramref name="query"/>. Catalogue rows the ranker did
    /// not place follow the ranked rows without a layer. A blank query returns the empty outcome.
    /// </summary>
    public async Task<ItemSearchOutcome> SearchAsync(
        string query,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // A limit below 1 throws before the blank-query check, so even a blank query with limit 0
        // fails.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        if (string.IsNullOrWhiteSpace(query))
        {
            return ItemSearchOutcome.Empty;
        }

        // The catalogue name lane is read first, then the synonym lane, before the one in-memory merge.
        var literal = await _items.SearchAsync(query, limit, cancellationToken).ConfigureAwait(false);
        var synonyms = await _terms.ReadCandidatesAsync(query, limit, cancellationToken).ConfigureAwait(false);

        var cards = new Dictionary<Guid, ItemCard>();
        foreach (var card in literal)
        {
            cards[card.ItemId] = card;
        }

        var pool = new List<SearchCandidate>(literal.Count + synonyms.Count);
        foreach (var synonym in synonyms)
        {
            // A synonym can name an item the name lane's page slice did not return (a substitute
            // deep in the alphabet); hydrate its card rather than invent one.
            if (!cards.TryGetValue(synonym.ItemId, out var card))
            {
                card = await _items.ReadAsync(synonym.ItemId, cancellationToken).ConfigureAwait(false);
                if (card is null)
                {
                    // A synonym whose item no longer has a card is dropped instead of reaching the
                    // ranker with no card to show.
                    continue;
                }

                cards[synonym.ItemId] = card;
            }

            pool.Add(synonym with { Terms = WithCardNames(synonym.Terms, card) });
        }

        foreach (var card in literal)
        {
            // A name-lane row that also came back as a synonym is skipped here, since its synonym
            // candidate already carries the card name and SKU as terms.
            if (!SynonymPoolHolds(synonyms, card.ItemId))
            {
                // A name-lane-only candidate enters the pool with just its name and SKU as terms,
                // false and 0 for its last two fields.
                pool.Add(new SearchCandidate(card.ItemId, card.NameAr, WithCardNames(Array.Empty<string>(), card), false, 0));
            }
        }

        var matches = ItemSearchEngine.Rank(query, pool, limit);
        var verdict = LasaGuard.Evaluate(matches);

        // Ranked matches lead; catalogue rows the ranker left out are appended unranked.
        var ranked = new List<RankedItem>(pool.Count);
        var shown = new HashSet<Guid>();
        foreach (var match in matches)
        {
            // Every ranked ItemId has a card in the dictionary, because the pool was built only
            // from synonyms whose card was found or from name-lane rows, so this indexer does not
            // miss.
            ranked.Add(new RankedItem(cards[match.ItemId], match.Layer, match.MatchedTerm, match.Distance, match.InStock));
            shown.Add(match.ItemId);
        }

        foreach (var card in literal)
        {
            // HashSet.Add returns false for an item already placed by the ranker, so each item
            // appears exactly once in the result.
            if (shown.Add(card.ItemId))
            {
                // Unranked rows carry no layer, an empty matched term, int.MaxValue distance and
                // InStock false, so any later sort by distance keeps them after every ranked row.
                ranked.Add(new RankedItem(card, null, string.Empty, int.MaxValue, false));
            }
        }

        return new ItemSearchOutcome(ranked, verdict);
    }

    /// <summary>
    /// The post-sale evidence hook: records that <paramref name="typedQuery"/> falls to
    /// <paramref name="chosenItemId"/>.
    /// </summary>
    public Task<bool> RecordChoiceAsync(
        string typedQuery,
        Guid chosenItemId,
        CancellationToken cancellationToken = default)
        => _terms.RecordChoiceAsync(typedQuery, chosenItemId, cancellationToken);

    /// <summary>
    /// The item's catalogue name and SKU are terms of their own — a synonym-bearing item must never
    /// lose its name lane to its synonyms.
    /// </summary>
    private static IReadOnlyList<string> WithCardNames(IReadOnlyList<string> terms, ItemCard card)
    {
        var names = new List<string>(terms.Count + 2);
        names.AddRange(terms);
        // Ordinal comparison means a name differing only in case or normalization is kept as a
        // separate term.
        if (!names.Contains(card.NameAr, StringComparer.Ordinal))
        {
            names.Add(card.NameAr);
        }

        // An empty SKU is never added as a term.
        if (card.Sku.Length > 0 && !names.Contains(card.Sku, StringComparer.Ordinal))
        {
            names.Add(card.Sku);
        }

        return names;
    }

    private static bool SynonymPoolHolds(IReadOnlyList<SearchCandidate> synonyms, Guid itemId)
    {
        foreach (var candidate in synonyms)
        {
            if (candidate.ItemId == itemId)
            {
                return true;
            }
        }

        return false;
    }
}

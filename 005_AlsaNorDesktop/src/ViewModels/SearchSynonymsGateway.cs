/*
 * Adapts the item store and the search-term store to the synonym gateway interface. Each call
 * passes straight through with its arguments and cancellation token. Adding a term is the one call
 * that supplies a value of its own: it stamps every added term as a manual entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Core.Search;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The synonym library backed by the database: item search to pick from, and the synonym store
/// to read, add and retire.
/// </summary>
public sealed class SearchSynonymsGateway : ISearchSynonymsGateway
{
    private readonly SearchTermStore _terms;
    private readonly ItemStore _items;

    public SearchSynonymsGateway(SearchTermStore terms, ItemStore items)
    {
        ArgumentNullException.ThrowIfNull(terms);
        ArgumentNullException.ThrowIfNull(items);
        _terms = terms;
        _items = items;
    }

    /// <summary>
    /// The default of twelve matches is the same limit the synonyms view passes explicitly.
    /// </summary>
    public Task<IReadOnlyList<ItemCard>> SearchItemsAsync(string query, int limit = 12, CancellationToken cancellationToken = default)
        => _items.SearchAsync(query, limit, cancellationToken);

    public Task<IReadOnlyList<ItemSearchTerm>> ReadTermsAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _terms.ReadTermsAsync(itemId, cancellationToken);

    /// <summary>
    /// Terms added here are marked Manual, which keeps them apart from the Learned rows that the
    /// view counts separately.
    /// </summary>
    public Task AddTermAsync(Guid itemId, string term, string kind, CancellationToken cancellationToken = default)
        => _terms.AddTermAsync(itemId, term, kind, SearchTermSource.Manual, cancellationToken);

    public Task<bool> RetireTermAsync(Guid termId, CancellationToken cancellationToken = default)
        => _terms.RetireTermAsync(termId, cancellationToken);
}

using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The synonym surface's reads and writes — the SQL stays in the data seam.</summary>
public interface ISearchSynonymsGateway
{
    /// <summary>Full-text search over the item's names, barcodes and synonym phrases, in the same
    /// order point of sale and receiving use, so a synonym added here is found at the counter.
    /// Every word is a prefix clause; a blank query is ignored.</summary>
    Task<IReadOnlyList<ItemCard>> SearchItemsAsync(string query, int limit = 12,
        CancellationToken cancellationToken = default);

    /// <summary>The item's search terms — barcodes first, then typed terms, active only.</summary>
    Task<IReadOnlyList<ItemSearchTerm>> ReadTermsAsync(Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>Records a synonym — one item ledger append.</summary>
    Task AddTermAsync(Guid itemId, string term, string kind, CancellationToken cancellationToken = default);

    /// <summary>Retires a phrase; false when unknown or already retired.</summary>
    Task<bool> RetireTermAsync(Guid termId, CancellationToken cancellationToken = default);
}

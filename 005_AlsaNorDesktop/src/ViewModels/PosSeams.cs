using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Which stage the customer display shows. <see cref="Idle"/> is the no-sale state.
/// </summary>
public enum CustomerDisplayStage { Idle, Sale, Payment }

/// <summary>
/// The POS's outbound seam onto the item catalogue.
/// </summary>
public interface IPosCatalogue
{
    /// <summary>
    /// Looks up an item by its barcode. Returns null when no item carries it.
    /// </summary>
    Task<AlsaNor.Data.Inventory.ItemCard> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);

    /// <summary>Looks up an item by its GTIN.</summary>
    Task<AlsaNor.Data.Inventory.ItemCard> FindByGtinAsync(string gtin, CancellationToken cancellationToken = default);

    /// <summary>
    /// The limit caps how many items come back.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Inventory.ItemCard>> SearchAsync(string query, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// A ranked search, with its trail behind <see cref="AlsaNor.Data.Search.ItemSearchOutcome.Causes"/> so the screen explains an empty set.
    /// </summary>
    Task<AlsaNor.Data.Search.ItemSearchOutcome> SearchRankedAsync(string query, int limit, CancellationToken cancellationToken = default);

    /// <summary>Records which item the cashier picked for a typed query.</summary>
    Task<bool> RecordSearchChoiceAsync(string typedQuery, Guid chosenItemId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one item by its id.
    /// </summary>
    Task<AlsaNor.Data.Inventory.ItemCard> ReadAsync(Guid itemId, CancellationToken cancellationToken = default);
}


/// <summary>
/// The POS customer lookup — search, read and create customers.
/// </summary>
public interface IPosCustomerDirectory
{
    /// <summary>
    /// Reads one customer by id.
    /// </summary>
    Task<AlsaNor.Data.Sales.CustomerListing> ReadAsync(Guid customerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The credit limit is in minor currency units; null gives no set limit.
    /// </summary>
    Task<Guid> CreateAsync(string fullName, string phone, bool isCreditAllowed, long? creditLimitMinor, CancellationToken cancellationToken = default);
    /// <summary>
    /// The limit caps the number of matches.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Sales.CustomerListing>> SearchAsync(string query, int limit, CancellationToken cancellationToken = default);
}

/// <summary>
/// The till's save-the-sale-for-later store.
/// </summary>
public interface IPosDraftStore
{
    /// <summary>
    /// The label, line count and customer are stored beside the JSON payload so held carts can be
    /// listed without parsing each payload.
    /// </summary>
    Task SaveAsync(Guid draftId, Guid appUserId, Guid? customerId,
                   AlsaNor.Data.Sales.SaleDraftState state, string label,
                   string payloadJson, int lineCount,
                   CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads the full stored draft, payload included.
    /// </summary>
    Task<AlsaNor.Data.Sales.StoredSaleDraft> ReadAsync(Guid draftId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Finds the active draft of one user.
    /// </summary>
    Task<AlsaNor.Data.Sales.SaleDraftSummary> FindActiveForAsync(Guid appUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lists summaries of the held carts.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Sales.SaleDraftSummary>> ListHeldAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes a draft once it is finished with.
    /// </summary>
    Task DeleteAsync(Guid draftId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Computes the sale's totals without committing.
/// </summary>
public interface IPosPricePreview
{
    /// <summary>
    /// Draft totals are computed here without committing, so calling it repeatedly as the cart
    /// changes commits nothing.
    /// </summary>
    Task<AlsaNor.Data.Sales.DryRunTotals> PreviewAsync(AlsaNor.Data.Sales.SaleDraft draft, CancellationToken cancellationToken = default);
}

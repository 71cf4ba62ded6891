using AlsaNor.Data.Inventory;
using AlsaNor.Data.Purchasing;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The receiving page's backend seam: creating a skeleton item, receiving a delivery, and reading
/// the supplier list for the selector. An interface rather than the concrete service so the
/// tests can drive the view model against an in-memory fake without spinning up a SQL fixture.
/// </summary>
public interface IReceivingGateway
{
    Task<ItemCard> CreateSkeletonItemAsync(string nameAr, string baseUnitCode, int unitsPerPack,
        string? barcode, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<ReceivingResult> ReceiveAsync(ReceivingRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The receipt the service's own duplicate check will look for — see
    /// <see cref="PurchaseReceivingService.PreviewLikelyDuplicateAsync"/>. Surfaced so the page can
    /// ask once ("looks like you keyed this already — receive anyway?") before the receipt commits,
    /// instead of the service throwing mid-flight without saving a draft.
    /// </summary>
    Task<LikelyDuplicateDelivery> PreviewLikelyDuplicateAsync(ReceivingRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>The active suppliers, shaped for the selector — an id plus the Arabic name shown to the cashier.</summary>
    Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default);
}

/// <summary>The single adapter over the 10A services — the only place that knows their real method names.</summary>
public sealed class ReceivingGateway : IReceivingGateway
{
    private readonly PurchaseReceivingService _receiving;
    private readonly SupplierReader _suppliers;
    private readonly ItemStore _items;

    /// <summary>
    /// All three services are required; a missing one fails here at construction rather than on the
    /// first click.
    /// </summary>
    public ReceivingGateway(PurchaseReceivingService receiving, SupplierReader suppliers, ItemStore items)
    {
        ArgumentNullException.ThrowIfNull(receiving);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(items);
        _receiving = receiving;
        _suppliers = suppliers;
        _items = items;
    }

    public async Task<ItemCard> CreateSkeletonItemAsync(string nameAr, string baseUnitCode, int unitsPerPack,
        string? barcode, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // The store returns only the new id, so the full card is read back to hand the page what
        // the catalogue now holds, barcode and pack size included.
        var itemId = await _items.CreateSkeletonAsync(nameAr, baseUnitCode, unitsPerPack, barcode, actingAppUserId,
            cancellationToken).ConfigureAwait(false);
        // Two separate calls: if this read fails or is cancelled, the skeleton item already
        // exists, and a retry of the whole method would create a second one.
        return await _items.ReadAsync(itemId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passed straight through, so any exception the service raises reaches the page unchanged.
    /// </summary>
    public Task<ReceivingResult> ReceiveAsync(ReceivingRequest request, CancellationToken cancellationToken = default)
        => _receiving.ReceiveAsync(request, cancellationToken);

    /// <summary>
    /// Runs the same check the receipt itself applies, but without committing, so the page can ask
    /// the cashier before calling ReceiveAsync.
    /// </summary>
    public Task<LikelyDuplicateDelivery> PreviewLikelyDuplicateAsync(ReceivingRequest request,
        CancellationToken cancellationToken = default)
        => _receiving.PreviewLikelyDuplicateAsync(request, cancellationToken);

    public Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default)
        => SupplierChoice.ReadActiveAsync(_suppliers, cancellationToken);
}

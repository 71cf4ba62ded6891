using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Settings;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The delivery entry — the pharmacy's single supply path.</summary>
public interface IReceivingGateway
{
    /// <summary>Receives a supplier delivery at the default depot — one document, one transaction.</summary>
    Task<ReceivingResult> ReceiveAsync(ReceivingRequest request, CancellationToken cancellationToken = default);

    /// <summary>Whether the delivery looks like one already received. Advisory only: the
    /// gateway decides, here and at the Save.</summary>
    Task<LikelyDuplicateDelivery> PreviewLikelyDuplicateAsync(ReceivingRequest request, CancellationToken cancellationToken = default);

    /// <summary>The supplier choices.</summary>
    Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default);

    /// <summary>Registers an item that matched neither by barcode nor its bilingual name.</summary>
    Task<ItemCard> CreateSkeletonItemAsync(string nameAr, string baseUnitCode, int unitsPerPack, string barcode,
        Guid actingAppUserId, CancellationToken cancellationToken = default);
}

/// <summary>Supplier registration for the purchasing slice.</summary>
public interface ISupplierCardGateway
{
    /// <summary>
    /// Registers a new supplier and returns its listing, so ReadSuppliersAsync shows it from then
    /// on.
    /// </summary>
    Task<SupplierListing> CreateAsync(NewSupplier supplier, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Every non-retired supplier.</summary>
    Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default);
}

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

/// <summary>The logged-in pharmacy's own identity and its default depot.</summary>
public interface ISettingsGateway
{
    /// <summary>THIS pharmacy's identity as the UI shows it; blank fields surface as the operator's to finish.</summary>
    Task<PharmacyIdentity> ReadIdentityAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves the identity.</summary>
    Task SaveIdentityAsync(PharmacyIdentity identity, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>The pharmacy's operating configuration as the General Settings screen reads it —
    /// one value per configuration key.</summary>
    Task<IReadOnlyDictionary<string, string>> ReadSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves the operating configuration the UI changed.</summary>
    Task SaveSettingsAsync(IReadOnlyDictionary<string, string> values, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Verifies a manager's own stock-PIN — the authorisation read for the approval-
    /// threshold edit.</summary>
    Task<PinVerifyResult> VerifyPinAsync(Guid appUserId, string pin, CancellationToken cancellationToken = default);

    /// <summary>Sets a manager's own stock-PIN.</summary>
    Task SetPinAsync(Guid appUserId, string pin, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>The receipt printer's print-width class, in dots per line.</summary>
    int PrinterDotsPerLine { get; }

    /// <summary>Prints a simple test slip.</summary>
    Task TestPrintAsync(CancellationToken cancellationToken = default);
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

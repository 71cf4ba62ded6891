using AlsaNor.Data.Purchasing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The supplier-return screen's service collaborators — the supplier choices, the posting and
/// the printed document; the window holds no SQL.
/// </summary>
public interface ISupplierReturnGateway
{
    /// <summary>Every non-retired supplier, as the receiving screen's choices.</summary>
    Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Books the picked lines as one supplier document + one ledger movement per line.
    /// Throws <see cref="AlsaNor.Domain.Inventory.InventoryException" /> when the stock can no
    /// longer cover a picked line.
    /// </summary>
    Task<SupplierReturnResult> PostAsync(SupplierReturnRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The supplier document as it left — the supplier's name and each line's item and unit
    /// cost. Reprints read this same document.
    /// </summary>
    Task<PrintedDocument> ComposeAsync(Guid supplierReturnId, CancellationToken cancellationToken = default);
}

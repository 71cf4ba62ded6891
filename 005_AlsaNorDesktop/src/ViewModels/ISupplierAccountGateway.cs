using AlsaNor.Data.Purchasing;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The supplier ledger panel's service collaborators — the supplier list, the derived account
/// reading and the settlement writes; the window holds no SQL.
/// </summary>
public interface ISupplierAccountGateway
{
    /// <summary>The supplier picker's source.</summary>
    Task<IReadOnlyList<SupplierListing>> ListSuppliersAsync(CancellationToken cancellationToken = default);

    /// <summary>The supplier's derived account (receipts − returns − settlements) in one bounded read.</summary>
    Task<SupplierAccount> ReadAccountAsync(Guid supplierId, CancellationToken cancellationToken = default);

    /// <summary>Records the cash handed over to the supplier; the branch's open cash session is
    /// resolved here, at call time, never picked by the operator. Returns the ledger row.</summary>
    Task<RecordedSupplierSettlement> RecordPaymentAsync(SupplierPaymentRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Records the supplier's own settlement discount — never a payment, never an
    /// adjustment of a document.</summary>
    Task<RecordedSupplierSettlement> RecordDiscountAsync(SupplierSettlementDiscountRequest request,
        CancellationToken cancellationToken = default);
}

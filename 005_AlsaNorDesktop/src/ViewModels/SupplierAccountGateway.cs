/*
 * Forwards each supplier-account call unchanged to one of three collaborators. The supplier list
 * goes to the supplier reader, the account read goes to the account reader, and both payments and
 * discounts go to the settlement service. The gateway holds no state of its own beyond those three
 * references, which are set once in the constructor, so its methods need no call order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <inheritdoc cref="ISupplierAccountGateway" />
public sealed class SupplierAccountGateway : ISupplierAccountGateway
{
    /// <summary>
    /// Used only by ListSuppliersAsync, which returns the active suppliers.
    /// </summary>
    private readonly SupplierReader _suppliers;
    /// <summary>
    /// Used only by ReadAccountAsync, keyed by the supplier id.
    /// </summary>
    private readonly SupplierAccountReader _accounts;
    /// <summary>
    /// Both RecordPaymentAsync and RecordDiscountAsync go through this one service.
    /// </summary>
    private readonly SupplierSettlementService _settlements;

    /// <summary>Binds the reader (over a Reading connection) to the handler (over a Writing one).</summary>
    public SupplierAccountGateway(
        SupplierReader suppliers,
        SupplierAccountReader accounts,
        SupplierSettlementService settlements)
    {
        // All three are checked before any is assigned, so a null argument throws
        // ArgumentNullException and no gateway is built with a missing collaborator.
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(settlements);
        _suppliers = suppliers;
        _accounts = accounts;
        _settlements = settlements;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<SupplierListing>> ListSuppliersAsync(CancellationToken cancellationToken = default)
        => _suppliers.ListActiveAsync(cancellationToken);

    /// <inheritdoc />
    public Task<SupplierAccount> ReadAccountAsync(Guid supplierId, CancellationToken cancellationToken = default)
        => _accounts.ReadAsync(supplierId, cancellationToken);

    /// <inheritdoc />
    public Task<RecordedSupplierSettlement> RecordPaymentAsync(
        SupplierPaymentRequest request,
        CancellationToken cancellationToken = default)
        => _settlements.RecordPaymentAsync(request, cancellationToken);

    /// <inheritdoc />
    public Task<RecordedSupplierSettlement> RecordDiscountAsync(
        SupplierSettlementDiscountRequest request,
        CancellationToken cancellationToken = default)
        => _settlements.RecordDiscountAsync(request, cancellationToken);
}

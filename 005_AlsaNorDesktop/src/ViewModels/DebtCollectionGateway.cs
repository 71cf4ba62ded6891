/*
 * Passes each debt-collection call straight to one of three injected services: debtor and
 * statement reads go to the debt reader, collecting and reversing a payment go to the collection
 * service, and receipt composition goes to the receipt composer. The class holds only those three
 * references and returns each callee's task unchanged, so results, exceptions and cancellation
 * come from the callee.
 */
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The production debt-collection seam. The <em>debtor list and the statement share one
/// source</em> (<see cref="CustomerDebtReader"/>), so the two cannot show different balances.
/// </summary>
public sealed class DebtCollectionGateway : IDebtCollectionGateway
{
    public DebtCollectionGateway(
        CustomerDebtCollectionService collections,
        CustomerDebtReader debts,
        CustomerPaymentReceiptComposer receipts)
    {
        // A missing dependency fails here at construction instead of on the first call that would
        // use it.
        ArgumentNullException.ThrowIfNull(collections);
        ArgumentNullException.ThrowIfNull(debts);
        ArgumentNullException.ThrowIfNull(receipts);
        _collections = collections;
        _debts = debts;
        _receipts = receipts;
    }

    private readonly CustomerDebtCollectionService _collections;
    private readonly CustomerDebtReader _debts;
    private readonly CustomerPaymentReceiptComposer _receipts;

    public Task<IReadOnlyList<DebtorRow>> ReadDebtorsAsync(CancellationToken cancellationToken = default) =>
        _debts.ReadDebtorsAsync(cancellationToken);

    public Task<IReadOnlyList<StatementRow>> ReadStatementAsync(Guid customerId, CancellationToken cancellationToken = default) =>
        _debts.ReadStatementAsync(customerId, cancellationToken);

    public Task<DebtPaymentResult> CollectAsync(DebtPaymentRequest request, CancellationToken cancellationToken = default) =>
        _collections.CollectAsync(request, cancellationToken);

    /// <summary>
    /// Reversal takes the id of an existing customer payment, together with the acting user and a
    /// reason.
    /// </summary>
    public Task<DebtPaymentResult> ReverseAsync(Guid customerPaymentId, Guid appUserId, string reason, CancellationToken cancellationToken = default) =>
        _collections.ReverseAsync(customerPaymentId, appUserId, reason, cancellationToken);

    /// <summary>
    /// The receipt is built from a stored customer payment id, so it can be composed again after
    /// the collection.
    /// </summary>
    public Task<PrintedDocument> ComposeAsync(Guid customerPaymentId, CancellationToken cancellationToken = default) =>
        _receipts.ComposeAsync(customerPaymentId, cancellationToken);
}

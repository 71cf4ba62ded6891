/*
 * Maps the gateway interface onto three services. Receipt reprints go to the completion service,
 * reads of recent sales and returnable lines go to the history reader, and return posting goes to
 * the return service. Each method forwards its arguments and cancellation token unchanged and
 * returns the callee's task, so results, exceptions and cancellation come straight from those
 * services.
 */
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Services;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The production gateway: printing goes through <see cref="SaleCompletionService.ReprintAsync"/>;
/// reading and posting go straight through to the history reader and the return service,
/// so here it is wiring only.
/// </summary>
public sealed class SaleHistoryGateway : ISaleHistoryGateway
{
    private readonly SaleHistoryReader _history;
    private readonly SaleReturnService _returns;
    private readonly SaleCompletionService _completion;

    /// <summary>
    /// A null service throws here when the gateway is built, not later on the first call.
    /// </summary>
    public SaleHistoryGateway(
        SaleHistoryReader history, SaleReturnService returns, SaleCompletionService completion)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(completion);
        _history = history;
        _returns = returns;
        _completion = completion;
    }

    public Task<bool> ReprintReceiptAsync(
        Guid saleId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _completion.ReprintAsync(saleId, actingAppUserId, cancellationToken);

    /// <summary>
    /// The limit is not checked or clamped here, so how zero or a negative value is handled is up
    /// to the history reader.
    /// </summary>
    public Task<IReadOnlyList<RecentSaleRow>> ReadRecentAsync(
        int limit, CancellationToken cancellationToken = default)
        => _history.ReadRecentAsync(limit, cancellationToken);

    public Task<IReadOnlyList<ReturnableSaleLine>> ReadReturnableLinesAsync(
        Guid saleId, CancellationToken cancellationToken = default)
        => _history.ReadReturnableLinesAsync(saleId, cancellationToken);

    public Task<SaleReturnResult> ReturnAsync(
        SaleReturnRequest request, CancellationToken cancellationToken = default)
        => _returns.ReturnAsync(request, cancellationToken);
}

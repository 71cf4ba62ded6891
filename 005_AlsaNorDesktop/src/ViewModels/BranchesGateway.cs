/*
 * Gives the desktop view models one `IBranchesGateway` entry point over four data-layer services.
 * Branch calls go to `BranchService`, transfer calls go to `BranchTransferService`, item search
 * goes to `ItemStore` and batch reads go to `ItemBatchStore`. Every member passes its arguments,
 * including the acting user id and cancellation token, straight through and returns the service's
 * task without awaiting it. So results, exceptions and cancellation reach the caller unchanged.
 * The class keeps no state of its own beyond the four service references it receives at
 * construction.
 */
using AlsaNor.Data.Branches;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

public sealed class BranchesGateway : IBranchesGateway
{
    /// <summary>
    /// Passed as the limit argument on every item search. Changing it changes how many matches are
    /// requested from `ItemStore`.
    /// </summary>
    private const int SearchLimit = 20;

    private readonly BranchService _branches;
    private readonly BranchTransferService _transfers;
    private readonly ItemBatchStore _batches;
    private readonly ItemStore _items;

    public BranchesGateway(
        BranchService branches,
        BranchTransferService transfers,
        ItemBatchStore batches,
        ItemStore items)
    {
        // The checks run before any field is set, so a missing service fails when the gateway is
        // built rather than on its first call.
        ArgumentNullException.ThrowIfNull(branches);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(items);
        _branches = branches;
        _transfers = transfers;
        _batches = batches;
        _items = items;
    }

    public Task<IReadOnlyList<BranchListing>> ListAsync(CancellationToken cancellationToken = default)
        => _branches.ListAsync(cancellationToken);

    public Task<Guid> CreateAsync(
        string branchCode,
        string nameAr,
        string phone,
        string address,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
        => _branches.CreateAsync(branchCode, nameAr, phone, address, actingAppUserId, cancellationToken);

    /// <summary>
    /// Approve, switch-active, hide and unhide take only the branch id and the acting user. Any
    /// rule about which states allow them sits in `BranchService`.
    /// </summary>
    public Task ApproveAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _branches.ApproveAsync(branchId, actingAppUserId, cancellationToken);

    public Task SwitchActiveAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _branches.SwitchActiveAsync(branchId, actingAppUserId, cancellationToken);

    public Task HideAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _branches.HideAsync(branchId, actingAppUserId, cancellationToken);

    public Task UnhideAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _branches.UnhideAsync(branchId, actingAppUserId, cancellationToken);

    /// <summary>
    /// Maps onto `RepairActiveBranchAsync` and takes no branch id. The service works out which
    /// branch to repair and reports the result as a `BranchRepairOutcome`.
    /// </summary>
    public Task<BranchRepairOutcome> RepairAsync(Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _branches.RepairActiveBranchAsync(actingAppUserId, cancellationToken);

    public Task<IReadOnlyList<BranchTransferListing>> ListTransfersAsync(CancellationToken cancellationToken = default)
        => _transfers.ListAsync(cancellationToken);

    /// <summary>
    /// The query string goes through untouched, so trimming or empty-query handling belongs to
    /// `ItemStore`.
    /// </summary>
    public Task<IReadOnlyList<ItemCard>> SearchItemsAsync(string query, CancellationToken cancellationToken = default)
        => _items.SearchAsync(query, SearchLimit, cancellationToken);

    public Task<IReadOnlyList<CorrectableBatch>> ReadBatchesAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _batches.ReadCorrectableBatchesAsync(itemId, cancellationToken);

    /// <summary>
    /// The line list and notes are forwarded with no checks here. Validation of empty lists or
    /// quantities happens in `BranchTransferService`, if anywhere.
    /// </summary>
    public Task<SentBranchTransfer> SendAsync(
        Guid toBranchId,
        IReadOnlyList<BranchTransferLineRequest> lines,
        string notes,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
        => _transfers.SendAsync(toBranchId, lines, notes, actingAppUserId, cancellationToken);

    public Task ReceiveAsync(Guid transferId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _transfers.ReceiveAsync(transferId, actingAppUserId, cancellationToken);

    public Task CancelAsync(Guid transferId, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _transfers.CancelAsync(transferId, actingAppUserId, cancellationToken);
}

using AlsaNor.Data.Inventory;
using AlsaNor.Data.Settings;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The stock-count screen's session, the count tile's feed and the approval
/// thresholds.</summary>
public interface IStockCountGateway
{
    /// <summary>Opens a count session.</summary>
    Task<Guid> OpenAsync(string scopeType, Guid? scopeRefId, string scopeLocationCode, bool blind,
        Guid appUserId, CancellationToken cancellationToken = default);

    /// <summary>The session's counted lines, each with its row id, so re-keying the <b>SAME ROW</b>
    /// updates it rather than adding a second.</summary>
    Task<IReadOnlyList<StockCountLine>> ReadLinesAsync(Guid sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>The pharmacy's APPROVAL THRESHOLDS — read for SHOWING ahead of posting.</summary>
    Task<ApprovalThresholds> ReadApprovalThresholdsAsync(CancellationToken cancellationToken = default);

    /// <summary>The due items for the count tile.</summary>
    Task<IReadOnlyList<StockCountDue>> ReadDueAsync(int take, CancellationToken cancellationToken = default);

    /// <summary>Records a count for a batch. Re-keying an already-counted row updates its qty —
    /// the session's latest count of a place and batch wins.</summary>
    Task RecordCountAsync(Guid sessionId, Guid itemBatchId, long countedQtyBase, Guid appUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Counts by the item's batch number rather than its barcode — resolves the
    /// matching batch and records the count against it.
    /// Throws <see cref="AlsaNor.Domain.Inventory.InventoryException" /> with its named code
    /// when NO batch number matches.</summary>
    Task<int> RecordLotCountAsync(Guid sessionId, Guid itemId, string batchNo, long countedQtyBase,
        Guid appUserId, CancellationToken cancellationToken = default);

    /// <summary>Posts the session's variances — shortage as reasoned SHRINKAGE, overage as
    /// RECEIVING; a true match books zero. <paramref name="shortageApprovalThreshold" /> is the
    /// approval tier: below it posts at once; at or above it the desktop asks for manager
    /// authentication first, and <paramref name="approvedByUserId" /> names the approving user.
    /// Throws <see cref="AlsaNor.Domain.Inventory.InventoryException" /> with its named code.</summary>
    Task<StockCountPostResult> PostAsync(Guid sessionId, Guid appUserId, long? shortageApprovalThreshold,
        Guid? approvedByUserId, CancellationToken cancellationToken = default);

    /// <summary>Cancels the counting-state session with no ledger effect.
    /// Throws <see cref="AlsaNor.Domain.Inventory.InventoryException" /> with its named code.</summary>
    Task<StockCountCancelResult> CancelAsync(Guid sessionId, Guid appUserId, string reasonAr,
        Guid? approvedByUserId, CancellationToken cancellationToken = default);
}

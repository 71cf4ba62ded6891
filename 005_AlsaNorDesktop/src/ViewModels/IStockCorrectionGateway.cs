using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Batch-correction's service collaborators — the rows to pick, and the
/// reasoned movement to record.</summary>
public interface IStockCorrectionGateway
{
    /// <summary>The batches a correction may target for the item.</summary>
    Task<IReadOnlyList<CorrectableBatch>> ReadBatchesAsync(Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>Books the correction as a reasoned <c>CORRECTION</c> movement; returns its id.</summary>
    Task<Guid> CorrectAsync(StockCorrectionRequest request, CancellationToken cancellationToken = default);
}

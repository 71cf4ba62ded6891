/*
 * Holds two injected inventory services and forwards each call to one of them, adding no logic of
 * its own. The constructor rejects a null service, so both methods always have a target.
 */
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Passes correctable-batch reads and stock corrections through to the inventory data services.
/// </summary>
public sealed class StockCorrectionGateway : IStockCorrectionGateway
{
    private readonly StockCorrectionService _corrections;
    private readonly ItemBatchStore _batches;

    public StockCorrectionGateway(StockCorrectionService corrections, ItemBatchStore batches)
    {
        ArgumentNullException.ThrowIfNull(corrections);
        ArgumentNullException.ThrowIfNull(batches);
        _corrections = corrections;
        _batches = batches;
    }

    /// <summary>
    /// The item id and cancellation token go to the batch store unchanged, and its list comes back
    /// as returned.
    /// </summary>
    public Task<IReadOnlyList<CorrectableBatch>> ReadBatchesAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _batches.ReadCorrectableBatchesAsync(itemId, cancellationToken);

    /// <summary>
    /// The Guid the correction service produces is returned as-is.
    /// </summary>
    public Task<Guid> CorrectAsync(StockCorrectionRequest request, CancellationToken cancellationToken = default)
        => _corrections.CorrectAsync(request, cancellationToken);
}

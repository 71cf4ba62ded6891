/*
 * Maps write-off requests, document composition, item reads and correctable-batch reads one-to-one
 * onto four injected services, and holds no state beyond them. Each method passes its arguments
 * and cancellation token through unchanged and returns the service's task as is. Any exception or
 * cancellation from a service therefore reaches the caller directly.
 */
using AlsaNor.Data.Inventory;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The real wiring onto the data and printing services.</summary>
public sealed class StockWriteOffGateway : IStockWriteOffGateway
{
    private readonly StockWriteOffService _writeOffs;
    private readonly ItemBatchStore _batches;
    private readonly ItemStore _items;
    private readonly StockWriteOffDocumentComposer _documents;

    public StockWriteOffGateway(
        StockWriteOffService writeOffs,
        ItemBatchStore batches,
        ItemStore items,
        StockWriteOffDocumentComposer documents)
    {
        // All four dependencies are checked before any is stored, so a null one throws here rather
        // than when its method is first called.
        ArgumentNullException.ThrowIfNull(writeOffs);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(documents);
        _writeOffs = writeOffs;
        _batches = batches;
        _items = items;
        _documents = documents;
    }

    /// <inheritdoc/>
    public Task<RecordedWriteOff> WriteOffAsync(StockWriteOffRequest request, CancellationToken cancellationToken = default)
        => _writeOffs.WriteOffAsync(request, cancellationToken);

    /// <inheritdoc/>
    public Task<PrintedDocument> ComposeAsync(Guid movementId, CancellationToken cancellationToken = default)
        => _documents.ComposeAsync(movementId, cancellationToken);

    /// <inheritdoc/>
    public Task<ItemCard> ReadItemAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _items.ReadAsync(itemId, cancellationToken);

    /// <inheritdoc/>
    public Task<IReadOnlyList<CorrectableBatch>> ReadBatchesAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _batches.ReadCorrectableBatchesAsync(itemId, cancellationToken);
}

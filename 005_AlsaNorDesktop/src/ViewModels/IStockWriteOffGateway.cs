using AlsaNor.Data.Inventory;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The write-off's service collaborators — every data read the window needs; the window holds
/// no SQL.
/// </summary>
public interface IStockWriteOffGateway
{
    /// <summary>The item's <b>on-hand</b> batches to write off from.</summary>
    Task<IReadOnlyList<CorrectableBatch>> ReadBatchesAsync(Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>Records the write-off and returns the booking — atomic; throws
    /// <see cref="AlsaNor.Domain.Inventory.InventoryException" /> with its named code.</summary>
    Task<RecordedWriteOff> WriteOffAsync(StockWriteOffRequest request, CancellationToken cancellationToken = default);

    /// <summary>The picked item's header fields (code, cost) for the ledger line.</summary>
    Task<ItemCard> ReadItemAsync(Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>The destruction register's slip for a recorded write-off.</summary>
    Task<PrintedDocument> ComposeAsync(Guid movementId, CancellationToken cancellationToken = default);
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The Shelf Register's data operations: the read-only shelf
/// queries (<see cref="ShelfRegisterReader"/>) and the re-assign
/// write (<see cref="ItemBatchStore.SetLocationAsync"/>).
/// </summary>
public interface IShelfRegisterGateway
{
    Task<IReadOnlyList<ShelfRow>> ReadShelvesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// An empty locationCode is the unlocated pseudo-shelf, the same code ShelfLine.IsUnlocated
    /// tests for.
    /// </summary>
    Task<IReadOnlyList<ShelfBatchRow>> ReadBatchesAsync(string locationCode, CancellationToken cancellationToken = default);

    /// <summary>Writes one batch's storage location.</summary>
    Task<bool> SetLocationAsync(Guid itemBatchId, string locationCode, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Binds the two <see cref="ShelfRegisterReader"/> queries and the
/// <see cref="ItemBatchStore"/> write to the gateway shape.
/// </summary>
public sealed class ShelfRegisterGateway : IShelfRegisterGateway
{
    /// <summary>
    /// Reads and the write go to separate objects; this class only forwards to them, with no
    /// caching or added checks.
    /// </summary>
    private readonly ShelfRegisterReader _reader;
    private readonly ItemBatchStore      _batches;

    public ShelfRegisterGateway(ShelfRegisterReader reader, ItemBatchStore batches)
    {
        // Both dependencies are checked up front so a missing one fails at construction, not on
        // the first query or move.
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(batches);
        _reader  = reader;
        _batches = batches;
    }

    public Task<IReadOnlyList<ShelfRow>> ReadShelvesAsync(CancellationToken cancellationToken = default)
        => _reader.ReadShelvesAsync(cancellationToken);

    public Task<IReadOnlyList<ShelfBatchRow>> ReadBatchesAsync(string locationCode, CancellationToken cancellationToken = default)
        => _reader.ReadBatchesAsync(locationCode, cancellationToken);

    public Task<bool> SetLocationAsync(Guid itemBatchId, string locationCode, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _batches.SetLocationAsync(itemBatchId, locationCode, actingAppUserId, cancellationToken);
}

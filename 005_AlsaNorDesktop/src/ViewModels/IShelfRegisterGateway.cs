using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The Shelves register's three narrow calls — read the register, read one room's
/// holdings, place or move a batch. The SQL and the event vocabulary stay in the data seam.</summary>
public interface IShelfRegisterGateway
{
    /// <summary>Per active section, by placement order, with its occupancy number.</summary>
    Task<IReadOnlyList<ShelfRow>> ReadShelvesAsync(CancellationToken cancellationToken = default);

    /// <summary>One room's open stock, soonest expiry first — <paramref name="locationCode"/> is
    /// the row's code verbatim.</summary>
    Task<IReadOnlyList<ShelfBatchRow>> ReadBatchesAsync(string locationCode,
        CancellationToken cancellationToken = default);

    /// <summary>Places the batch in the room, or moves it there; false when another room took it
    /// first.</summary>
    Task<bool> SetLocationAsync(Guid itemBatchId, string locationCode, Guid actingAppUserId,
        CancellationToken cancellationToken = default);
}

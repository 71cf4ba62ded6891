using Microsoft.Data.Sqlite;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// One lot of an item on this branch's shelves: where it stands, its batch and expiry, how much it holds,
/// and whether it is the lot that goes out next.
/// </summary>
public sealed record DrugLocation(
    string LocationCode,
    string BatchNo,
    string ExpiryDate,
    long QtyOnHandBase,
    bool IsNextOut);

/// <summary>
/// «أين يوجد الدواء؟»: the item search, then the lots of one item that hold stock on this branch, in the
/// order a sale takes them (nearest expiry first, then first received).
/// </summary>
public sealed class DrugLocatorReader
{
    private readonly ItemStore _items;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public DrugLocatorReader(ItemStore items, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _items = items;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>The item search the locator picks from.</summary>
    public Task<IReadOnlyList<ItemCard>> SearchAsync(string query, int limit = 12, CancellationToken cancellationToken = default)
        => _items.SearchAsync(query, limit, cancellationToken);

    /// <summary>
    /// This branch's stocked lots of the item. The first lot not yet expired on today's business date is
    /// the one marked to go out next; an expired lot is listed but never marked.
    /// </summary>
    public async Task<IReadOnlyList<DrugLocation>> LocateThisBranchAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        TenantSettings tenant = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
        string today = new BusinessCalendar(_clock, tenant.TimeZoneId, tenant.DayCutoffMinutes).BusinessDate();

        var batches = await ItemBatchStore.ReadAllocationCandidatesAsync(connection, branchId, itemId, cancellationToken)
            .ConfigureAwait(false);
        var locations = new List<DrugLocation>(batches.Count);
        bool marked = false;
        foreach (var batch in batches)
        {
            // A lot with no expiry on file never expires.
            bool expired = batch.ExpiryDate.Length > 0 && BusinessCalendar.IsExpiredOn(batch.ExpiryDate, today);
            bool nextOut = !marked && !expired;
            marked |= nextOut;
            locations.Add(new DrugLocation(
                batch.LocationCode, batch.BatchNo, batch.ExpiryDate, batch.QtyOnHandBase, nextOut));
        }

        return locations;
    }
}

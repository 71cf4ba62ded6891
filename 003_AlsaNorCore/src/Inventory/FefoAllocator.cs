using AlsaNor.Core.Time;

namespace AlsaNor.Core.Inventory;

/// <summary>
/// One sellable lot of an item as the allocator sees it, in the column order of the batch
/// store's candidate query. Prices are milli; <see cref="PurchasePrice"/> is the frozen per-unit cost.
/// </summary>
public sealed record BatchSnapshot(
    Guid ItemBatchId,
    Guid ItemId,
    string BatchNo,
    string ExpiryDate,
    long QtyOnHandBase,
    long ReceivedAtUtc,
    long PurchasePrice,
    long SalePrice,
    long PackSalePrice,
    string LocationCode);

/// <summary>The quantity one line takes from one lot, with that lot's cost, expiry and shelf location.</summary>
public sealed record AllocationPart(
    Guid ItemBatchId,
    long QtyBase,
    long UnitCostMilli,
    string BatchNo,
    string ExpiryDate,
    int FefoRank,
    string LocationCode = "");

/// <summary>
/// What a line could take from its lots. An incomplete result says how much was allocated and how
/// much expired stock is still on the shelf, so the shortage can be routed.
/// </summary>
public sealed record AllocationResult(
    IReadOnlyList<AllocationPart> Parts,
    long RequestedQtyBase,
    long AllocatedQtyBase,
    long ExpiredQtyOnShelfBase)
{
    public bool IsComplete => AllocatedQtyBase >= RequestedQtyBase;

    /// <summary>The shortfall is wholly covered by expired stock: only expiry stops the sale.</summary>
    public bool BlockedByExpiryOnly =>
        !IsComplete && ExpiredQtyOnShelfBase >= RequestedQtyBase - AllocatedQtyBase;
}

/// <summary>First-expiry-first-out allocation of a sale line over its item's lots.</summary>
public static class FefoAllocator
{
    /// <summary>
    /// Takes <paramref name="qtyBase"/> from the unexpired lots, nearest expiry first (ties by
    /// receipt time, then id). A forced lot is the only one drawn from. Expired lots are never
    /// sold; their quantity is counted in <see cref="AllocationResult.ExpiredQtyOnShelfBase"/>.
    /// </summary>
    public static AllocationResult Allocate(
        IReadOnlyList<BatchSnapshot> candidates,
        long qtyBase,
        string today,
        Guid? forcedBatchId)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentOutOfRangeException.ThrowIfLessThan(qtyBase, 1L);

        var ordered = candidates
            .Where(b => b.QtyOnHandBase > 0)
            .OrderBy(b => b.ExpiryDate, StringComparer.Ordinal)
            .ThenBy(b => b.ReceivedAtUtc)
            .ThenBy(b => b.ItemBatchId)
            .ToList();

        long expired = 0;
        var sellable = new List<BatchSnapshot>();
        foreach (var batch in ordered)
        {
            if (BusinessCalendar.IsExpiredOn(batch.ExpiryDate, today))
            {
                expired += batch.QtyOnHandBase;
            }
            else
            {
                sellable.Add(batch);
            }
        }

        var parts = new List<AllocationPart>();
        long remaining = qtyBase;
        for (var i = 0; i < sellable.Count && remaining > 0; i++)
        {
            var batch = sellable[i];
            if (forcedBatchId is { } forced && batch.ItemBatchId != forced)
            {
                continue;
            }

            var take = Math.Min(remaining, batch.QtyOnHandBase);
            parts.Add(new AllocationPart(batch.ItemBatchId, take, batch.PurchasePrice, batch.BatchNo, batch.ExpiryDate, i + 1, batch.LocationCode));
            remaining -= take;
        }

        return new AllocationResult(parts, qtyBase, qtyBase - remaining, expired);
    }
}

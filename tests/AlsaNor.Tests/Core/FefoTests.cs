/*
 * Checks first-expiry-first-out allocation and the way shortages are routed. The shared shelf
 * holds a far batch of 3 at cost 200, an expired batch of 5 and a batch of 4 at cost 100 that
 * expires today. FefoAllocator takes from the nearest unexpired expiry first and counts the
 * expired quantity separately. A batch can be forced so that nothing else is drawn from.
 * ShortageRouting then reads the allocation to decide whether the sale may go on.
 */
using AlsaNor.Core.Inventory;

namespace AlsaNor.Tests.Core;

public class FefoTests
{
    private const string Today = "2026-02-01";
    private static readonly Guid Expired = Guid.NewGuid(), Near = Guid.NewGuid(), Far = Guid.NewGuid();

    /// <summary>
    /// The batch code is "B-" plus the expiry date, which is the code the expected parts carry.
    /// </summary>
    private static BatchSnapshot Batch(Guid id, string expiry, long qty, long cost) =>
        new(id, Guid.Empty, "B-" + expiry, expiry, qty, 0, cost, 0, 0, string.Empty);

    private static readonly BatchSnapshot[] Shelf =
    [
        Batch(Far, "2026-06-01", 3, 200),
        Batch(Expired, "2026-01-31", 5, 150),
        Batch(Near, Today, 4, 100), // expiring today is still sellable
    ];

    [Fact]
    public void Nearest_expiry_is_sold_first_and_expired_stock_never()
    {
        // Asking for 6 takes all 4 from the batch expiring today and 2 from the June batch, in
        // parts numbered 1 and 2. The 5 expired units are counted but not sold.
        var result = FefoAllocator.Allocate(Shelf, 6, Today, null);

        Assert.True(result.IsComplete);
        Assert.Equal(
            [new AllocationPart(Near, 4, 100, "B-" + Today, Today, 1), new AllocationPart(Far, 2, 200, "B-2026-06-01", "2026-06-01", 2)],
            result.Parts);
        Assert.Equal(5, result.ExpiredQtyOnShelfBase);
        Assert.Equal(ShortageRoute.None, ShortageRouting.For(result));
    }

    [Fact]
    public void A_forced_batch_is_the_only_one_drawn_from()
    {
        // Only Far is drawn from, even though Near expires sooner.
        var result = FefoAllocator.Allocate(Shelf, 2, Today, Far);

        Assert.Equal(Far, Assert.Single(result.Parts).ItemBatchId);
    }

    [Theory]
    [InlineData(10, ShortageRoute.RefuseExpired, false)] // 3 short, all covered by the 5 expired
    [InlineData(13, ShortageRoute.PartlyExpired, false)] // 6 short, only 5 expired
    public void Shortage_covered_by_expired_stock_stops_the_sale(long qty, ShortageRoute route, bool proceeds)
    {
        var result = FefoAllocator.Allocate(Shelf, qty, Today, null);

        // 4 plus 3 unexpired units gives 7 allocated. 10 leaves 3 short, which the 5 expired units
        // fully cover. 13 leaves 6 short, more than the 5 expired units.
        Assert.Equal(7, result.AllocatedQtyBase);
        Assert.Equal(route, ShortageRouting.For(result));
        Assert.Equal(proceeds, ShortageRouting.CanProceed(route));
    }

    [Fact]
    public void Shortage_with_nothing_expired_is_recorded_and_the_sale_goes_on()
    {
        // A lone batch of 2 against a request for 5 leaves 3 short with nothing expired.
        var result = FefoAllocator.Allocate([Batch(Near, "2027-01-01", 2, 100)], 5, Today, null);

        var route = ShortageRouting.For(result);
        Assert.Equal(ShortageRoute.RecordAdjustmentAndProceed, route);
        Assert.True(ShortageRouting.CanProceed(route));
        // The message states both the requested quantity and the recorded available quantity.
        Assert.Contains("المطلوب 5، المتاح المسجَّل 2", ShortageRouting.MessageAr(route, "بنادول", 5, 2));
    }

    [Fact]
    public void Stock_shortage_exception_speaks_of_the_expired_batches()
    {
        var ex = new StockShortageException(Guid.NewGuid(), 10, 7, ShortageReason.AllBatchesExpired);

        Assert.Contains("منتهية الصلاحية", ex.ArabicMessage);
        // An InsufficientQuantity shortage reports the available quantity out of the requested
        // quantity, here 7 of 10.
        Assert.Contains("7 فقط من أصل 10", new StockShortageException(Guid.NewGuid(), 10, 7, ShortageReason.InsufficientQuantity).ArabicMessage);
    }
}

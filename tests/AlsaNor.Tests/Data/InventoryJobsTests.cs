/*
 * Exercises items and stock on a real database: creating and editing items, barcode and name
 * search, and alias learning. It covers refusals of duplicate barcodes and bad pack models, shelf
 * lookups, stock counts through post or cancel, write-offs with their slip, and a plain
 * correction. StockedItemAsync is the shared setup: it creates Amoxicillin and receives one lot.
 * RunAsync wraps each test in a provisioned host whose data root is deleted afterwards. Quantities
 * are in base units and money in milli, so every value check multiplies by the 100,000 unit cost.
 */
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Search;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Search;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Tests.Data;

/// <summary>Items, stock, search, counts and write-offs on a real database, registered the way AddMainDatabase registers them.</summary>
public sealed class InventoryJobsTests
{
    private static readonly FirstRunDetails Pharmacy = new("صيدلية الشفاء", "07700000000", "بغداد", "1234");


    /// <summary>
    /// Shared with the import tests. The item has 20 units per pack, a pack price of 5,000,000 and
    /// a unit cost of 100,000 milli. The barcode is a parameter so a test can create another item
    /// without a clash.
    /// </summary>
    internal static NewItem Amoxicillin(string barcode = "6291234567890") => new(
        "أموكسيسيلين", "Amoxicillin", "amoxicillin", "capsule", 20, null, "Pack", 5_000_000, 250_000,
        UnitCostMilli: 100_000, Barcode: barcode);

    /// <summary>An item received into stock: 40 capsules of lot L1 at 100 dinars each, expiring in 2030.</summary>
    private static async Task<(Guid ItemId, Guid BatchId)> StockedItemAsync(MainDatabaseHost host, Guid owner)
    {
        Guid itemId = await host.Get<ItemStore>().CreateAsync(Amoxicillin(), owner);
        await using var connection = host.Get<IMainDbConnectionSource>().OpenRead();
        // The write context and business date are read on an open connection, stamped with the
        // clock's current time, and passed to the batch receive.
        var (context, businessDate, _) = await ItemStore.ReadWriteContextAsync(
            connection, Guid.NewGuid(), host.Get<IClock>().UnixMillisecondsUtc(), CancellationToken.None);
        // The 40 and 100,000 here are what the counts and write-offs below subtract from and
        // multiply by.
        Guid batchId = await host.Get<ItemBatchStore>().ReceiveAsync(
            new NewBatch(itemId, "L1", "2030-01-31", 40, 100_000, 250_000, 5_000_000, 20), context, owner, businessDate);
        return (itemId, batchId);
    }

    private static async Task RunAsync(Func<MainDatabaseHost, Guid, Task> body)
    {
        await using var host = await MainDatabaseHost.StartAsync();
        try
        {
            var owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
            await body(host, owner.AppUserId);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public Task An_item_is_created_edited_and_found_by_barcode_and_by_a_misspelt_arabic_name() => RunAsync(async (host, owner) =>
    {
        var items = host.Get<ItemStore>();
        Guid itemId = await items.CreateAsync(Amoxicillin(), owner);
        ItemEditCard edit = (await items.ReadForEditAsync(itemId))!;
        // Only the pack price changes, from 5,000,000 to 6,000,000. The rest of the draft is sent
        // back as read.
        await items.UpdateAsync(itemId, edit.Draft with { PackSalePriceMilli = 6_000_000 }, owner);

        ItemCard card = (await items.FindByBarcodeAsync("6291234567890"))!;
        Assert.Equal(itemId, card.ItemId);
        Assert.Equal(6_000_000, card.PackSalePriceMilli);
        Assert.Equal(20, card.ToPackModel().UnitsPerPack);
        // The SKU given at creation survives the edit.
        Assert.Equal(edit.Sku, card.Sku);
        Assert.Null(await items.FindByBarcodeAsync("000"));

        var search = host.Get<ItemSearchService>();
        // Hamza dropped and one letter missing: a near miss on the name.
        var nearMiss = await search.SearchAsync("اموكسسيلين", 5);
        // The near miss finds this item and nothing else.
        Assert.Equal(itemId, Assert.Single(nearMiss.Items).Card.ItemId);
        // Spelt by ear: the same sounds, other letters — too far for a near miss, found by its sound key.
        var byEar = Assert.Single((await search.SearchAsync("اموكثيصلين", 5)).Items);
        Assert.Equal((itemId, SearchLayer.Phonetic), (byEar.Card.ItemId, byEar.Layer));
        // The store's own search also finds a spelling that changes several letters.
        Assert.Equal(itemId, Assert.Single(await items.SearchAsync("عموقثيصلن", 5)).ItemId);
        // A learned alias finds it from then on.
        Assert.True(await search.RecordChoiceAsync("مضاد حيوي", itemId));
        Assert.Equal(itemId, Assert.Single((await search.SearchAsync("مضاد حيوي", 5)).Items).Card.ItemId);
    });

    [Fact]
    public Task A_second_item_with_the_same_barcode_or_a_bad_pack_model_is_refused() => RunAsync(async (host, owner) =>
    {
        var items = host.Get<ItemStore>();
        await items.CreateAsync(Amoxicillin(), owner);

        var duplicate = await Assert.ThrowsAsync<DuplicateBarcodeException>(
            () => items.CreateAsync(Amoxicillin() with { NameAr = "صنف آخر" }, owner));
        // The refusal names the item that already owns the barcode.
        Assert.Equal("أموكسيسيلين", duplicate.OwnerNameAr);
        // A fresh barcode keeps the barcode check out of the way, so the refusal comes from the
        // unknown unit code.
        await Assert.ThrowsAsync<ArgumentException>(
            () => items.CreateAsync(Amoxicillin("1") with { BaseUnitCode = "crate" }, owner));
        // Updating an id that was never created is refused.
        await Assert.ThrowsAsync<ItemNotFoundException>(() => items.UpdateAsync(Guid.NewGuid(), Amoxicillin("2"), owner));
    });

    [Fact]
    public Task A_received_batch_is_found_on_its_shelf_by_the_stock_lookup_and_the_drug_locator() => RunAsync(async (host, owner) =>
    {
        var (itemId, batchId) = await StockedItemAsync(host, owner);
        // Location A1 is set on the batch itself.
        Assert.True(await host.Get<ItemBatchStore>().SetLocationAsync(batchId, "A1", owner));

        var row = Assert.Single((await host.Get<StockLookupReader>().ReadThisBranchAsync()).Rows, r => r.ItemId == itemId);
        Assert.Equal(40, row.OnHandBase);
        Assert.Equal("A1", row.LocationCode);

        var located = Assert.Single(await host.Get<DrugLocatorReader>().LocateThisBranchAsync(itemId));
        // The single lot is the next to go out.
        Assert.Equal(("A1", "L1", 40L, true), (located.LocationCode, located.BatchNo, located.QtyOnHandBase, located.IsNextOut));
    });

    [Fact]
    public Task A_stock_count_is_opened_counted_and_posted_with_its_variance() => RunAsync(async (host, owner) =>
    {
        var (itemId, batchId) = await StockedItemAsync(host, owner);
        var counts = host.Get<StockCountService>();
        Guid session = await counts.OpenAsync(StockCountScopes.Item, itemId, null, blind: false, owner);
        await counts.RecordCountAsync(session, batchId, 37, owner);

        var line = Assert.Single(await counts.ReadLinesAsync(session));
        // Counting 37 against 40 on hand gives −3, valued at −3 × 100,000.
        Assert.Equal((40L, 37L, -3L, -300_000L), (line.SystemQtyBase, line.CountedQtyBase!.Value, line.VarianceQtyBase!.Value, line.VarianceValueAmount));

        var posted = await counts.PostAsync(session, owner, shortageApprovalThreshold: null, approvedByUserId: null);
        // Posting adjusts the one line and moves the batch to the counted figure.
        Assert.Equal((1, -300_000L), (posted.LinesAdjusted, posted.TotalVarianceValueMinor));
        Assert.Equal(37, await host.Get<ItemBatchStore>().ReadOnHandAsync(batchId));
        // A posted session is closed, so a second post is refused.
        await Assert.ThrowsAsync<StockCountNotOpenException>(() => counts.PostAsync(session, owner, null, null));
    });

    [Fact]
    public Task A_stock_count_refuses_an_empty_post_an_overlap_and_an_unapproved_large_shortage() => RunAsync(async (host, owner) =>
    {
        var (itemId, batchId) = await StockedItemAsync(host, owner);
        var counts = host.Get<StockCountService>();
        // A blind full count covers this item, so opening an item count on it overlaps.
        Guid session = await counts.OpenAsync(StockCountScopes.Full, null, null, blind: true, owner);

        // Nothing has been recorded yet, so posting is refused.
        await Assert.ThrowsAsync<NothingCountedException>(() => counts.PostAsync(session, owner, null, null));
        await Assert.ThrowsAsync<OverlappingStockCountException>(
            () => counts.OpenAsync(StockCountScopes.Item, itemId, null, false, owner));
        // Counting by lot number reaches the one batch of lot L1.
        Assert.Equal(1, await counts.RecordLotCountAsync(session, itemId, "L1", 30, owner));
        // With a threshold of 5 and no approver, the 10-unit shortage blocks the post, and stock
        // stays at 40.
        await Assert.ThrowsAsync<StockCountApprovalRequiredException>(() => counts.PostAsync(session, owner, 5, null));
        Assert.Equal(40, await host.Get<ItemBatchStore>().ReadOnHandAsync(batchId));

        var cancelled = await counts.CancelAsync(session, owner, "خطأ في النطاق", null);
        // Cancelling reports the one counted line and the one batch it releases.
        Assert.Equal((1, 1), (cancelled.LinesCounted, cancelled.BatchesReleased));
    });

    [Fact]
    public Task A_write_off_books_the_loss_and_prints_its_slip() => RunAsync(async (host, owner) =>
    {
        var (_, batchId) = await StockedItemAsync(host, owner);
        var writeOffs = host.Get<StockWriteOffService>();
        var recorded = await writeOffs.WriteOffAsync(new StockWriteOffRequest(
            batchId, 5, StockCorrectionReasons.Damage, "كسر", owner, owner));

        // Five damaged units leave as DamageOut, with a loss of 5 × 100,000.
        Assert.Equal(("DamageOut", 5L, -500_000L, false), (recorded.MovementType, recorded.QtyBase, recorded.LossMinor, recorded.WasExpired));
        Assert.Equal(35, await host.Get<ItemBatchStore>().ReadOnHandAsync(batchId));
        // The slip's text blocks are gathered to check the item and quantity lines.
        var text = (await host.Get<StockWriteOffDocumentComposer>().ComposeAsync(recorded.MovementId)).Blocks
            .OfType<PrintedBlock.Text>().Select(t => t.Value).ToList();
        Assert.Contains("الصنف: أموكسيسيلين", text);
        Assert.Contains("الكمية: 5 وحدة", text);

        // The batch expires in 2030, so declaring the write-off as expiry is refused.
        await Assert.ThrowsAsync<MisdeclaredExpiryWriteOffException>(() => writeOffs.WriteOffAsync(
            new StockWriteOffRequest(batchId, 1, StockCorrectionReasons.Expiry, "", owner, owner)));
        // 36 is one more than the 35 left, and it is refused as a concurrent change.
        await Assert.ThrowsAsync<ConcurrentStockChangeException>(() => writeOffs.WriteOffAsync(
            new StockWriteOffRequest(batchId, 36, StockCorrectionReasons.Damage, "", owner, owner)));
    });

    [Fact]
    public Task A_stock_correction_moves_the_batch_balance() => RunAsync(async (host, owner) =>
    {
        var (_, batchId) = await StockedItemAsync(host, owner);
        // A miscount correction of +2 takes 40 to 42.
        await host.Get<StockCorrectionService>().CorrectAsync(
            new StockCorrectionRequest(batchId, 2, StockCorrectionReasons.Miscount, null, owner, null));
        Assert.Equal(42, await host.Get<ItemBatchStore>().ReadOnHandAsync(batchId));
    });
}

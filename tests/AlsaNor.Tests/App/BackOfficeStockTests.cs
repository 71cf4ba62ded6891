/*
 * Exercises the item card, stock count, write-off, correction, expiry, lookup, locator and ledger
 * view models against a real main database. Each test starts a BackOfficeRig that holds only the
 * gateways and view models it needs. Most tests seed one lot with StockedItemAsync, which gives 40
 * units of lot L1. They then drive commands through the owner's approval prompt and read stock
 * back with OnHandAsync. Where a list fills after a command returns, the test polls up to 250
 * times at 20 ms before asserting. One test checks SecondWindowPolicy alone, with no rig.
 */
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Time;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Tests.App;

/// <summary>The item and stock screens through their view models, gateways and a real database.</summary>
public sealed class BackOfficeStockTests
{
    [Fact]
    public async Task An_item_is_created_from_the_item_card_and_a_second_card_with_its_barcode_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IItemCardGateway, ItemCardGateway>();
            services.AddSingleton<ItemCardViewModel>();
        });
        var vm = rig.Get<ItemCardViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;

        // Each call runs NewCardCommand first, so both saves create a new card with the same
        // barcode rather than editing the first one.
        async Task SaveAsync()
        {
            vm.NewCardCommand.Execute(null);
            (vm.NameAr, vm.Barcode, vm.BaseUnitCode, vm.UnitsPerPackText) = ("أموكسيسيلين", "6291234567890", "capsule", "20");
            (vm.PackPriceText, vm.UnitPriceText) = ("5000", "250");
            await vm.SaveCommand.ExecuteAsync(null);
        }

        await SaveAsync();
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        var card = await rig.Get<ItemStore>().FindByBarcodeAsync("6291234567890");
        // Pack price text "5000" is stored as 5_000_000 in PackSalePriceMilli, a factor of 1000
        // between the typed value and the stored one.
        Assert.Equal(("أموكسيسيلين", 5_000_000L), (card!.NameAr, card.PackSalePriceMilli));
        // After a successful save the view model switches to editing the card it just created,
        // keyed by the SKU the store assigned.
        Assert.True(vm.IsEditing);
        Assert.Equal(card.Sku, vm.EditingSku);

        // The second save repeats barcode 6291234567890, so the store refuses it and the error
        // begins with the duplicate-barcode text.
        await SaveAsync();
        Assert.StartsWith("الباركود مسجَّل مسبقًا", vm.ErrorMessageAr);
    }

    [Fact]
    public async Task A_stock_count_is_posted_and_the_shelf_quantity_becomes_the_stock()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IStockCountGateway, StockCountGateway>();
            services.AddSingleton<StockCountViewModel>();
        });
        var (itemId, _) = await rig.StockedItemAsync();
        var vm = rig.Get<StockCountViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;

        // Posting before any count session exists is refused with the open-a-session-first
        // message.
        await vm.PostCommand.ExecuteAsync(null);
        Assert.Equal("افتح جلسة جرد أولًا.", vm.ErrorMessageAr);

        // Opening a session lists the single lot. Recording 38 against 40 on hand and posting sets
        // the stock to the shelf figure, so 40 becomes 38.
        await vm.OpenSessionCommand.ExecuteAsync(null);
        vm.SelectedLine = Assert.Single(vm.Lines);
        vm.CountedQtyText = "38";
        await vm.RecordCountCommand.ExecuteAsync(null);
        await vm.PostCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("رُحِّل الجرد", vm.SummaryAr);
        Assert.Equal(38, await rig.OnHandAsync(itemId));
        // A null SessionId after posting shows that the session is closed, so the
        // OpenSessionCommand further down starts a fresh one.
        Assert.Null(vm.SessionId);

        // The same lot number on a second shelf is counted on that shelf's own line.
        await using (var connection = rig.Get<IMainDbConnectionSource>().OpenRead())
        {
            // Receives a second lot that reuses number L1, with a later expiry, and moves it to
            // location B2. The next session therefore has two lines for L1, and only the B2 line
            // is counted.
            var (context, businessDate, _) = await ItemStore.ReadWriteContextAsync(
                connection, Guid.NewGuid(), rig.Get<IClock>().UnixMillisecondsUtc(), CancellationToken.None);
            Guid secondShelf = await rig.Get<ItemBatchStore>().ReceiveAsync(
                new NewBatch(itemId, "L1", "2031-01-31", 40, 100_000, 250_000, 5_000_000, 20), context, rig.Owner.AppUserId, businessDate);
            await rig.Get<ItemBatchStore>().SetLocationAsync(secondShelf, "B2", rig.Owner.AppUserId);
        }
        await vm.OpenSessionCommand.ExecuteAsync(null);
        vm.SelectedLine = vm.Lines.Single(line => line.LocationCode == "B2");
        vm.CountedQtyText = "40";
        await vm.RecordCountCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.True(vm.Lines.Single(line => line.LocationCode == "B2").IsCounted);
    }

    [Fact]
    public async Task Broken_stock_is_written_off_on_the_owners_pin_and_a_live_lot_cannot_be_called_expired()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IPosCatalogue, ItemStoreCatalogue>();
            services.AddSingleton<IStockWriteOffGateway, StockWriteOffGateway>();
            services.AddSingleton<StockWriteOffViewModel>();
        });
        var (itemId, _) = await rig.StockedItemAsync();
        var vm = rig.Get<StockWriteOffViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;
        // Looks the item up by barcode. The loop that follows waits for Batches to fill after
        // FindItemCommand returns and stops early once a row arrives. If nothing arrives within
        // about five seconds, Assert.Single fails on the empty list.
        vm.ItemQuery = "6291234567890";
        await vm.FindItemCommand.ExecuteAsync(null);
        for (var i = 0; i < 250 && vm.Batches.Count == 0; i++)
        {
            await Task.Delay(20);
        }
        vm.SelectedBatch = Assert.Single(vm.Batches);
        vm.QuantityText = "5";

        // Expiry is refused as the reason because this lot expires in 2030, and on-hand stays at
        // 40 as proof that nothing was posted.
        vm.SelectedReason = vm.Reasons.Single(r => r.Code == StockCorrectionReasons.Expiry);
        await vm.PostCommand.ExecuteAsync(null);
        Assert.NotEqual(string.Empty, vm.ErrorMessageAr);
        Assert.Equal(40, await rig.OnHandAsync(itemId));

        // Damage is accepted for the same 5 units, so 40 becomes 35. The summary flags that the
        // lot had not expired, and PrintedAsync waits for a full document, ending in the cut
        // command, to reach the printer.
        vm.SelectedReason = vm.Reasons.Single(r => r.Code == StockCorrectionReasons.Damage);
        await vm.PostCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("أُتلفت 5 وحدة من الدفعة L1 (غير منتهية!)", vm.SummaryAr);
        Assert.Equal(35, await rig.OnHandAsync(itemId));
        Assert.True(await rig.PrintedAsync());
    }

    [Fact]
    public async Task A_lot_marked_on_the_expiry_dashboard_is_handed_to_the_write_off_and_the_supplier_return_tabs()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IPosCatalogue, ItemStoreCatalogue>();
            services.AddSingleton<IReceivingGateway, ReceivingGateway>();
            services.AddSingleton<ReceivingViewModel>();
            services.AddSingleton<IExpiryGateway, ExpiryGateway>();
            services.AddSingleton<IStockLookupGateway, StockLookupGateway>();
            services.AddSingleton<StockLookupViewModel>();
            services.AddSingleton<IDrugLocatorGateway, DrugLocatorGateway>();
            services.AddSingleton<DrugLocatorViewModel>();
            services.AddSingleton<ISearchSynonymsGateway, SearchSynonymsGateway>();
            services.AddSingleton<SearchSynonymsViewModel>();
            services.AddSingleton<IShelfRegisterGateway, ShelfRegisterGateway>();
            services.AddSingleton<ShelfRegisterViewModel>();
            services.AddSingleton<ISectionRegisterGateway, SectionRegisterGateway>();
            services.AddSingleton<SectionRegisterViewModel>();
            services.AddSingleton<IIngredientRegisterGateway, IngredientRegisterGateway>();
            services.AddSingleton<IngredientRegisterViewModel>();
            services.AddSingleton<ITherapeuticGroupGateway, TherapeuticGroupGateway>();
            services.AddSingleton<TherapeuticGroupViewModel>();
            services.AddSingleton<ExpiryDashboardViewModel>();
            services.AddSingleton<IForecastGateway, ForecastGateway>();
            services.AddSingleton<ForecastViewModel>();
            services.AddSingleton<IItemLedgerGateway, ItemLedgerGateway>();
            services.AddSingleton<ItemLedgerViewModel>();
            services.AddSingleton<ISupplierAccountGateway, SupplierAccountGateway>();
            services.AddSingleton<SupplierAccountViewModel>();
            services.AddSingleton<ISupplierReturnGateway, SupplierReturnGateway>();
            services.AddSingleton<SupplierReturnViewModel>();
            services.AddSingleton<IStockCorrectionGateway, StockCorrectionGateway>();
            services.AddSingleton<StockCorrectionViewModel>();
            services.AddSingleton<IStockCountGateway, StockCountGateway>();
            services.AddSingleton<StockCountViewModel>();
            services.AddSingleton<IItemCardGateway, ItemCardGateway>();
            services.AddSingleton<ItemCardViewModel>();
            services.AddSingleton<ISupplierCardGateway, SupplierCardGateway>();
            services.AddSingleton<SupplierCardViewModel>();
            services.AddSingleton<IStockWriteOffGateway, StockWriteOffGateway>();
            services.AddSingleton<StockWriteOffViewModel>();
            services.AddSingleton<InventoryViewModel>();
        });
        // The expiry date is 20 days from today, in invariant yyyy-MM-dd, which places the lot in
        // the Within30 group whatever the machine's culture is.
        var soon = DateTime.Today.AddDays(20).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var (_, batchId) = await rig.StockedItemAsync(expiry: soon);
        var vm = rig.Get<InventoryViewModel>();

        await vm.Expiry.RefreshCommand.ExecuteAsync(null);
        // With no row selected, WriteOff only sets an error and the tab does not change.
        vm.Expiry.WriteOffCommand.Execute(null);
        Assert.Equal("حدّد الدفعة التي ستُتلَف أولًا.", vm.Expiry.ErrorMessageAr);
        Assert.Single(vm.Expiry.Within30.Rows).IsSelected = true;

        // With the row selected, WriteOff switches InventoryViewModel to the write-off tab. The
        // write-off view model picks the batch up asynchronously, so the loop polls until
        // SelectedBatch is set or the time runs out.
        vm.Expiry.WriteOffCommand.Execute(null);
        Assert.Equal(InventoryViewModel.StockWriteOffTabIndex, vm.SelectedIndex);
        for (var i = 0; i < 250 && vm.StockWriteOff.SelectedBatch is null; i++)
        {
            await Task.Delay(20);
        }
        Assert.Equal(batchId, vm.StockWriteOff.SelectedBatch!.ItemBatchId);

        // ReturnToSupplier switches to the returns tab and seeds one line with the lot's batch id
        // and its full on-hand quantity of 40.
        vm.Expiry.ReturnToSupplierCommand.Execute(null);
        Assert.Equal(InventoryViewModel.SupplierReturnsTabIndex, vm.SelectedIndex);
        Assert.Equal(("40", batchId), (Assert.Single(vm.SupplierReturns.Lines).QtyText, vm.SupplierReturns.Lines[0].Seed.ItemBatchId));
    }

    [Fact]
    public async Task A_lot_is_corrected_to_the_shelf_count_with_a_reason_and_an_unchanged_count_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IPosCatalogue, ItemStoreCatalogue>();
            services.AddSingleton<IStockCorrectionGateway, StockCorrectionGateway>();
            services.AddSingleton<StockCorrectionViewModel>();
        });
        var (itemId, _) = await rig.StockedItemAsync();
        var vm = rig.Get<StockCorrectionViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;
        vm.ItemQuery = "6291234567890";
        await vm.FindItemCommand.ExecuteAsync(null);
        for (var i = 0; i < 250 && vm.Batches.Count == 0; i++)
        {
            await Task.Delay(20);
        }
        vm.SelectedBatch = Assert.Single(vm.Batches);
        vm.SelectedReason = vm.Reasons.Single(r => r.Code == StockCorrectionReasons.Miscount);

        // A count of 40 equals the recorded 40, so the post is refused with nothing to correct. A
        // count of 42 is then accepted and sets on-hand to 42.
        vm.CountedQtyText = "40";
        await vm.PostCommand.ExecuteAsync(null);
        Assert.Equal("الكمية المعدودة تساوي المسجَّلة — لا يوجد ما يُصحَّح.", vm.ErrorMessageAr);

        vm.CountedQtyText = "42";
        await vm.PostCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.NotEqual(string.Empty, vm.SummaryAr);
        Assert.Equal(42, await rig.OnHandAsync(itemId));
    }

    [Fact]
    public void Only_the_dashboard_and_the_reports_open_in_a_second_window()
    {
        // Every key in Readable may open a second window, while the sale key and a null key may
        // not. The refusal text for the sale key starts with the one-window message.
        Assert.All(SecondWindowPolicy.Readable, key => Assert.True(SecondWindowPolicy.MayOpen(key)));
        Assert.False(SecondWindowPolicy.MayOpen(SecondWindowPolicy.SaleKey));
        Assert.False(SecondWindowPolicy.MayOpen(null));
        Assert.StartsWith("شاشة البيع تفتح في نافذة واحدة فقط", SecondWindowPolicy.RefusalAr(SecondWindowPolicy.SaleKey));
    }

    [Fact]
    public async Task A_lot_in_stock_shows_in_the_stock_table_the_drug_locator_and_the_item_ledger()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IStockLookupGateway, StockLookupGateway>();
            services.AddSingleton<StockLookupViewModel>();
            services.AddSingleton<IDrugLocatorGateway, DrugLocatorGateway>();
            services.AddSingleton<DrugLocatorViewModel>();
            services.AddSingleton<IItemLedgerGateway, ItemLedgerGateway>();
            services.AddSingleton<ItemLedgerViewModel>();
        });
        var (itemId, _) = await rig.StockedItemAsync();
        var lookup = rig.Get<StockLookupViewModel>();
        var locator = rig.Get<DrugLocatorViewModel>();
        var ledger = rig.Get<ItemLedgerViewModel>();

        await lookup.LoadCommand.ExecuteAsync(null);
        Assert.Equal("أموكسيسيلين", Assert.Single(lookup.Lines).NameAr);

        locator.Query = "أموكسيسيلين";
        await locator.SearchCommand.ExecuteAsync(null);
        // The locator fills Locations after SearchCommand returns, so the test polls the same way
        // as for batches.
        for (var i = 0; i < 250 && locator.Locations.Count == 0; i++)
        {
            await Task.Delay(20);
        }
        // The single L1 lot holds 40 units and, as the only lot, is marked as the next one out.
        Assert.Equal(("L1", 40L, true), (Assert.Single(locator.Locations).Location.BatchNo, locator.Locations[0].Location.QtyOnHandBase, locator.Locations[0].Location.IsNextOut));

        await ledger.ShowAsync(new ItemLedgerRequest(itemId, "أموكسيسيلين"));
        // The ledger's one row is the receipt: a delta of 40 leaves a balance of 40.
        Assert.Equal((40L, 40L), (Assert.Single(ledger.Lines).Row.QtyDelta, ledger.Lines[0].Row.BalanceAfterBase));
    }
}

/*
 * Drives the purchasing screens through their view models and gateways over a real database. Each
 * test starts a BackOfficeRig, registers the screen under test, and seeds suppliers, items or
 * deliveries through the stores directly. It then runs the screen's commands and checks stock,
 * prices, balances or counters afterwards. Screens that need approval get the rig's OwnerApproves
 * as their ApprovalPrompt. PickedFile stands in for the open-file dialog, and its Path can be
 * swapped mid-test.
 */
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Purchasing;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>The purchasing screens through their view models, gateways and a real database.</summary>
public sealed class BackOfficePurchasingTests
{
    /// <summary>
    /// Formatted with the invariant culture so the date text does not depend on the machine's
    /// locale. It is evaluated once when the class is first used.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The same invoice number is posted twice for one supplier. The first post of 40 units reaches
    /// stock. The second post, of 20, is refused with a message naming the invoice, keeps its line
    /// on screen and leaves stock at 40.
    /// </summary>
    [Fact]
    public async Task A_delivery_is_received_into_stock_and_the_same_invoice_number_is_refused_the_second_time()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IPosCatalogue, ItemStoreCatalogue>();
            services.AddSingleton<IReceivingGateway, ReceivingGateway>();
            services.AddSingleton<ReceivingViewModel>();
        });
        var supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner.AppUserId);
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        var vm = rig.Get<ReceivingViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;

        // Reloads and refills the whole form each time, so the second call differs from the first
        // only in quantity.
        async Task PostAsync(string qty)
        {
            await vm.LoadCommand.ExecuteAsync(null);
            vm.SelectedSupplier = Assert.Single(vm.Suppliers, s => s.SupplierId == supplier.SupplierId);
            vm.SupplierInvoiceNo = "INV-1";
            vm.InvoiceDateText = Today;
            vm.SelectedItem = await rig.Get<ItemStore>().ReadAsync(itemId);
            (vm.BatchNo, vm.ExpiryText, vm.QtyText, vm.UnitCostText, vm.SalePriceText) = ("L1", "2030-01", qty, "100", "250");
            vm.AddLineCommand.Execute(null);
            await vm.PostCommand.ExecuteAsync(null);
        }

        await PostAsync("40");
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("رُحّلت الفاتورة", vm.SummaryAr);
        Assert.Equal(40, await rig.OnHandAsync(itemId));

        await PostAsync("20");
        Assert.Contains("INV-1", vm.ErrorMessageAr);
        Assert.Single(vm.Lines);
        Assert.Equal(40, await rig.OnHandAsync(itemId));
    }

    /// <summary>
    /// The CSV has a header and two rows, so the preview shows 2 rows and allows confirming. The
    /// price 5500 lands as PackSalePriceMilli 5_500_000, a scale of 1000. A second confirm without
    /// a new preview is refused. A .png file is refused at preview.
    /// </summary>
    [Fact]
    public async Task A_price_list_is_previewed_and_imported_into_item_prices_and_a_photo_is_refused()
    {
        var folder = Directory.CreateTempSubdirectory("alsanor-import-").FullName;
        var picked = new PickedFile(Path.Combine(folder, "list.csv"));
        // The first row names the item created below, so the import updates it; the second row has
        // no matching item.
        await File.WriteAllTextAsync(picked.Path, "الاسم,السعر\nأموكسيسيلين,5500\nفيتامين سي,1000\n");
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IImportFileSource>(picked);
            services.AddSingleton<ISettingsGateway, SettingsGateway>();
            services.AddSingleton<IDrugCatalogueGateway, DrugCatalogueGateway>();
            services.AddSingleton<IPriceImportGateway, PriceImportGateway>();
            services.AddSingleton<IBundledCatalogueSource, ShippedCatalogueFiles>();
            services.AddSingleton<PriceImportViewModel>();
        });
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        var vm = rig.Get<PriceImportViewModel>();

        await vm.PreviewImportCommand.ExecuteAsync(null);
        Assert.Equal((2, true, string.Empty), (vm.PreviewRows.Count, vm.CanConfirm, vm.ErrorMessageAr));
        await vm.ConfirmImportCommand.ExecuteAsync(null);

        Assert.EndsWith("الأصناف الجديدة بطاقات ناقصة — أكملها من «المخزون».", vm.ImportResultAr);
        Assert.Equal(5_500_000, (await rig.Get<ItemStore>().ReadAsync(itemId))!.PackSalePriceMilli);
        await vm.ConfirmImportCommand.ExecuteAsync(null);
        Assert.Equal("اعرض المعاينة أولًا.", vm.ErrorMessageAr);

        // The same PickedFile instance stays registered, so changing its Path is enough to hand
        // the view model a different file.
        picked.Path = Path.Combine(folder, "list.png");
        await vm.PreviewImportCommand.ExecuteAsync(null);
        Assert.StartsWith("قراءة الصور وملفات PDF غير مبنية", vm.ErrorMessageAr);
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Loading the bundled list must report 46 new drugs and nothing updated or skipped. The Arabic
    /// and the English brand query must both put the same scientific name first. The therapeutic
    /// tree must then show 8 systems, one holding 10 drugs.
    /// </summary>
    [Fact]
    public async Task The_shipped_drug_list_loads_is_found_by_its_Arabic_and_English_names_and_fills_the_therapeutic_tree()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            // An empty path, since this test never reads an import file.
            services.AddSingleton<IImportFileSource>(new PickedFile(""));
            services.AddSingleton<ISettingsGateway, SettingsGateway>();
            services.AddSingleton<IDrugCatalogueGateway, DrugCatalogueGateway>();
            services.AddSingleton<IPriceImportGateway, PriceImportGateway>();
            services.AddSingleton<IBundledCatalogueSource, ShippedCatalogueFiles>();
            services.AddSingleton<PriceImportViewModel>();
            services.AddSingleton<ITherapeuticGroupGateway, TherapeuticGroupGateway>();
            services.AddSingleton<TherapeuticGroupViewModel>();
        });
        var vm = rig.Get<PriceImportViewModel>();

        // The list the build copied beside the program (Catalogue/*.csv), every row named and coded apart.
        await vm.LoadBundledCatalogueCommand.ExecuteAsync(null);
        Assert.Equal((string.Empty, "46 دواءً جديدًا · 0 حُدِّثت · 0 صفًّا بلا اسم لم يُقرأ"), (vm.ErrorMessageAr, vm.PullResultAr));
        foreach (var query in new[] { "بانادول", "panadol" })
        {
            vm.CatalogueQuery = query;
            await vm.SearchCatalogueCommand.ExecuteAsync(null);
            Assert.Equal("باراسيتامول", vm.CatalogueResults[0].ScientificAr);
        }

        var tree = rig.Get<TherapeuticGroupViewModel>();
        await tree.LoadCommand.ExecuteAsync(null);
        Assert.Equal(10, tree.Systems.Single(s => s.Path == "القلب والأوعية الدموية").Node.DrugCount);
        Assert.Equal(8, tree.Systems.Count);
    }

    /// <summary>
    /// The stocked lot holds 40 units. A quantity of 0 is refused with a message naming the item.
    /// Returning 10 leaves 30 on hand, clears the lines and prints the return note.
    /// </summary>
    [Fact]
    public async Task A_supplier_return_takes_the_lots_out_of_stock_and_prints_its_note_and_a_zero_quantity_is_refused()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<ISupplierReturnGateway, SupplierReturnGateway>();
            services.AddSingleton<SupplierReturnViewModel>();
        });
        await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner.AppUserId);
        var (itemId, batchId) = await rig.StockedItemAsync();
        var vm = rig.Get<SupplierReturnViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;
        await vm.LoadCommand.ExecuteAsync(null);
        vm.SelectedSupplier = Assert.Single(vm.Suppliers);
        // Seed fills the lines directly from the stocked batch instead of through a lookup.
        vm.Seed([new SupplierReturnSeed(batchId, "أموكسيسيلين", "L1", "2030-01-31", "Ok", 40, 100_000)]);

        vm.Lines[0].QtyText = "0";
        await vm.PostCommand.ExecuteAsync(null);
        Assert.Equal("أدخل كمية الإرجاع للصنف «أموكسيسيلين» بالوحدات، ولا تقلّ عن واحد.", vm.ErrorMessageAr);

        vm.Lines[0].QtyText = "10";
        await vm.PostCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("رُحّل سند الإرجاع", vm.SummaryAr);
        Assert.Equal(30, await rig.OnHandAsync(itemId));
        Assert.Empty(vm.Lines);
        Assert.True(await rig.PrintedAsync());
    }

    /// <summary>
    /// The received delivery gives the supplier an amount owed. A cash payment is refused because
    /// no shift is open. Switching Method to "Transfer" lets the same amount post and changes the
    /// shown balance.
    /// </summary>
    [Fact]
    public async Task A_supplier_is_paid_by_transfer_but_not_in_cash_without_an_open_shift()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<ISupplierAccountGateway, SupplierAccountGateway>();
            services.AddSingleton<SupplierAccountViewModel>();
        });
        var supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner.AppUserId);
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        await rig.Get<PurchaseReceivingService>().ReceiveAsync(
            PurchasingRig.Delivery(supplier.SupplierId, itemId, "INV-9") with { AppUserId = rig.Owner.AppUserId });
        var vm = rig.Get<SupplierAccountViewModel>();
        vm.ApprovalPrompt = rig.OwnerApproves;
        await vm.LoadAsync();
        vm.SelectedSupplier = Assert.Single(vm.Suppliers);
        // Waits up to 250 × 20 ms = 5 s for the balance, which fills after the supplier is
        // selected.
        for (var i = 0; i < 250 && vm.BalanceText.Length == 0; i++)
        {
            await Task.Delay(20);
        }
        var owed = vm.BalanceText;

        vm.AmountText = "5";
        await vm.PayCommand.ExecuteAsync(null);
        Assert.StartsWith("الدفع نقدًا يخرج من الدرج", vm.ErrorMessageAr);

        vm.Method = "Transfer";
        await vm.PayCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        Assert.StartsWith("سُجّل التسديد", vm.MessageAr);
        Assert.NotEqual(owed, vm.BalanceText);
    }

    /// <summary>
    /// After one received delivery, the purchase_invoice counter must read 1.
    /// </summary>
    [Fact]
    public async Task The_document_numbering_tab_shows_the_counter_a_delivery_advanced()
    {
        await using var rig = await BackOfficeRig.StartAsync(services =>
        {
            services.AddSingleton<IDocumentNumberingGateway, DocumentNumberingGateway>();
            services.AddSingleton<DocumentNumberingViewModel>();
        });
        var supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner.AppUserId);
        var itemId = await rig.Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(), rig.Owner.AppUserId);
        await rig.Get<PurchaseReceivingService>().ReceiveAsync(
            PurchasingRig.Delivery(supplier.SupplierId, itemId, "INV-4") with { AppUserId = rig.Owner.AppUserId });
        var vm = rig.Get<DocumentNumberingViewModel>();

        await vm.LoadCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessageAr);
        var row = Assert.Single(vm.Rows, r => r.State.SequenceName == "purchase_invoice");
        Assert.Equal(1, row.State.CurrentValue);
    }

    /// <summary>The file the user picks in the open-file dialog.</summary>
    private sealed class PickedFile(string path) : IImportFileSource
    {
        /// <summary>
        /// Settable so one registered instance can point at another file; AskWhichFile just returns
        /// it, and Open reads whatever path it is given.
        /// </summary>
        public string Path { get; set; } = path;

        public string AskWhichFile() => Path;

        public Stream Open(string path) => File.OpenRead(path);
    }
}

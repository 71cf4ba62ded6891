/*
 * Drives the inventory screens through ShellRig: receiving deliveries and new items, stock counts,
 * the item card, supplier payments, write-offs, stock corrections, supplier returns of expiring
 * batches, and the owner's CSV price import. Tests seed items, suppliers or batches through
 * stores, sign in, open the inventory screen and switch tabs by their Arabic labels, answering
 * owner prompts with Approve. Results are read from the rendered markup, and in one case straight
 * from the items table. Helpers fill fields by selector, pick an item's batch on the write-off and
 * correction tabs, and receive a near-expiry batch for the return test.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Data.Sqlite;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>The «المخزون» screens' jobs and the owner's price import, pressed through CareApp as the web host serves it.</summary>
public sealed class ScreensInventoryTests
{
    [Fact]
    public async Task Receiving_a_new_item_made_on_the_delivery_line_is_inactive_until_the_owner_activates_it()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Shell.WaitForElement("#rcv-query").Input("أموكسيسيلين 250");
        rig.Click("صنف جديد");
        // The receiving line creates the typed name as a new item with no price.
        rig.Shell.WaitForAssertion(() => Assert.Contains("أُنشئ الصنف «أموكسيسيلين 250» بلا سعر", rig.Shell.Markup));

        await using SqliteConnection connection = rig.Get<IMainDbConnectionSource>().OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT is_active FROM items WHERE name_ar = @name";
        command.Parameters.AddWithValue("@name", "أموكسيسيلين 250");
        // SQLite returns integers as Int64, so the inactive flag is compared with 0L.
        Assert.Equal(0L, await command.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Receiving_posts_a_delivery_and_the_items_tab_shows_the_stock_risen()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        Guid item = await rig.StockItemAsync("باراسيتامول 500", "6221000000011", 500, 100);
        var supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner!.AppUserId);
        rig.SignIn();
        rig.Open("المخزون");

        // Options here are keyed by SupplierId, so the test waits for that option before choosing
        // it.
        rig.Shell.WaitForElement($"#rcv-supplier option[value='{supplier.SupplierId}']");
        rig.Shell.Find("#rcv-supplier").Change(supplier.SupplierId.ToString());
        Fill(rig, ("#rcv-invno", "INV-1"), ("#rcv-invdate", "2026-12-14"));
        rig.Shell.Find("#rcv-query").Input("باراسيتامول");
        rig.Click("بحث");
        rig.Shell.WaitForElement($"#rcv-matches option[value='{item}']");
        rig.Shell.Find("#rcv-matches").Change(item.ToString());
        // The expiry is typed as year and month only.
        Fill(rig, ("#rcv-batch", "P2"), ("#rcv-expiry", "2029-06"), ("#rcv-qty", "24"), ("#rcv-cost", "250"), ("#rcv-price", "500"));
        rig.Click("إضافة السطر");
        rig.Click("ترحيل الفاتورة");
        rig.Approve();
        rig.Shell.WaitForAssertion(() => Assert.Contains("رُحّلت الفاتورة", rig.Shell.Markup));

        rig.Click("الأصناف");
        // The 100 in stock plus the 24 received gives 124 on the item's row.
        rig.Shell.WaitForAssertion(() => Assert.Contains(rig.Shell.FindAll(".screen-host tbody tr"),
            r => r.TextContent.Contains("باراسيتامول 500") && r.TextContent.Contains("124")));
    }

    [Fact]
    public async Task Stock_count_posts_the_variance_of_a_counted_batch()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.StockItemAsync("باراسيتامول 500", "6221000000011", 500, 100);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("الجرد");

        rig.Click("فتح جلسة جرد");
        // Opening the session lists batches, and the first clickable row is selected for counting.
        rig.Shell.WaitForElement(".screen-host tbody tr.clickable").Click();
        rig.Shell.Find("#sk-qty").Input("95");
        rig.Click("تسجيل العدّ");
        // Counting 95 against 100 shows a variance of -5.
        rig.Shell.WaitForAssertion(() => Assert.Contains("-5", rig.Shell.Find(".screen-host tbody tr").TextContent));
        rig.Click("ترحيل الجرد");
        rig.Approve(); // the owner's leave to post
        rig.Approve(); // the shortage beyond the threshold, under a named approver
        rig.Shell.WaitForAssertion(() => Assert.Contains("1 دفعة صُحِّحت", rig.Shell.Markup));
    }

    [Fact]
    public async Task Item_card_adds_a_new_item()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("بطاقة الصنف");

        rig.Shell.WaitForElement("#ic-namear");
        rig.Click("صنف جديد");
        // A pack of 20 at 8000, with a unit price of 400 and a unit cost of 200.
        Fill(rig, ("#ic-namear", "أموكسيسيلين 250"), ("#ic-perpack", "20"), ("#ic-packprice", "8000"),
            ("#ic-wholesale", "0"), ("#ic-unitprice", "400"), ("#ic-unitcost", "200"));
        rig.Click("حفظ بطاقة الصنف");
        rig.Approve();
        // New items get a number starting with IT-.
        rig.Shell.WaitForAssertion(() => Assert.Contains("أُضيف الصنف برقم IT-", rig.Shell.Markup));
    }

    [Fact]
    public async Task Item_card_opens_an_item_found_by_name_and_saves_its_new_price()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.StockItemAsync("باراسيتامول 500", "6221000000011", 6_000_000, 10);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("بطاقة الصنف");

        rig.Shell.WaitForElement(".ic-side input").Input("باراسيتامول");
        rig.Click("بحث");
        rig.Shell.WaitForElement(".ic-result").Click();
        rig.Click("فتح المحدَّد");
        // The 6_000_000 stored price shows as 6000 in the pack price field.
        rig.Shell.WaitForAssertion(() => Assert.Equal("6000", rig.Shell.Find("#ic-packprice").GetAttribute("value")));
        rig.Shell.Find("#ic-packprice").Input("6500");
        rig.Click("حفظ بطاقة الصنف");
        rig.Approve();
        rig.Shell.WaitForAssertion(() => Assert.Contains("حُفظ التعديل على IT-", rig.Shell.Markup));
    }

    [Fact]
    public async Task Supplier_account_records_a_transfer_to_the_supplier_in_its_ledger()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner!.AppUserId);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("حسابات المورّدين");

        // This tab's supplier select gives the supplier created above the value 0, unlike the
        // receiving tab's SupplierId values.
        rig.Shell.WaitForElement("#sa-supplier option[value='0']");
        rig.Shell.Find("#sa-supplier").Change("0");
        rig.Shell.Find("#sa-amount").Input("10");
        rig.Shell.Find("#sa-method").Change("Transfer");
        rig.Click("تسجيل التسديد");
        rig.Approve();
        rig.Shell.WaitForAssertion(() => Assert.Contains("سُجّل التسديد", rig.Shell.Markup));
        rig.Shell.WaitForAssertion(() => Assert.Contains(rig.Shell.FindAll(".screen-host tbody tr"), r => r.TextContent.Contains("Transfer")));
    }

    [Fact]
    public async Task Write_off_takes_units_off_the_chosen_batch()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        Guid item = await rig.StockItemAsync("باراسيتامول 500", "6221000000011", 500, 100);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("الإتلاف");

        // The prefix wo selects the write-off tab's element ids.
        PickBatch(rig, "wo", item);
        rig.Shell.Find("#wo-qty").Input("3");
        rig.Shell.Find("#wo-reason").Change("Damage");
        rig.Click("تسجيل الإتلاف");
        rig.Approve();
        rig.Shell.WaitForAssertion(() => Assert.Contains("أُتلفت 3 وحدة", rig.Shell.Markup));
        // 100 minus the 3 written off leaves 97 on the batch row.
        rig.Shell.WaitForAssertion(() => Assert.Contains("97", rig.Shell.Find(".screen-host tbody tr").TextContent));
    }

    [Fact]
    public async Task Stock_correction_sets_the_batch_to_the_counted_quantity()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        Guid item = await rig.StockItemAsync("باراسيتامول 500", "6221000000011", 500, 100);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("تصحيح الرصيد");

        PickBatch(rig, "sc", item);
        rig.Shell.Find("#sc-qty").Input("90");
        rig.Shell.Find("#sc-reason").Change("Miscount");
        rig.Click("تسجيل التصحيح");
        rig.Approve();
        // Counting 90 on a batch of 100 posts -10 against B1, the batch StockItemAsync received.
        rig.Shell.WaitForAssertion(() => Assert.Contains("صُحِّح رصيد الدفعة B1: -10 وحدة", rig.Shell.Markup));
    }

    [Fact]
    public async Task Supplier_return_of_an_expiring_batch_posts_to_a_supplier_added_after_the_return_tab_first_opened()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await NearExpiryItemAsync(rig, "أموكسيسيلين 250", 40);
        rig.SignIn();
        rig.Open("المخزون");
        rig.Click("مرتجعات المورّدين");
        // The return tab first opens with no active supplier, and one is added only afterwards.
        rig.Shell.WaitForAssertion(() => Assert.Contains("لا يوجد مورّد فعّال", rig.Shell.Markup));
        await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), rig.Owner!.AppUserId);

        rig.Click("الصلاحيات");
        // The near-expiry batch is ticked on the expiry tab before moving to the return.
        rig.Shell.WaitForElement(".screen-host tbody input[type=checkbox]").Change(true);
        rig.Click("إرجاع للمورّد");
        // Going back to the return tab must list the supplier added after the tab first opened.
        rig.Shell.WaitForAssertion(() => Assert.Contains(rig.Shell.FindAll("#sr-supplier option"), o => o.TextContent == "مذخر الرافدين"));
        rig.Shell.Find("#sr-supplier").Change("0");
        // Returns 10 of the batch's 40 units.
        rig.Shell.Find(".screen-host tbody input").Input("10");
        rig.Click("ترحيل المرتجع وطباعة السند");
        rig.Approve();
        rig.Shell.WaitForAssertion(() => Assert.Contains("رُحّل سند الإرجاع", rig.Shell.Markup));
    }

    [Fact]
    public async Task Price_import_previews_an_uploaded_csv_and_confirms_the_new_price()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.StockItemAsync("باراسيتامول 500", "6221000000011", 6_000_000, 10);
        rig.SignIn();
        rig.Open("الاستيراد والأسعار");

        rig.Shell.WaitForComponent<InputFile>().UploadFiles(
            InputFileContent.CreateFromText("الاسم,السعر\nباراسيتامول 500,6500\n", "prices.csv"));
        // The preview flags the item's price as changed before the import is confirmed.
        rig.Shell.WaitForAssertion(() => Assert.Contains("تغيّر سعر", rig.Shell.Find(".d-import-prices tbody").TextContent));
        rig.Click("تأكيد الاستيراد");
        // Confirming reports one price updated.
        rig.Shell.WaitForAssertion(() => Assert.Contains("حُدِّث 1 سعرًا", rig.Shell.Markup));
    }

    private static void Fill(ShellRig rig, params (string Selector, string Text)[] fields)
    {
        // Each field gets an Input event, in the order given.
        foreach (var (selector, text) in fields) rig.Shell.Find(selector).Input(text);
    }

    /// <summary>Finds the item by name on a write-off or correction tab (ids prefixed <paramref name="prefix"/>) and picks its batch.</summary>
    private static void PickBatch(ShellRig rig, string prefix, Guid item)
    {
        rig.Shell.WaitForElement($"#{prefix}-query").Input("باراسيتامول");
        rig.Click("بحث");
        // Waiting for the item's option makes sure the search has returned before the item is
        // chosen.
        rig.Shell.WaitForElement($"#{prefix}-matches option[value='{item}']");
        rig.Shell.Find($"#{prefix}-matches").Change(item.ToString());
        // Choosing the item lists its batches, and the first clickable row is selected.
        rig.Shell.WaitForElement(".screen-host tbody tr.clickable").Click();
    }

    /// <summary>An item with one batch of 40 that expires <paramref name="days"/> days from today, so the expiry tab lists it.</summary>
    private static async Task NearExpiryItemAsync(ShellRig rig, string nameAr, int days)
    {
        Guid item = await rig.Get<ItemStore>().CreateAsync(
            new NewItem(nameAr, string.Empty, string.Empty, "tablet", 1, null, "Pack", 400, 400), rig.Owner!.AppUserId);
        await using SqliteConnection connection = rig.Get<IMainDbConnectionSource>().OpenRead();
        var (deviceId, branchId, _, dbInstanceId, wireId) = await SaleContextReader.ReadDeviceIdentityAsync(connection, default);
        var context = new OutboxContext(deviceId, wireId, branchId, dbInstanceId, Guid.NewGuid(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The invariant culture keeps the date in Gregorian yyyy-MM-dd form, whatever the current
        // culture.
        string expiry = DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Receives batch A1 of 40 units under the device's outbox context.
        await rig.Get<ItemBatchStore>().ReceiveAsync(new NewBatch(item, "A1", expiry, 40, 200, 0, 0, 1), context, rig.Owner.AppUserId, "2026-01-01");
    }
}

/*
 * Takes a cashier through the sale screen, its dialogs and their results. StartSellingAsync gives
 * each test an owner with an open shift, one item on the shelf and the sale screen open. Scan adds
 * one unit and waits until the basket's total quantity has grown by one. Outcomes are read from
 * the rendered markup, and ScalarAsync reads stored rows straight from the main database. Prices
 * are seeded in minor units, so 2_000_000 shows as 2000 on screen.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Ui.Shell;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>The sale screen «البيع» and its dialogs, as a cashier drives them through CareApp in the browser.</summary>
public sealed class ScreensTillTests
{
    [Fact]
    public async Task Sale_of_two_items_paid_part_card_part_cash_shows_its_receipt_on_the_print_sheet()
    {
        await using var rig = await StartSellingAsync();
        // A second item at 3_500_000 minor units brings the invoice to 2000 + 3500 = 5500 on
        // screen.
        await rig.StockItemAsync("بروفين", "6281000000042", 3_500_000, 10);
        Scan(rig, "6281000000035");
        Scan(rig, "6281000000042");

        rig.Click("إتمام البيع (F10)");
        rig.Click("مقسّم (Ctrl+S)", ".dialog button");
        // In the split dialog the first money field takes the card amount and the third takes the
        // cash amount.
        rig.Shell.FindAll(".dialog .pay-money")[0].Input("2000");
        rig.Shell.FindAll(".dialog .pay-money")[2].Input("5000");
        // 2000 by card plus 5000 in cash is 7000 against 5500 owed, so 1,500 comes back as change.
        rig.Shell.WaitForAssertion(() => Assert.Equal("1,500", rig.Shell.Find(".pay-change").TextContent.Trim()));
        rig.Click("تأكيد الدفع", ".dialog button");

        rig.Shell.WaitForElement(".print-sheet img");
        Assert.Contains("تمّت الفاتورة", rig.Shell.Find(".sale").TextContent);
        // Cash is stored net of change: 5000 − 1500 = 3500, that is 3500000 in minor units. The
        // inner ORDER BY puts Card before Cash so the joined text has a fixed order.
        Assert.Equal("Card:2000000,Cash:3500000", await ScalarAsync(rig,
            "SELECT group_concat(method || ':' || amount, ',') FROM (SELECT method, amount FROM sale_payments ORDER BY method)"));
    }

    [Fact]
    public async Task Return_of_a_line_taken_from_sale_history()
    {
        await using var rig = await StartSellingAsync();
        Scan(rig, "6281000000035");
        rig.Click("إتمام البيع (F10)");
        // 2000 pays the one item's price exactly, so no change is due.
        rig.Shell.WaitForElement(".dialog .pay-money").Input("2000");
        rig.Click("تأكيد الدفع", ".dialog button");
        rig.Shell.WaitForElement(".print-sheet");
        // The print overlay is closed before F9 goes through the KeyBridge to open the sale
        // history. The returned task is discarded, and the waits below pick up the result.
        rig.Click("إغلاق", ".print-overlay button");

        _ = rig.Shell.FindComponent<KeyBridge>().Instance.OnKey("F9");
        rig.Shell.WaitForElement(".sa-history-sales tbody tr").Click();
        // Typing 1 into the line's field returns one unit of it.
        rig.Shell.WaitForElement(".sa-history-lines tbody input").Input("1");
        rig.Click("تنفيذ المرتجع", ".dialog button");
        rig.Approve();

        rig.Shell.WaitForAssertion(() => Assert.Contains("سُجّل المرتجع", rig.Shell.Find(".dialog").TextContent));
        // After the return the first sale in the history is marked as refunded.
        Assert.Contains("مستردّة", rig.Shell.Find(".sa-history-sales tbody tr").TextContent);
    }

    [Fact]
    public async Task Held_invoice_comes_back_from_the_held_list_and_its_hold_notice_goes()
    {
        await using var rig = await StartSellingAsync();
        Scan(rig, "6281000000035");
        rig.Click("تعليق (F7)");
        rig.Shell.WaitForElement(".dialog input").Input("طاولة 3");
        rig.Click("تعليق", ".dialog button");
        // Holding an invoice empties the basket.
        rig.Shell.WaitForAssertion(() => Assert.Empty(rig.Shell.FindAll(".sale-lines tbody tr")));

        rig.Click("استرجاع (F8)");
        // The id picks the first entry in the held list.
        rig.Shell.WaitForElement("#sa-held-0").Click();
        rig.Click("استرجاع", ".dialog button");

        rig.Shell.WaitForAssertion(() => Assert.Contains("فيتامين سي", rig.Shell.Find(".sale-lines tbody").TextContent));
        // Once the held invoice is brought back, its hold notice must no longer show in the
        // totals.
        Assert.DoesNotContain("عُلّقت الفاتورة", rig.Shell.Find(".sale-totals").TextContent);
    }

    [Fact]
    public async Task Cancelling_the_hold_label_leaves_the_invoice_on_the_screen()
    {
        await using var rig = await StartSellingAsync();
        Scan(rig, "6281000000035");
        rig.Click("تعليق (F7)");
        rig.Click("إلغاء", ".dialog button");

        // Cancelling the label dialog closes it without holding the invoice, so the one line
        // stays.
        rig.Shell.WaitForAssertion(() => Assert.Empty(rig.Shell.FindAll(".dialog")));
        Assert.Single(rig.Shell.FindAll(".sale-lines tbody tr"));
        Assert.DoesNotContain("عُلّقت الفاتورة", rig.Shell.Find(".sale-totals").TextContent);
    }

    [Fact]
    public async Task Selling_more_than_the_shelf_holds_records_the_shortage_and_completes_the_sale()
    {
        // With one unit on the shelf and two scanned, the sale is one unit short. Paying it first
        // needs a stock adjustment with a reason, and the payment then covers 2 × 2000 = 4000.
        await using var rig = await StartSellingAsync(onShelf: 1);
        Scan(rig, "6281000000035");
        Scan(rig, "6281000000035");

        rig.Click("إتمام البيع (F10)");
        rig.Shell.WaitForElement(".dialog select.sa-reason").Change("Breakage");
        rig.Click("تسجيل تعديل ومتابعة", ".dialog button");
        rig.Shell.WaitForElement(".dialog .pay-money").Input("4000");
        rig.Click("تأكيد الدفع", ".dialog button");

        rig.Shell.WaitForAssertion(() => Assert.Contains("تمّت الفاتورة", rig.Shell.Find(".sale").TextContent));
        // The shortage is stored as an AdjustmentIn movement with the reason picked in the dialog.
        Assert.Equal("Breakage", await ScalarAsync(rig, "SELECT reason_code FROM stock_movements WHERE movement_type = 'AdjustmentIn'"));
    }

    [Fact]
    public async Task Invoice_discount_above_the_invoice_is_refused_in_its_dialog_and_the_basket_stays_usable()
    {
        await using var rig = await StartSellingAsync();
        Scan(rig, "6281000000035");

        rig.Click("خصم الفاتورة (F5)");
        // 9000 is more than the 2000 invoice, so the discount must be refused.
        rig.Shell.WaitForElement(".dialog input").Input("9000");
        rig.Click("تطبيق", ".dialog button");

        rig.Shell.WaitForAssertion(() => Assert.Contains("أكبر من إجمالي الفاتورة", rig.Shell.Find(".dialog").TextContent));
        // After the refusal the totals must not show the basket as disabled.
        Assert.DoesNotContain("معطّلة", rig.Shell.Find(".sale-totals").TextContent);
    }

    /// <summary>The owner signs in, opens a shift and comes to the sale screen with one item on the shelf.</summary>
    private static async Task<ShellRig> StartSellingAsync(long onShelf = 10)
    {
        var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.StockItemAsync("فيتامين سي", "6281000000035", 2_000_000, onShelf);
        rig.SignIn();
        rig.Open("الورديّة");
        rig.Click("فتح الورديّة");
        // Selling needs an open shift, so the test waits for the top bar to show it before it
        // opens the sale screen.
        rig.Shell.WaitForAssertion(() => Assert.Contains("مفتوحة", rig.Shell.Find(".topbar").TextContent));
        rig.Open("البيع");
        return rig;
    }

    /// <summary>A barcode typed into the scan box and sent with Enter.</summary>
    private static void Scan(ShellRig rig, string barcode)
    {
        // Column 1 of each line holds its quantity. Summing it counts a repeat scan that raises a
        // quantity as well as a scan that adds a new row; an empty basket sums to 0.
        int before = rig.Shell.FindAll(".sale-lines tbody tr").Sum(r => int.Parse(r.Children[1].TextContent));
        rig.Shell.WaitForElement("#scanbox").Input(barcode);
        rig.Shell.Find("#scanbox").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        rig.Shell.WaitForAssertion(() =>
            Assert.Equal(before + 1, rig.Shell.FindAll(".sale-lines tbody tr").Sum(r => int.Parse(r.Children[1].TextContent))));
    }

    private static async Task<string> ScalarAsync(ShellRig rig, string sql)
    {
        // A read connection from the database source, closed with the command when the method
        // returns.
        await using SqliteConnection connection = rig.Get<IMainDbConnectionSource>().OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // Invariant culture keeps the text from depending on the machine's culture, and a null
        // result becomes an empty string.
        return Convert.ToString(await command.ExecuteScalarAsync(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }
}

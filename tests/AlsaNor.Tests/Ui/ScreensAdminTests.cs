/*
 * Walks the owner's admin screens through ShellRig, which hosts the app shell in bUnit: support
 * tickets and notes, reports, users, staff and payslips, and branches. Each test starts a new rig,
 * signs in, and opens a screen by its Arabic label. It then drives the screen by element ids,
 * button text and CSS selectors. Amounts seeded through stores are a thousand times the shown
 * figure, so 600_000_000 shows as 600,000. Screens update asynchronously, so results are checked
 * with WaitForAssertion rather than read at once.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Data.Hr;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>The owner's screens of the «المزيد» drawer, through CareApp as the web host serves it.</summary>
public sealed class ScreensAdminTests
{
    [Fact]
    public async Task Support_a_ticket_raised_then_closed_is_counted_as_closed()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الدعم");
        rig.Shell.WaitForElement("#sup-subject").Input("الطابعة لا تطبع");
        rig.Shell.Find("#sup-body").Input("الوصل يخرج فارغًا");
        rig.Click("تسجيل التذكرة");
        // The counter line reads one ticket, none closed, once the ticket is saved.
        rig.Shell.WaitForAssertion(() => Assert.Contains("1 تذكرة · مغلقة: 0", rig.Shell.Markup));

        // The row is found by the ticket's subject and clicked, so the close button acts on that
        // ticket.
        rig.Shell.FindAll(".screen-host tbody tr").Single(r => r.TextContent.Contains("الطابعة لا تطبع")).Click();
        rig.Click("إغلاق التذكرة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("1 تذكرة · مغلقة: 1", rig.Shell.Markup));
    }

    [Fact]
    public async Task Reports_top_sellers_show_a_sale_made_at_the_till()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        // The item is stored at 2_000_000, shown as 2,000, with 10 in stock.
        await rig.StockItemAsync("فيتامين سي", "6281000000035", 2_000_000, 10);
        rig.SignIn();
        rig.Open("الورديّة");
        // The test waits for the topbar to show the shift open before moving to the sale screen.
        rig.Click("فتح الورديّة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("مفتوحة", rig.Shell.Find(".topbar").TextContent));
        rig.Open("البيع");
        rig.Shell.WaitForElement("#scanbox").Input("6281000000035");
        // Enter in the scan box adds the item with that barcode as a sale line.
        rig.Shell.Find("#scanbox").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        rig.Shell.WaitForElement(".sale-lines tbody tr");
        rig.Click("إتمام البيع (F10)");
        // Paying 2000 covers the 2,000 price exactly.
        rig.Shell.WaitForElement(".dialog .pay-money").Input("2000");
        rig.Click("تأكيد الدفع", ".dialog button");
        rig.Shell.WaitForAssertion(() => Assert.Contains("تمّت الفاتورة", rig.Shell.Find(".sale").TextContent));

        rig.Open("التقارير");
        rig.Approve();
        // Waiting for the Reports key before the second approval makes sure the screen is open
        // when its load asks again.
        rig.Shell.WaitForAssertion(() => Assert.Equal("Reports", rig.CurrentScreenKey));
        rig.Approve(); // the reports' own load asks the owner again
        rig.Click("الأكثر مبيعًا", ".screen-host .tab");
        rig.Shell.WaitForAssertion(() =>
        {
            var row = rig.Shell.FindAll(".screen-host tbody tr").Single(r => r.TextContent.Contains("فيتامين سي"));
            // One unit sold at 2,000 shows that figure in the item's top-sellers row.
            Assert.Contains("2,000", row.TextContent);
        }, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Users_a_user_added_signs_in_with_their_pin()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("المستخدمون");
        rig.Shell.WaitForElement("#usr-display").Input("سارة");
        rig.Shell.Find("#usr-name").Input("sara");
        rig.Shell.Find("#usr-pin").Input("5678");
        rig.Click("إنشاء الحساب");
        rig.Shell.WaitForAssertion(() => Assert.Contains("أُنشئ الحساب «سارة»", rig.Shell.Markup));

        // The rail-foot button locks the till and brings up the lock veil with a tile per user.
        rig.Shell.Find(".rail-foot button").Click();
        rig.Click("سارة", ".lock-veil .user-tile");
        rig.Shell.Find(".lock-veil .pin-box").Input("5678");
        rig.Shell.Find(".lock-veil .pin-box").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        // The new account is signed in as a cashier, shown beside its display name.
        rig.Shell.WaitForAssertion(() => Assert.Contains("سارة — كاشير", rig.Shell.Find(".rail-foot").TextContent));
    }

    [Fact]
    public async Task Staff_an_employee_added_at_welcome_is_on_the_staff_file()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: false);
        // The five welcome inputs are filled by index, so this order must follow the form's field
        // order.
        string[] owner = ["صيدلية الشفاء", "07700000000", "بغداد", "1234", "1234"];
        for (var i = 0; i < owner.Length; i++) rig.Shell.FindAll(".welcome-card input")[i].Input(owner[i]);
        rig.Click("إنشاء حساب المالك");
        string[] employee = ["EMP-0001", "علي حسن", "صيدلاني", "600000"];
        // The employee form replaces the owner form, so the inputs are waited for and looked up
        // again on each pass.
        for (var i = 0; i < employee.Length; i++) rig.Shell.WaitForElements(".welcome-card input")[i].Input(employee[i]);
        rig.Click("إضافة موظف");
        rig.Shell.WaitForAssertion(() => Assert.Contains("علي حسن", rig.Shell.Find(".welcome-card").TextContent));
        rig.Click("التالي");
        rig.Click("إنهاء");

        rig.SignIn();
        rig.Open("الموظفون");
        rig.Shell.WaitForAssertion(() => Assert.Contains("علي حسن", rig.Shell.Find(".screen-host tbody").TextContent));
        // The wage typed as 600000 comes back formatted with a thousands separator.
        Assert.Equal("600,000", rig.Shell.Find("#st-wage").GetAttribute("value"));
    }

    [Fact]
    public async Task Branches_a_branch_added_waits_for_approval()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الفروع");
        rig.Shell.WaitForElement("input[aria-label='رمز الفرع']").Input("BR2");
        rig.Shell.Find("input[aria-label='اسم الفرع']").Input("فرع الكرادة");
        rig.Click("فرع جديد");
        rig.Shell.WaitForAssertion(() => Assert.Contains(rig.Shell.FindAll(".screen-host tbody tr"),
            r => r.TextContent.Contains("BR2") && r.TextContent.Contains("بانتظار الموافقة")));
    }

    [Fact]
    public async Task Staff_a_payslip_issued_for_an_employee_shows_its_net()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        // The monthly wage is stored as 600_000_000, which the payslip shows as 600,000.
        await rig.Get<EmployeeFileStore>().CreateAsync("EMP-0001", "علي حسن", "صيدلاني", "", "", 600_000_000, "Monthly", rig.Owner!.AppUserId);
        rig.SignIn();
        rig.Open("الموظفون");
        rig.Shell.WaitForElements(".screen-host tbody tr").Single(r => r.TextContent.Contains("علي حسن")).Click();
        rig.Click("كشف الراتب");
        rig.Shell.WaitForElement("#st-pstart").Input("2026-12-01");
        rig.Shell.Find("#st-pend").Input("2026-12-31");
        rig.Shell.Find("#st-bonus").Input("20000");
        rig.Click("إصدار الكشف");
        // The net of 620,000 is the 600,000 wage plus the 20,000 bonus.
        rig.Shell.WaitForAssertion(() => Assert.Contains("الصافي 620,000", rig.Shell.Find(".screen-host").TextContent));
    }

    [Fact]
    public async Task Support_an_internal_note_is_saved_and_listed()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الدعم");
        rig.Click("ملاحظة داخلية");
        rig.Shell.WaitForElement(".screen-host textarea").Input("الطابعة بطيئة عند الزحمة");
        rig.Click("حفظ");
        rig.Shell.WaitForAssertion(() => Assert.Contains("الطابعة بطيئة عند الزحمة", rig.Shell.Find(".screen-host tbody").TextContent));
    }
}

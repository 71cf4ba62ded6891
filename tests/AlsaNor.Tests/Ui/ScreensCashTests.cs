/*
 * Covers the till's cash screens through ShellRig: opening and closing a shift with a count,
 * cashbox expenses, customer debts and their reversal, prescriptions, the dashboard and alerts.
 * Several tests seed state directly through stores or the main database before signing in, then
 * check that the screens pick it up. Seeded state includes a shift left open, a credit sale, an
 * alert row and extra batches. Amounts given to stores are in thousandths of a dinar, hence Dinar,
 * while amounts typed on screens are whole dinars. Two helpers build the seeds: a credit sale
 * inside a new shift, and a received batch carrying an outbox context.
 */
using Bunit;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Tests.Ui.Screens;

/// <summary>Jobs of the shift, cashbox, debts, prescriptions, dashboard and alerts screens, through CareApp as the web host serves it.</summary>
public sealed class ScreensCashTests
{
    /// <summary>
    /// Stored amounts use 1000 units per dinar, so 50 * Dinar is shown as 50.
    /// </summary>
    private const long Dinar = 1000;

    [Fact]
    public async Task Shift_closes_on_a_short_count_with_its_variance_and_prints_the_z_report()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الورديّة");
        rig.Shell.WaitForElement("#shift-float").Input("50");
        rig.Click("فتح الورديّة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("مفتوحة", rig.Shell.Find(".topbar").TextContent));

        rig.Shell.Find("#shift-counted").Input("45");
        rig.Shell.Find("#shift-reason").Input("نقص");
        rig.Click("إغلاق الورديّة");
        // The expected 50 minus the counted 45 gives a shortage of 5, reported with both figures.
        rig.Shell.WaitForAssertion(() => Assert.Contains("عجز 5. المتوقّع 50، المعدود 45.", rig.Shell.Markup));

        rig.Click("طباعة تقرير الورديّة");
        // The report counts as printed once the print sheet shows its image.
        rig.Shell.WaitForElement(".print-sheet img");
    }

    [Fact]
    public async Task Cashbox_records_an_expense_on_the_shift_left_open_before_sign_in()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        // The shift is opened through the store before sign-in, so the cashbox screen has to find
        // an existing shift.
        await rig.Get<CashSessionStore>().OpenAsync(rig.Owner!.AppUserId, 50 * Dinar);
        rig.SignIn();
        rig.Open("الخزينة");
        rig.Shell.WaitForElement("#cash-newcat").Input("الكهرباء");
        rig.Click("إضافة فئة");
        rig.Approve();
        // Two options mean the new category arrived after the approval; the expense then uses the
        // second option.
        rig.Shell.WaitForAssertion(() => Assert.Equal(2, rig.Shell.FindAll("#cash-cat option").Count));

        rig.Shell.Find("#cash-cat").Change(rig.Shell.FindAll("#cash-cat option")[1].GetAttribute("value"));
        rig.Shell.Find("#cash-amount").Input("5");
        rig.Click("تسجيل المصروف");
        rig.Approve();
        // In is the 50 float; out is the 5 expense.
        rig.Shell.WaitForAssertion(() => Assert.Contains("داخل 50 · خارج 5", rig.Shell.Find(".cash-book").TextContent));
    }

    [Fact]
    public async Task Debts_a_collection_on_the_shift_left_open_before_sign_in_is_reversed_on_the_owners_pin_and_the_statement_names_the_reversal()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await SeedCreditSaleAsync(rig, "أبو علي");
        rig.SignIn();
        rig.Open("الديون");
        // First throws until the debts list has loaded, and WaitForAssertion retries the whole
        // lookup and click until it succeeds.
        rig.Shell.WaitForAssertion(() => rig.Shell.FindAll(".screen-host tbody tr").First(r => r.TextContent.Contains("أبو علي")).Click());
        rig.Shell.WaitForElement("#debt-amount").Input("2000");
        rig.Click("استلام الدفعة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("سُجّل التحصيل", rig.Shell.Markup));
        // The 3,000 credit sale less the 2,000 collected leaves 1,000.
        rig.Shell.WaitForAssertion(() => Assert.Contains("الرصيد بعده 1,000 د.ع.", rig.Shell.Markup));

        rig.Shell.Find("#debt-reversal").Input("مبلغ خاطئ");
        rig.Click("إلغاء التحصيل");
        rig.Approve();
        // Once the reversal is approved, the balance returns to the full 3,000 and the statement
        // gains a reversal line.
        rig.Shell.WaitForAssertion(() => Assert.Contains("الرصيد بعده 3,000 د.ع.", rig.Shell.Markup));
        rig.Shell.WaitForAssertion(() => Assert.Contains(rig.Shell.FindAll(".screen-host tbody tr"), r => r.TextContent.Contains("إلغاء تحصيل")));
    }

    [Fact]
    public async Task Debts_the_customer_file_of_the_owner_switches_a_customer_to_wholesale()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await SeedCreditSaleAsync(rig, "أبو علي");
        rig.SignIn();
        rig.Open("الديون");
        rig.Shell.WaitForAssertion(() => rig.Shell.FindAll(".screen-host tbody tr").First(r => r.TextContent.Contains("أبو علي")).Click());
        rig.Click("ملف الزبون");

        rig.Click("اجعله زبون جملة", ".dialog button");
        rig.Shell.WaitForAssertion(() => Assert.Contains("يشتري بسعر الجملة", rig.Shell.Find(".dialog").TextContent));
    }

    [Fact]
    public async Task Prescriptions_a_prescription_without_a_date_is_entered_reviewed_and_dispensed_to_the_sale()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await rig.StockItemAsync("باراسيتامول", "6291041500213", 1_000 * Dinar, 20);
        rig.SignIn();
        rig.Open("الوصفات");
        rig.Shell.WaitForElement("#rx-patient").Input("أحمد كاظم");
        rig.Click("وصفة جديدة");
        rig.Shell.WaitForAssertion(() => Assert.Contains("أُنشئت وصفة جديدة كمسوّدة.", rig.Shell.Markup));

        rig.Shell.Find("#rx-written").Input("PCM");
        rig.Shell.Find("#rx-qty").Input("2");
        rig.Shell.Find("#rx-search").Input("باراسيتامول");
        rig.Click("بحث");
        // A search with one match gives two options, and the second is picked.
        rig.Shell.WaitForAssertion(() => Assert.Equal(2, rig.Shell.FindAll(".rx-match option").Count));
        rig.Shell.Find(".rx-match").Change(rig.Shell.FindAll(".rx-match option")[1].GetAttribute("value"));
        rig.Click("إضافة سطر");
        rig.Click("مراجعة وتسعير");
        rig.Shell.WaitForAssertion(() => Assert.Contains("رُوجعت الوصفة وسُعّرت", rig.Shell.Markup));
        rig.Shell.FindAll(".screen-host tbody tr").First(r => r.TextContent.Contains("PCM")).Click();
        rig.Click("تم هذا الصنف");
        rig.Shell.WaitForAssertion(() => rig.Shell.FindAll(".rx-queue-list tbody tr").Single().Click());

        rig.Click("اصرف الوصفة");
        // Dispensing switches the shell to the sale screen, which then shows the dispensed
        // prescription.
        rig.Shell.WaitForAssertion(() => Assert.Equal("Sale", rig.CurrentScreenKey));
        rig.Shell.WaitForAssertion(() => Assert.Contains("وصفةٌ مصروفة", rig.Shell.Find(".screen-host").TextContent));
    }

    [Fact]
    public async Task Prescriptions_an_insurer_registered_on_its_tab_is_listed_again_after_reopening()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        rig.SignIn();
        rig.Open("الوصفات");
        rig.Click("شركات التأمين", ".screen-host .tab");
        rig.Shell.WaitForElement("#ins-name").Input("الشركة الوطنية للتأمين");
        rig.Click("سجّل");
        rig.Shell.WaitForAssertion(() => Assert.Contains("سُجِّلت الشركة «الشركة الوطنية للتأمين»", rig.Shell.Markup));

        // Leaving for the sale screen and coming back reloads the prescriptions screen, so the
        // insurer must have been stored and not just held on the page.
        rig.Open("البيع");
        rig.Open("الوصفات");
        rig.Click("شركات التأمين", ".screen-host .tab");
        rig.Shell.WaitForAssertion(() => Assert.Contains("الشركة الوطنية للتأمين", rig.Shell.Find(".screen-host tbody").TextContent));
    }

    [Fact]
    public async Task Dashboard_shows_the_days_sales()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        await SeedCreditSaleAsync(rig, "أبو علي");
        rig.SignIn();
        rig.Open("لوحة التحكم");
        // The seeded credit sale of 3,000 dinars counts among the day's sales.
        rig.Shell.WaitForAssertion(() => Assert.Contains("3,000", rig.Shell.Find(".screen-host").TextContent));
    }

    [Fact]
    public async Task Alerts_a_recorded_alert_is_dismissed()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        // The alert is written straight into the alerts table through the main-database write
        // gate. Its id is a big-endian Guid byte array and its creation time is 1.
        await rig.Get<IMainDbWriteGate>().ExecuteAsync(WriteIntent.On("alerts"), async (connection, ct) =>
        {
            await using SqliteCommand insert = WriteGate.CreateCommand(connection);
            insert.CommandText = "INSERT INTO alerts (id, alert_type, severity, title_ar, created_at_utc) VALUES (@id, 'NegativeStock', 'Critical', 'رصيد سالب', 1);";
            insert.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(Guid.NewGuid())));
            return await insert.ExecuteNonQueryAsync(ct);
        });
        rig.SignIn();
        rig.Open("التنبيهات");
        // This retries until exactly one alert row has rendered, then selects it.
        rig.Shell.WaitForAssertion(() => rig.Shell.FindAll(".alc-row").Single().Click());

        rig.Click("أغلق التنبيه");
        rig.Shell.WaitForAssertion(() => Assert.Empty(rig.Shell.FindAll(".alc-row")));
    }

    [Fact]
    public async Task Alerts_unlocking_the_till_refreshes_the_bell_as_a_sign_in_does()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        Guid item = await rig.StockItemAsync("باراسيتامول", "6291041500213", 1_000 * Dinar, 20);
        rig.SignIn();
        // The badge count at sign-in is the baseline.
        int before = int.Parse(rig.Shell.WaitForElement(".alert-bell .bell-badge").TextContent);
        // The till is locked first, so the new batch arrives while nobody is signed in.
        rig.Shell.Find(".rail-foot button").Click();
        await ReceiveAsync(rig, item, "B2", DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd"));

        rig.Unlock();
        // Unlocking has to refresh the badge to one more than the baseline, as a sign-in would.
        rig.Shell.WaitForAssertion(() => Assert.Equal($"{before + 1}", rig.Shell.Find(".alert-bell .bell-badge").TextContent));
    }

    [Fact]
    public async Task Alerts_two_batches_that_read_alike_show_on_the_bell_and_the_shelf_tab()
    {
        await using var rig = await ShellRig.StartAsync(withOwner: true);
        Guid item = await rig.StockItemAsync("باراسيتامول", "6291041500213", 1_000 * Dinar, 20);
        string soon = DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd");
        // These are two batches of the same item with the same expiry date.
        await ReceiveAsync(rig, item, "B2", soon);
        await ReceiveAsync(rig, item, "B3", soon);
        rig.SignIn();

        Assert.NotEqual(string.Empty, rig.Shell.Find(".alert-bell svg path").GetAttribute("d"));
        rig.Shell.Find(".alert-bell button").Click();
        // Each batch gets its own bell line naming the item.
        rig.Shell.WaitForAssertion(() => Assert.Equal(2, rig.Shell.FindAll(".bell-line").Count(l => l.TextContent.Contains("باراسيتامول"))));

        rig.Open("التنبيهات");
        rig.Click("من الرفوف", ".screen-host .tab span");
        rig.Shell.WaitForAssertion(() => Assert.Equal(2, rig.Shell.FindAll(".alc-grid tbody tr").Count(r => r.TextContent.Contains("باراسيتامول"))));
    }

    /// <summary>A shift of the owner's, and a credit sale of 3,000 to a new customer in it.</summary>
    private static async Task SeedCreditSaleAsync(ShellRig rig, string customerName)
    {
        // The shift is opened with a zero float.
        Guid session = (await rig.Get<CashSessionStore>().OpenAsync(rig.Owner!.AppUserId, 0)).CashSessionId;
        Guid item = await rig.StockItemAsync("شراب", "6221234567890", 3_000 * Dinar, 5);
        Guid customer = await rig.Get<CustomerStore>().CreateAsync(customerName, "0771", true, null);
        // One line of the 3,000-dinar item, paid by a single Credit payment of 3,000, leaves the
        // new customer owing the full amount.
        await rig.Get<SaleCommitService>().CommitAsync(new SaleDraft(
            rig.Owner.AppUserId, session, customer, null, [new SaleDraftLine(item, 1, 0)],
            [new SaleDraftPayment("Credit", 3_000 * Dinar, 0, 0, string.Empty, string.Empty)], 0, [], string.Empty));
    }

    /// <summary>Receives one more batch of <paramref name="item"/> expiring on <paramref name="expiry"/>.</summary>
    private static async Task ReceiveAsync(ShellRig rig, Guid item, string batchNo, string expiry)
    {
        // The device, branch and database identity are read from the main database to build the
        // outbox context that the batch store takes.
        await using SqliteConnection connection = rig.Get<IMainDbConnectionSource>().OpenRead();
        var (deviceId, branchId, _, dbInstanceId, wireId) = await SaleContextReader.ReadDeviceIdentityAsync(connection, default);
        // Each receipt gets a new Guid and the current Unix time in milliseconds.
        var context = new OutboxContext(deviceId, wireId, branchId, dbInstanceId, Guid.NewGuid(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Receives three units under the given batch number and expiry.
        await rig.Get<ItemBatchStore>().ReceiveAsync(new NewBatch(item, batchNo, expiry, 3, 500, 0, 0, 1), context, rig.Owner!.AppUserId, "2030-01-01");
    }
}

/*
 * Integration tests for cash shifts, sale commits, held drafts, returns, customer debt, expenses,
 * the day report and the cash book. Each runs on a main database that InitializeAsync starts and
 * provisions with an owner and that DisposeAsync disposes and deletes. xUnit creates a class
 * instance per test, so every test gets its own database. AddItemAsync inserts items through the
 * write gate and ReceiveAsync stocks them through ItemBatchStore. Draft, Cash and Tender build the
 * sale inputs, and OnHandAsync reads a batch's quantity back to show what a commit or return
 * changed.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Security;
using AlsaNor.Data;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Tests.Data.Sales;

/// <summary>
/// The sales and cash jobs on a real main database: shifts, sales, drafts, returns, debts, expenses
/// and the day report and cash book over them. Money is in milli units (1 IQD = 1000).
/// </summary>
public sealed class SalesJobsTests : IAsyncLifetime
{
    private const long Dinar = 1000;
    private MainDatabaseHost _host = null!;
    private SignedInUser _owner = null!;

    public async Task InitializeAsync()
    {
        _host = await MainDatabaseHost.StartAsync(configure: services =>
        {
            // DrawerOpenRecorder is registered here for the day-report test's no-sale drawer kick.
            services.AddSingleton<DrawerOpenRecorder>();
        });
        _owner = await _host.Get<FirstRunProvisioner>().ProvisionAsync(new FirstRunDetails("صيدلية", "0770", "بغداد", "1234"));
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        MainDatabaseHost.Delete(_host.DataRoot);
    }

    [Fact]
    public async Task A_shift_opens_is_handed_over_and_closes_with_its_z_report()
    {
        CashSessionStore sessions = _host.Get<CashSessionStore>();
        Guid cashier = await _host.Get<AppUserStore>().CreateAsync("sara", "سارة", PosRole.Cashier, "5678", _owner.AppUserId);
        // The 50,000 float becomes the session's expected cash, which the handover later compares
        // against the count.
        OpenedCashSession first = await sessions.OpenAsync(_owner.AppUserId, 50_000 * Dinar);
        Assert.Equal(first.CashSessionId, await sessions.FindOpenAsync(_owner.AppUserId));
        // One user cannot hold two open sessions, so a second open is refused whatever its float.
        await Assert.ThrowsAsync<CashSessionAlreadyOpenException>(() => sessions.OpenAsync(_owner.AppUserId, 0));

        // A short count without a reason is refused but kept; a different second count is refused.
        await Assert.ThrowsAsync<CashVarianceReasonRequiredException>(
            () => sessions.HandoverAsync(first.CashSessionId, _owner.AppUserId, cashier, 49_000 * Dinar, ""));
        // The refused handover opened no session for the cashier.
        Assert.Null(await sessions.FindOpenAsync(cashier));
        await Assert.ThrowsAsync<CashCountAlreadySubmittedException>(
            () => sessions.HandoverAsync(first.CashSessionId, _owner.AppUserId, cashier, 48_000 * Dinar, "عد"));

        // Repeating the first count of 49,000, now with a reason, succeeds. The owner's session
        // closes with expected 50,000, counted 49,000 and a variance of -1,000, and the cashier's
        // new session starts with the counted 49,000 as its expected cash.
        CashDrawerHandover handover = await sessions.HandoverAsync(
            first.CashSessionId, _owner.AppUserId, cashier, 49_000 * Dinar, "نقص ورقة");
        Assert.Equal(new ClosedCashSession(first.CashSessionId, 50_000 * Dinar, 49_000 * Dinar, -1_000 * Dinar), handover.HandedOver);
        Assert.Null(await sessions.FindOpenAsync(_owner.AppUserId));
        CashSessionSnapshot received = await sessions.PeekAsync(handover.Received.CashSessionId);
        Assert.Equal((49_000 * Dinar, cashier), (received.ExpectedCashMinor, received.OpenedByAppUserId));

        // The owner cannot close the session the cashier received. The cashier closes it counting
        // the full 49,000 for a variance of 0, after which it can no longer be peeked.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => sessions.CloseAsync(received.CashSessionId, _owner.AppUserId, 49_000 * Dinar, ""));
        ClosedCashSession closed = await sessions.CloseAsync(received.CashSessionId, cashier, 49_000 * Dinar, "");
        Assert.Equal(0, closed.VarianceMinor);
        await Assert.ThrowsAsync<CashSessionNotOpenException>(() => sessions.PeekAsync(received.CashSessionId));

        // The Z report is composed for the first, handed-over session and carries that session's
        // number as its reference.
        var report = await _host.Get<ShiftReportDocumentComposer>().ComposeAsync(first.CashSessionId);
        Assert.Equal(first.SessionNumber, report!.Reference);
        await sessions.MarkZReportPrintedAsync(first.CashSessionId);
    }

    [Fact]
    public async Task A_cash_sale_of_two_items_takes_the_earliest_expiring_batch_first()
    {
        // With a zero float, expected cash is only what the sale brings in.
        Guid session = (await _host.Get<CashSessionStore>().OpenAsync(_owner.AppUserId, 0)).CashSessionId;
        // A pack price of 5,000 over 10 units gives 500 per base unit.
        Guid boxed = await AddItemAsync("أموكسيسيلين", unitsPerPack: 10, packPrice: 5_000 * Dinar);
        Guid single = await AddItemAsync("شراب", unitsPerPack: 1, packPrice: 2_000 * Dinar);
        // Batch L1 expires before L2 even though it is received second.
        Guid late = await ReceiveAsync(boxed, "L2", "2031-09-30", 20);
        Guid early = await ReceiveAsync(boxed, "L1", "2031-03-31", 4);
        await ReceiveAsync(single, "S1", "2031-01-31", 5);

        // Ten base units of the boxed item (one pack, 5,000) plus one of the single item (2,000)
        // total 7,000. The 10 take all 4 of L1 first and then 6 of L2, so the sale has three
        // lines.
        SaleCommitResult sale = await _host.Get<SaleCommitService>().CommitAsync(Draft(
            session, null, [new SaleDraftLine(boxed, 10, 0), new SaleDraftLine(single, 1, 0)],
            [Cash(10_000 * Dinar)]));

        Assert.Equal(7_000 * Dinar, sale.Totals.TotalMinor);
        Assert.Equal([(early, 4L), (late, 6L), (sale.Lines[2].ItemBatchId, 1L)], sale.Lines.Select(l => (l.ItemBatchId, l.QtyBase)));
        CommittedTender cash = Assert.Single(sale.Payments);
        // Tendering 10,000 against 7,000 records 7,000 as paid and 3,000 as change, and only the
        // 7,000 enters the drawer.
        Assert.Equal((7_000 * Dinar, 3_000 * Dinar), (cash.AmountMinor, cash.ChangeMinor));
        Assert.Equal((0L, 14L), (await OnHandAsync(early), await OnHandAsync(late)));
        Assert.Equal(7_000 * Dinar, (await _host.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
        ReceiptDocument receipt = (await _host.Get<SaleReceiptComposer>().ComposeAsync(sale.SaleId))!;
        // The receipt shows 2 entries for the two items, although the sale has three batch lines.
        Assert.Equal((2, sale.InvoiceNumber), (receipt.Items.Count, receipt.InvoiceNumber));
    }

    [Fact]
    public async Task A_sale_is_refused_whole_on_short_or_expired_stock_and_on_a_closed_shift()
    {
        CashSessionStore sessions = _host.Get<CashSessionStore>();
        Guid session = (await sessions.OpenAsync(_owner.AppUserId, 0)).CashSessionId;
        Guid fresh = await AddItemAsync("شراب", unitsPerPack: 1, packPrice: 2_000 * Dinar);
        Guid stale = await AddItemAsync("مرهم", unitsPerPack: 1, packPrice: 2_000 * Dinar);
        Guid batch = await ReceiveAsync(fresh, "S1", "2031-01-31", 2);
        await ReceiveAsync(stale, "E1", "2020-01-31", 5);
        SaleCommitService sales = _host.Get<SaleCommitService>();

        // The two lines ask for 1 + 2 = 3 from a batch holding 2. The shortage reports 1
        // available, which is what remains after the first line's 1.
        StockShortageException shortage = await Assert.ThrowsAsync<StockShortageException>(() => sales.CommitAsync(Draft(
            session, null, [new SaleDraftLine(fresh, 1, 0), new SaleDraftLine(fresh, 2, 0)], [Cash(6_000 * Dinar)])));
        Assert.Equal((ShortageReason.InsufficientQuantity, 1L), (shortage.Reason, shortage.AvailableQtyBase));
        // The stale item's only batch expired in 2020, so the refusal names expiry rather than
        // quantity.
        StockShortageException expired = await Assert.ThrowsAsync<StockShortageException>(() => sales.CommitAsync(Draft(
            session, null, [new SaleDraftLine(stale, 1, 0)], [Cash(2_000 * Dinar)])));
        Assert.Equal(ShortageReason.AllBatchesExpired, expired.Reason);
        // Neither refused sale took any stock, so the batch still holds 2.
        Assert.Equal(2, await OnHandAsync(batch));

        // Once the shift is closed, a sale against it is refused and stock again stays at 2.
        await sessions.CloseAsync(session, _owner.AppUserId, 0, string.Empty);
        await Assert.ThrowsAsync<CashSessionNotOpenException>(() => sales.CommitAsync(Draft(
            session, null, [new SaleDraftLine(fresh, 1, 0)], [Cash(2_000 * Dinar)])));
        Assert.Equal(2, await OnHandAsync(batch));
    }

    [Fact]
    public async Task A_split_cash_card_credit_sale_is_held_to_the_customers_credit_limit()
    {
        Guid session = (await _host.Get<CashSessionStore>().OpenAsync(_owner.AppUserId, 0)).CashSessionId;
        Guid item = await AddItemAsync("شراب", unitsPerPack: 1, packPrice: 2_000 * Dinar);
        Guid batch = await ReceiveAsync(item, "S1", "2031-01-31", 10);
        CustomerStore customers = _host.Get<CustomerStore>();
        Guid customer = await customers.CreateAsync("علي", "0771", isCreditAllowed: true, creditLimitMinor: 5_000 * Dinar);

        // 3 × 2,000 = 6,000 is split into 1,000 cash, 2,000 card and 3,000 credit. The payments
        // keep the order given, and the credit part becomes the customer's outstanding balance.
        SaleCommitResult split = await _host.Get<SaleCommitService>().CommitAsync(Draft(
            session, customer, [new SaleDraftLine(item, 3, 0)],
            [Cash(1_000 * Dinar), Tender("Card", 2_000 * Dinar), Tender("Credit", 3_000 * Dinar)]));
        Assert.Equal(["Cash", "Card", "Credit"], split.Payments.Select(p => p.Method));
        // The state reads as credit allowed, a limit of 5,000 and 3,000 outstanding.
        Assert.Equal((true, 5_000 * Dinar, 3_000 * Dinar), await customers.ReadCreditStateAsync(customer));

        // 3,000 owed + 4,000 more passes the 5,000 limit: nothing of the sale is kept.
        await Assert.ThrowsAsync<CreditLimitExceededException>(() => _host.Get<SaleCommitService>().CommitAsync(Draft(
            session, customer, [new SaleDraftLine(item, 2, 0)], [Tender("Credit", 4_000 * Dinar)])));
        Assert.Equal(3_000 * Dinar, (await customers.ReadCreditStateAsync(customer)).OutstandingMinor);
        // The refused sale took no stock, leaving 10 - 3 = 7, and the debtor list still shows the
        // one customer at 3,000.
        Assert.Equal(7, await OnHandAsync(batch));
        Assert.Equal(3_000 * Dinar, Assert.Single(await _host.Get<CustomerDebtReader>().ReadDebtorsAsync()).BalanceMinor);
    }

    [Fact]
    public async Task A_held_draft_is_listed_and_resumed_with_its_basket()
    {
        SaleDraftStore drafts = _host.Get<SaleDraftStore>();
        Guid draftId = Guid.NewGuid();
        // A Draft-state save with a one-line payload becomes the owner's active basket.
        await drafts.SaveAsync(draftId, _owner.AppUserId, null, SaleDraftState.Draft, string.Empty, """{"lines":[1]}""", 1);
        Assert.Equal(draftId, (await drafts.FindActiveForAsync(_owner.AppUserId))!.DraftId);

        // Holding rewrites state and label; a null payload keeps the basket already saved.
        await drafts.SaveAsync(draftId, _owner.AppUserId, null, SaleDraftState.Held, "زبون ينتظر", null, 1);
        // Once held, the draft is no longer the active basket but appears in the held list with
        // its label and a line count of 1.
        Assert.Null(await drafts.FindActiveForAsync(_owner.AppUserId));
        SaleDraftSummary held = Assert.Single(await drafts.ListHeldAsync());
        Assert.Equal((draftId, "زبون ينتظر", 1), (held.DraftId, held.Label, held.LineCount));

        StoredSaleDraft resumed = (await drafts.ReadAsync(draftId))!;
        Assert.Equal(("""{"lines":[1]}""", SaleDraftState.Held), (resumed.PayloadJson, resumed.State));
        // Deleting the draft also removes it from the held list.
        await drafts.DeleteAsync(draftId);
        Assert.Empty(await drafts.ListHeldAsync());
    }

    [Fact]
    public async Task Part_of_a_sale_is_returned_to_its_batch_and_refunded_from_the_drawer()
    {
        Guid session = (await _host.Get<CashSessionStore>().OpenAsync(_owner.AppUserId, 0)).CashSessionId;
        Guid boxed = await AddItemAsync("أموكسيسيلين", unitsPerPack: 10, packPrice: 5_000 * Dinar);
        Guid early = await ReceiveAsync(boxed, "L1", "2031-03-31", 4);
        await ReceiveAsync(boxed, "L2", "2031-09-30", 20);
        // The 10 units take 4 from L1 and 6 from L2, so Lines[0] is the L1 line of 4.
        SaleCommitResult sale = await _host.Get<SaleCommitService>().CommitAsync(Draft(
            session, null, [new SaleDraftLine(boxed, 10, 0)], [Cash(5_000 * Dinar)]));

        SaleReturnService returns = _host.Get<SaleReturnService>();
        // Returning all 4 of that line as Sellable refunds 4 × 500 = 2,000 in cash. It puts the 4
        // back on L1 and lowers expected cash from 5,000 to 3,000.
        SaleReturnResult returned = await returns.ReturnAsync(new SaleReturnRequest(
            sale.SaleId, _owner.AppUserId, session, null, "غير مناسب", "Cash",
            [new SaleReturnLineRequest(sale.Lines[0].SaleLineId, 4, true, "Sellable")]));

        Assert.Equal(2_000 * Dinar, returned.TotalRefundMinor);
        Assert.Equal(4, await OnHandAsync(early));
        Assert.Equal(3_000 * Dinar, (await _host.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
        // That line has nothing left to return, so even 1 more unit is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => returns.ReturnAsync(new SaleReturnRequest(
            sale.SaleId, _owner.AppUserId, session, null, "غير مناسب", "Cash",
            [new SaleReturnLineRequest(sale.Lines[0].SaleLineId, 1, true, "Sellable")])));
    }

    [Fact]
    public async Task A_debt_collection_lowers_the_balance_and_its_one_reversal_restores_it()
    {
        Guid session = (await _host.Get<CashSessionStore>().OpenAsync(_owner.AppUserId, 0)).CashSessionId;
        Guid item = await AddItemAsync("شراب", unitsPerPack: 1, packPrice: 3_000 * Dinar);
        await ReceiveAsync(item, "S1", "2031-01-31", 5);
        // Credit is allowed, and both the phone and the limit are null.
        Guid customer = await _host.Get<CustomerStore>().CreateAsync("علي", null, true, null);
        await _host.Get<SaleCommitService>().CommitAsync(Draft(
            session, customer, [new SaleDraftLine(item, 1, 0)], [Tender("Credit", 3_000 * Dinar)]));

        CustomerDebtCollectionService collections = _host.Get<CustomerDebtCollectionService>();
        // Collecting 2,000 in cash of the 3,000 owed leaves 1,000 and adds 2,000 to the drawer's
        // expected cash.
        DebtPaymentResult paid = await collections.CollectAsync(new DebtPaymentRequest(
            customer, 2_000 * Dinar, "Cash", null, null, session, _owner.AppUserId, null, null));
        Assert.Equal(1_000 * Dinar, paid.BalanceAfterMinor);
        Assert.Equal(2_000 * Dinar, (await _host.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);

        // The reversal is a payment of -2,000 that restores the balance to 3,000 and takes the
        // cash back out, down to 0. A second reversal is refused.
        DebtPaymentResult reversed = await collections.ReverseAsync(paid.CustomerPaymentId, _owner.AppUserId, "خطأ في المبلغ");
        Assert.Equal((-2_000 * Dinar, 3_000 * Dinar), (reversed.AmountMinor, reversed.BalanceAfterMinor));
        await Assert.ThrowsAsync<PaymentAlreadyReversedException>(
            () => collections.ReverseAsync(paid.CustomerPaymentId, _owner.AppUserId, "مرة ثانية"));
        Assert.Equal(0, (await _host.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
        // The statement's running balance reads 3,000 after the sale, 1,000 after the payment and
        // 3,000 again after the reversal.
        Assert.Equal(
            [("Sale", 3_000 * Dinar), ("Payment", 1_000 * Dinar), ("PaymentReversal", 3_000 * Dinar)],
            (await _host.Get<CustomerDebtReader>().ReadStatementAsync(customer)).Select(r => (r.Kind, r.RunningBalanceMinor)));
    }

    [Fact]
    public async Task An_expense_is_paid_out_under_its_category_and_reversed_once()
    {
        Guid session = (await _host.Get<CashSessionStore>().OpenAsync(_owner.AppUserId, 10_000 * Dinar)).CashSessionId;
        Guid category = await _host.Get<ExpenseCategoryStore>().CreateAsync("تنظيف", _owner.AppUserId);
        ExpenseService expenses = _host.Get<ExpenseService>();
        // The 1,500 expense is paid from the drawer: 10,000 - 1,500 = 8,500.
        RecordedExpense paid = await expenses.RecordAsync(new ExpenseRequest(session, category, 1_500 * Dinar, "مواد تنظيف", _owner.AppUserId, null));
        Assert.Equal(8_500 * Dinar, (await _host.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);

        // The reversal adds a line rather than deleting the expense, and a second reversal is
        // refused.
        await expenses.ReverseAsync(paid.ExpenseId, "قيد عكسي", _owner.AppUserId, null);
        await Assert.ThrowsAsync<ExpenseAlreadyReversedException>(
            () => expenses.ReverseAsync(paid.ExpenseId, "قيد عكسي", _owner.AppUserId, null));
        // The book lists the float of +10,000, the expense of -1,500 and its +1,500 reversal
        // flagged as IsReversal. Both expense lines carry the category name, and the running
        // balance ends back at 10,000.
        CashBook book = (await _host.Get<CashBookReader>().ReadAsync(session))!;
        Assert.Equal(
            [(CashBookClass.OpeningFloat, 10_000 * Dinar, false), (CashBookClass.Expense, -1_500 * Dinar, false), (CashBookClass.Expense, 1_500 * Dinar, true)],
            book.Lines.Select(l => (l.Class, l.AmountMinor, l.IsReversal)));
        Assert.All(book.Lines.Skip(1), l => Assert.Equal("تنظيف", l.ExpenseCategoryAr));
        Assert.Equal(10_000 * Dinar, book.Lines[^1].RunningBalanceMinor);
    }

    [Fact]
    public async Task The_day_report_and_the_cash_book_show_the_days_sales_returns_collections_expenses_and_drawer_moves()
    {
        Guid session = (await _host.Get<CashSessionStore>().OpenAsync(_owner.AppUserId, 10_000 * Dinar)).CashSessionId;
        Guid item = await AddItemAsync("شراب", unitsPerPack: 1, packPrice: 2_000 * Dinar);
        await ReceiveAsync(item, "S1", "2031-01-31", 10);
        Guid customer = await _host.Get<CustomerStore>().CreateAsync("علي", null, true, null);
        SaleCommitService sales = _host.Get<SaleCommitService>();
        // Each sale is 1 × 2,000: one paid in cash, the other on credit to the customer.
        SaleCommitResult cash = await sales.CommitAsync(Draft(session, null, [new SaleDraftLine(item, 1, 0)], [Cash(2_000 * Dinar)]));
        await sales.CommitAsync(Draft(session, customer, [new SaleDraftLine(item, 1, 0)], [Tender("Credit", 2_000 * Dinar)]));
        await _host.Get<CustomerDebtCollectionService>().CollectAsync(new DebtPaymentRequest(
            customer, 1_000 * Dinar, "Cash", null, null, session, _owner.AppUserId, null, null));
        Guid category = await _host.Get<ExpenseCategoryStore>().CreateAsync("نقل", _owner.AppUserId);
        await _host.Get<ExpenseService>().RecordAsync(new ExpenseRequest(session, category, 500 * Dinar, "أجرة", _owner.AppUserId, null));
        // A pay-in of 3,000 into the drawer, followed by a drawer kick recorded with reason
        // NoSale.
        await _host.Get<DrawerCashService>().RecordAsync(new DrawerCashRequest(
            session, DrawerCashKind.PayIn, 3_000 * Dinar, true, "فكة", _owner.AppUserId, null));
        await _host.Get<DrawerOpenRecorder>().RecordAsync(new DrawerKickRequest(
            _owner.AppUserId, _owner.AppUserId, DrawerOpenReason.NoSale, null, "فتح الدرج بلا بيع", session));
        // Returning the cash sale's single unit refunds its 2,000 in cash.
        await _host.Get<SaleReturnService>().ReturnAsync(new SaleReturnRequest(
            cash.SaleId, _owner.AppUserId, session, null, "تالف", "Cash", [new SaleReturnLineRequest(cash.Lines[0].SaleLineId, 1, true, "Sellable")]));

        // The sales figure keeps the returned sale: the totals show 4,000 for the two sales and a
        // count of 2. Otherwise they show the amounts moved here: 2,000 cash, 2,000 on credit, the
        // 2,000 return, the 3,000 pay-in, -500 for the expense and the 1,000 collection.
        DayReport day = await _host.Get<DayReportReader>().ReadAsync(cash.BusinessDate);
        Assert.Equal(
            new ShiftTotals(4_000 * Dinar, 2_000 * Dinar, 0, 2_000 * Dinar, 2_000 * Dinar, 3_000 * Dinar, -500 * Dinar, 1_000 * Dinar, 2),
            day.Totals);
        // Cost of goods is 2 units sold at the received cost of 100, which is 200, so gross profit
        // is 4,000 - 200 = 3,800. The one session is still open.
        Assert.Equal((200 * Dinar, 3_800 * Dinar, 1), (day.CostOfGoodsMinor, day.GrossProfitMinor, day.OpenSessionCount));

        CashBook book = (await _host.Get<CashBookReader>().ReadAsync(session))!;
        Assert.Equal(
            [CashBookClass.OpeningFloat, CashBookClass.CashSale, CashBookClass.CreditSale, CashBookClass.Expense, CashBookClass.Other,
             CashBookClass.Other, CashBookClass.Return],
            book.Lines.Select(l => l.Class));
        // The 16,000 in matches the float of 10,000 plus the 2,000 cash sale, the 1,000 collection
        // and the 3,000 pay-in. The -2,500 out is the 500 expense plus the 2,000 refund. The last
        // running balance, 13,500, equals the session's expected cash.
        Assert.Equal((16_000 * Dinar, -2_500 * Dinar), (book.TotalInMinor, book.TotalOutMinor));
        Assert.Equal((await _host.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor, book.Lines[^1].RunningBalanceMinor);
    }

    /// <summary>
    /// Builds a sale draft as the owner on the given session with an optional customer. The zero
    /// and empty arguments are passed as they stand.
    /// </summary>
    private SaleDraft Draft(Guid session, Guid? customer, IReadOnlyList<SaleDraftLine> lines, IReadOnlyList<SaleDraftPayment> payments) =>
        new(_owner.AppUserId, session, customer, null, lines, payments, 0, [], string.Empty);

    /// <summary>
    /// A cash tender passes the same value as both amount and tendered. The commit then records the
    /// due amount and the change, as the FEFO test shows with 10,000 against 7,000.
    /// </summary>
    private static SaleDraftPayment Cash(long tendered) => new("Cash", tendered, tendered, 0, string.Empty, string.Empty);

    /// <summary>
    /// A non-cash tender, with tendered set to 0.
    /// </summary>
    private static SaleDraftPayment Tender(string method, long amount) => new(method, amount, 0, 0, string.Empty, string.Empty);

    /// <summary>
    /// Inserts an item through the write gate, declaring the items table. The sku is the id in N
    /// format, so each sku is unique. The default unit price is the pack price divided by the units
    /// per pack using integer division, for example 5,000,000 / 10 = 500,000.
    /// </summary>
    private async Task<Guid> AddItemAsync(string name, int unitsPerPack, long packPrice)
    {
        Guid id = Ids.NewId();
        await _host.Get<IMainDbWriteGate>().ExecuteAsync(WriteIntent.On("items"), async (connection, ct) =>
        {
            await using SqliteCommand command = WriteGate.CreateCommand(connection);
            command.CommandText = """
                INSERT INTO items (id, sku, name_ar, base_unit_code, units_per_pack, sale_mode, pack_sale_price,
                                   default_sale_price, created_at_utc, updated_at_utc)
                VALUES (@id, @sku, @name, 'tablet', @units, 'Pack', @pack, @unit, 0, 0);
                """;
            command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(id)));
            command.Parameters.Add(new SqliteParameter("@sku", id.ToString("N")));
            command.Parameters.Add(new SqliteParameter("@name", name));
            command.Parameters.Add(new SqliteParameter("@units", unitsPerPack));
            command.Parameters.Add(new SqliteParameter("@pack", packPrice));
            command.Parameters.Add(new SqliteParameter("@unit", packPrice / unitsPerPack));
            return await command.ExecuteNonQueryAsync(ct);
        });
        return id;
    }

    /// <summary>
    /// Receives a batch through ItemBatchStore with an outbox context built from the device
    /// identity, a fresh Guid and the current time. Each unit costs 100 dinars, which is the source
    /// of the day report's cost of goods.
    /// </summary>
    private async Task<Guid> ReceiveAsync(Guid itemId, string batchNo, string expiry, long qty)
    {
        await using SqliteConnection connection = _host.Get<IMainDbConnectionSource>().OpenRead();
        var (deviceId, branchId, _, dbInstanceId, wireId) = await SaleContextReader.ReadDeviceIdentityAsync(connection, default);
        var context = new OutboxContext(deviceId, wireId, branchId, dbInstanceId, Guid.NewGuid(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return await _host.Get<ItemBatchStore>().ReceiveAsync(
            new NewBatch(itemId, batchNo, expiry, qty, 100 * Dinar, 0, 0, 1), context, _owner.AppUserId, "2030-01-01");
    }

    /// <summary>
    /// Reads a batch's stored on-hand quantity directly. SQLite returns integers as Int64, so the
    /// scalar is cast to long.
    /// </summary>
    private async Task<long> OnHandAsync(Guid batchId)
    {
        await using SqliteConnection connection = _host.Get<IMainDbConnectionSource>().OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT qty_on_hand_base FROM item_batches WHERE id = @id;";
        command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(batchId)));
        return (long)(await command.ExecuteScalarAsync())!;
    }
}

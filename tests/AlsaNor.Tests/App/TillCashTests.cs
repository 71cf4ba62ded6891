/*
 * Drives the till's money screens on a real database through TillRig, with a fresh rig made in
 * InitializeAsync and disposed after each test. Each test resolves a view model, sets the text its
 * screen would, runs its command, then checks both the Arabic message and the stored state through
 * CashSessionStore, CashBookReader or a raw SQL count. Amounts are typed as whole dinars and
 * compared as multiples of Dinar against minor-unit fields. Owner approvals go through the rig's
 * approver, armed by OwnerApprovesWith before the command runs; printed output is read back from
 * the rig's Printer.
 */
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;
using static AlsaNor.Tests.App.TillRig;

namespace AlsaNor.Tests.App;

/// <summary>
/// The till's money screens on a real database: the shift, the cashbox, the no-sale drawer and the customer's debt,
/// each driven through its view model and real gateway as the screen drives it.
/// </summary>
public sealed class TillCashTests : IAsyncLifetime
{
    /// <summary>
    /// Set by InitializeAsync before each test, so the null-forgiving default is never read.
    /// </summary>
    private TillRig _rig = null!;

    public async Task InitializeAsync() => _rig = await TillRig.StartAsync();

    public async Task DisposeAsync() => await _rig.DisposeAsync();

    [Fact]
    public async Task A_shift_is_refused_on_an_empty_float_opened_closed_short_only_with_a_reason_and_its_z_report_printed()
    {
        ShiftViewModel shift = _rig.Get<ShiftViewModel>();
        shift.OpeningFloatText = "";
        await shift.OpenShiftCommand.ExecuteAsync(null);
        // An empty float is refused with a message, and no shift is opened.
        Assert.Equal(("أدخل رصيدًا افتتاحيًّا صحيحًا بالدينار.", false), (shift.ErrorMessageAr, shift.HasOpenShift));

        shift.OpeningFloatText = "50000";
        await shift.OpenShiftCommand.ExecuteAsync(null);
        Assert.True(shift.HasOpenShift);
        // The session id is kept to build the expected close record below.
        Guid session = _rig.Get<PosSession>().CashSessionId!.Value;

        // Counting 49000 against an expected 50000 is short by 1000, so the close is refused
        // without a reason and the shift stays open.
        shift.CountedCashText = "49000";
        await shift.CloseShiftCommand.ExecuteAsync(null);
        Assert.True(shift.HasOpenShift);
        Assert.NotEqual(string.Empty, shift.ErrorMessageAr);

        shift.VarianceReason = "نقص ورقة";
        await shift.CloseShiftCommand.ExecuteAsync(null);
        // Once a reason is given the close goes through: opening 50000, counted 49000, variance
        // 49000 − 50000 = −1000.
        Assert.Equal(new ClosedCashSession(session, 50_000 * Dinar, 49_000 * Dinar, -1_000 * Dinar), shift.LastClose);
        Assert.False(shift.HasOpenShift);
        Assert.Null(await _rig.Get<CashSessionStore>().FindOpenAsync(_rig.Cashier.AppUserId));

        await shift.PrintShiftReportCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, shift.ErrorMessageAr);
        // IndexOf must be above zero, so the sequence has to appear after the start of the printed
        // bytes.
        Assert.True(_rig.Printer.AllBytes.AsSpan().IndexOf(new byte[] { 0x1D, 0x56 }) > 0, "the Z report was printed and cut");
    }

    [Fact]
    public async Task The_drawer_is_handed_over_to_another_cashier_who_proves_himself_and_not_to_the_same_one()
    {
        Guid ali = await _rig.Get<AppUserStore>().CreateAsync("ali", "علي", PosRole.Cashier, "4321", _rig.Owner.AppUserId);
        ShiftViewModel shift = _rig.Get<ShiftViewModel>();
        shift.OpeningFloatText = "20000";
        await shift.OpenShiftCommand.ExecuteAsync(null);
        shift.CountedCashText = "20000";

        // Handing the drawer to the cashier already holding it is refused, and the shift stays
        // open.
        shift.IncomingCashierPrompt = () => Task.FromResult<(Guid, string)?>((_rig.Cashier.AppUserId, "5678"));
        await shift.HandOverDrawerCommand.ExecuteAsync(null);
        Assert.Equal(("الدرج بيدك أصلًا. اختر الكاشير الذي يستلمه.", true), (shift.ErrorMessageAr, shift.HasOpenShift));

        shift.IncomingCashierPrompt = () => Task.FromResult<(Guid, string)?>((ali, "4321"));
        // The incoming cashier proves himself with his own PIN, taken from the prompt.
        await shift.HandOverDrawerCommand.ExecuteAsync(null);

        Assert.StartsWith("سُلِّم الدرج.", shift.SummaryAr);
        Assert.False(shift.HasOpenShift);
        Guid received = Assert.IsType<Guid>(await _rig.Get<CashSessionStore>().FindOpenAsync(ali));
        // The received session carries the 20000 that was both the float and the count.
        Assert.Equal(20_000 * Dinar, (await _rig.Get<CashSessionStore>().PeekAsync(received)).ExpectedCashMinor);
    }

    [Fact]
    public async Task The_open_shifts_on_this_device_name_the_cashiers_own()
    {
        await _rig.OpenShiftAsync();
        // The owner opens a second session with a zero float, so two shifts are open on the same
        // database.
        await _rig.Get<CashSessionStore>().OpenAsync(_rig.Owner.AppUserId, 0);
        OpenShiftsViewModel shifts = _rig.Get<OpenShiftsViewModel>();

        await shifts.LoadAsync();

        Assert.Equal(2, shifts.OpenCount);
        Assert.False(shifts.IsAloneOnThisTill);
        // The rig cashier's own line is marked as theirs by the suffix after the dash.
        Assert.Contains(shifts.Shifts, line => line.WhoAr == "سارة — أنت");
    }

    [Fact]
    public async Task A_pay_in_enters_the_drawer_and_the_cash_book_and_a_blank_reason_is_refused()
    {
        Guid session = await _rig.OpenShiftAsync(10_000 * Dinar);
        CashboxViewModel cashbox = _rig.Get<CashboxViewModel>();
        cashbox.DrawerMove = CashboxViewModel.DrawerMoveCodes.PayIn;
        cashbox.DrawerAmountText = "5000";

        await cashbox.RecordDrawerCashCommand.ExecuteAsync(null);
        // A pay-in with no note is refused before any approval is asked.
        Assert.Equal("اكتب سبب الحركة. لا يخرج مال من الدرج ولا يدخله بلا بيان.", cashbox.ErrorMessageAr);

        cashbox.DrawerNoteAr = "فكّة";
        cashbox.ApprovalPrompt = () => _rig.Approver.PromptAsync("إيداع في الدرج");
        // The approver's answer must be set before the command runs, because the prompt reads it
        // when called.
        _rig.OwnerApprovesWith(OwnerPin);
        await cashbox.RecordDrawerCashCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, cashbox.ErrorMessageAr);
        Assert.Equal(15_000 * Dinar, (await _rig.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
        // 10000 + 5000 = 15000, both as the session's expected cash and as the running balance on
        // the cash book's last line.
        Assert.Equal(15_000 * Dinar, (await _rig.Get<CashBookReader>().ReadAsync(session))!.Lines[^1].RunningBalanceMinor);
    }

    [Fact]
    public async Task An_expense_is_paid_out_under_a_new_category_and_refused_without_one()
    {
        Guid session = await _rig.OpenShiftAsync(10_000 * Dinar);
        CashboxViewModel cashbox = _rig.Get<CashboxViewModel>();
        cashbox.ApprovalPrompt = () => _rig.Approver.PromptAsync("مصروف");
        _rig.OwnerApprovesWith(OwnerPin);
        cashbox.AmountText = "1500";
        await cashbox.RecordCommand.ExecuteAsync(null);
        // An expense with no category selected is refused.
        Assert.Equal("اختر فئة المصروف. لا يُسجَّل مصروف بلا فئة.", cashbox.ErrorMessageAr);

        cashbox.NewCategoryNameAr = "تنظيف";
        // Adding a category also selects it, so the retry below needs no separate pick.
        await cashbox.AddCategoryCommand.ExecuteAsync(null);
        Assert.Equal("تنظيف", cashbox.SelectedCategory?.NameAr);
        cashbox.NoteAr = "مواد تنظيف";
        await cashbox.RecordCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, cashbox.ErrorMessageAr);
        // 10000 − 1500 = 8500 expected in the drawer after the expense.
        Assert.Equal(8_500 * Dinar, (await _rig.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
    }

    [Fact]
    public async Task The_drawer_opens_without_a_sale_only_after_the_opening_is_recorded()
    {
        await _rig.OpenShiftAsync();
        PosSaleViewModel sale = _rig.Get<PosSaleViewModel>();

        // Opening the drawer without a sale records a DrawerOpenNoSale cash movement; the count
        // checks that exactly one was written.
        await sale.OpenDrawerWithoutSaleAsync();

        Assert.Equal("فُتح الدرج وسُجّلت العملية.", sale.StatusMessageAr);
        Assert.Equal(1, await _rig.ScalarAsync("SELECT COUNT(*) FROM cash_movements WHERE movement_type = 'DrawerOpenNoSale';"));
        Assert.True(_rig.Printer.AllBytes.AsSpan().IndexOf(new byte[] { 0x10, 0x14, 0x01 }) >= 0, "the drawer was kicked");
    }

    [Fact]
    public async Task A_debt_is_collected_in_cash_and_reversed_on_the_owners_pin_and_an_empty_amount_is_refused()
    {
        Guid session = await _rig.OpenShiftAsync();
        Guid item = await _rig.StockItemAsync("شراب", "6221234567890", 3_000 * Dinar, 5);
        Guid customer = await _rig.Get<CustomerStore>().CreateAsync("علي", "0771", true, null);
        // A credit sale of one unit at 3000 leaves the customer owing 3000.
        await _rig.Get<SaleCommitService>().CommitAsync(new SaleDraft(
            _rig.Cashier.AppUserId, session, customer, null, [new SaleDraftLine(item, 1, 0)],
            [new SaleDraftPayment("Credit", 3_000 * Dinar, 0, 0, string.Empty, string.Empty)], 0, [], string.Empty));
        DebtCollectionViewModel debts = _rig.Get<DebtCollectionViewModel>();
        await debts.LoadCommand.ExecuteAsync(null);
        debts.SelectedDebtor = Assert.Single(debts.Debtors);

        // With no amount typed, the collection is refused.
        await debts.CollectCommand.ExecuteAsync(null);
        Assert.Equal("أدخل مبلغ التحصيل بالدينار الصحيح، وأكبر من صفر.", debts.ErrorMessageAr);

        debts.AmountText = "2000";
        await debts.CollectCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, debts.ErrorMessageAr);
        // 3000 − 2000 = 1000 still owed, and the 2000 collected in cash shows in the drawer's
        // expected cash.
        Assert.Equal(1_000 * Dinar, Assert.Single(debts.Debtors).BalanceMinor);
        Assert.Equal(2_000 * Dinar, (await _rig.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
        Assert.True(_rig.Printer.AllBytes.AsSpan().IndexOf(new byte[] { 0x1D, 0x56 }) > 0, "the payment receipt was printed");

        debts.ApprovalPrompt = () => _rig.Approver.PromptAsync("إلغاء التحصيل");
        debts.ReversalReason = "خطأ في المبلغ";
        // A wrong approver PIN is refused with the validation message and the collection stands.
        _rig.OwnerApprovesWith("0000");
        await debts.ReverseCommand.ExecuteAsync(null);
        Assert.Equal("تعذّر التحقّق من الصلاحية.", debts.ErrorMessageAr);
        _rig.OwnerApprovesWith(OwnerPin);
        await debts.ReverseCommand.ExecuteAsync(null);
        Assert.Equal(3_000 * Dinar, Assert.Single(debts.Debtors).BalanceMinor);
        // The reversal restores the full 3000 debt, and the reverse command can no longer run.
        Assert.False(debts.ReverseCommand.CanExecute(null));
    }
}

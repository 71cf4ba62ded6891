using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core;
using AlsaNor.Core.Pricing;
using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The sale's payment decision: how the due total is taken - cash, card, credit, or a
/// split of card plus credit with the rest in cash - and the whole-dinar amount given in
/// cash when there is cash to take.
///
/// <para>The whole-dinar rounding happens on the final total, in the Core calculator;
/// what is not paid on card or on credit is paid in cash.</para>
///
/// <para>A mix with a credit part can only be confirmed once its credit check has
/// approved that same mix.</para>
/// </summary>
public sealed partial class PaymentDialogViewModel : ObservableObject
{
    private const string WholeDinarsOnlyAr = "المبلغ يُكتب بالدنانير الصحيحة فقط، بلا فلوس.";
    private const string CardMethod        = "Card";
    private const string NoCustomerAr      = "البيع بالأجل يستلزم اختيار عميل.";

    private readonly ICustomerCreditReader _credit;

    private enum CreditVerdict { NotChecked, Approved, Refused }

    // quoted minors, as the sale computes them
    private readonly IReadOnlyList<TotalsLine> _lines;
    private readonly long _invoiceDiscountMinor;
    private readonly long _cashRoundingStepMinor;
    private readonly long _invoiceMinor;     // the sale's true total, before any change tender

    private Mix _mix;                        // recomputed once per input
    private CreditVerdict _verdict = CreditVerdict.NotChecked;   // server-checked this mix
    private long? _debtAfterThisSaleMinor;                       // read by the same check

    // Raised on every change of the mix's inputs. A credit check started by an earlier mix
    // finishes after it; its verdict must die with that mix, not be applied to a new one.
    private long _mixVersion;

    [ObservableProperty] private TenderMode _mode;
    [ObservableProperty] private Guid? _customerId;
    [ObservableProperty] private string _cardAmountText = string.Empty;
    [ObservableProperty] private string _creditAmountText = string.Empty;
    [ObservableProperty] private string _tenderedText = string.Empty;
    private string _creditRefusalAr = string.Empty;

    public PaymentDialogViewModel(DryRunTotals preview, ICustomerCreditReader credit)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(credit);
        _credit = credit;

        _cashRoundingStepMinor = preview.CashRoundingStepMinor;
        _invoiceDiscountMinor  = preview.Totals.InvoiceDiscountMinor;
        var lines = new List<TotalsLine>(preview.Lines.Count);
        foreach (var line in preview.Lines)
            lines.Add(new TotalsLine(line.ItemId, line.GrossAmountMilli, line.LineDiscountMinor));
        _lines = lines;

        // This is computed with no payments, so it is the total before any cash-line rounding.
        // Book-only and cash amounts are split out of it.
        _invoiceMinor = SaleTotalsCalculator.Compute(
            _lines, _invoiceDiscountMinor, Array.Empty<TotalsPayment>(), _cashRoundingStepMinor).TotalMinor;
        _mix = BuildMix();
    }

    // ---------------------------------------------------------------- figures

    public long DueMinor        => _mix.DueMinor;           // what is left to take
    public string DueText       => MoneyText.FormatWholeDinars(Money.FromMilli(DueMinor));
    public long TotalMinor      => _mix.Totals.TotalMinor;  // the true total it reconciles to
    public string TotalText     => MoneyText.FormatWholeDinars(Money.FromMilli(TotalMinor));
    public long RoundingMinor   => _mix.Totals.RoundingAdjustmentMinor;
    public string RoundingText  => MoneyText.FormatWholeDinars(Money.FromMilli(RoundingMinor));
    public long InvoiceMinor    => _invoiceMinor;           // the sale's true total, unmixed
    public string InvoiceText   => MoneyText.FormatWholeDinars(Money.FromMilli(InvoiceMinor));

    /// <summary>The arithmetic warning the invoice will carry. Null when the printed
    /// figures reconcile - and deliberately computed even where the payment cannot be
    /// taken: such an invoice is still booked in full, and the cashier must know its
    /// receipt cannot be printed BEFORE the cash is in hand.</summary>
    public string? ReceiptWarningAr
    {
        get
        {
            var grossLines = new List<Money>(_lines.Count);
            foreach (var l in _lines) grossLines.Add(Money.FromMilli(l.GrossAmountMinor));
            var t = _mix.Totals;
            return ReceiptArithmetic.PrintedFiguresAgree(grossLines,
                       Money.FromMilli(t.SubtotalMinor),
                       Money.FromMilli(checked(t.LineDiscountsMinor + t.InvoiceDiscountMinor)),
                       Money.FromMilli(t.RoundingAdjustmentMinor),
                       Money.FromMilli(t.TotalMinor))
                ? null
                : "هذه الفاتورة ستُحتسب بالكامل لكن لا يمكن طباعة إيصالها: الأرقام المطبوعة لا تتطابق. أبلغ المالك (إعداد الخانات العشرية للعملة) قبل استلام النقود.";
        }
    }

    /// <summary>What the typed cash returns, on the cash line's settled whole-dinar total.
    /// Zero until a whole-dinar figure is typed.</summary>
    public long ChangeMinor
    {
        get
        {
            // With no cash line, or text that does not parse, the change is 0.
            if (!_mix.HasCash || !TryTypedMoney(TenderedText, out var taken)) return 0;
            // This is never negative: while the typed cash is short, no change is shown, and
            // ErrorMessageAr reports the shortfall instead.
            return Math.Max(0L, checked(taken - _mix.DueMinor));
        }
    }
    public string ChangeText => MoneyText.FormatWholeDinars(Money.FromMilli(ChangeMinor));

    /// <summary>The part of the sale taken on credit.</summary>
    public long CreditMinor => _mix.CreditMinor;
    public long? CustomerDebtAfterThisSaleMinor => _debtAfterThisSaleMinor;
    public string DebtAfterText => _debtAfterThisSaleMinor is { } d
        ? MoneyText.FormatWholeDinars(Money.FromMilli(d)) : string.Empty;
    public bool HasCash => _mix.HasCash;

    // ---------------------------------------------------------------- gate

    public bool CanConfirm =>
        _creditRefusalAr.Length == 0 && _mix.ProblemAr.Length == 0 && _invoiceMinor > 0 &&
        (_mix.CreditMinor == 0 || _verdict == CreditVerdict.Approved) &&
        (!_mix.HasCash || (TryTypedMoney(TenderedText, out var taken) && taken >= _mix.DueMinor));

    public string ErrorMessageAr
    {
        get
        {
            if (_creditRefusalAr.Length > 0) return _creditRefusalAr;
            if (_mix.ProblemAr.Length > 0) return _mix.ProblemAr;
            if (_invoiceMinor <= 0) return "لا توجد فاتورة لتحصيلها.";
            // An empty tendered box shows no message here, although CanConfirm stays false while
            // cash is owed.
            if (_mix.HasCash && !string.IsNullOrWhiteSpace(TenderedText))
            {
                if (!TryTypedMoney(TenderedText, out var taken)) return WholeDinarsOnlyAr;
                if (taken < _mix.DueMinor) return "المبلغ المستلم أقل من المطلوب.";
            }
            return string.Empty;
        }
    }

    // ---------------------------------------------------------------- outputs

    /// <summary>The publishable tender list: CARD and/or CREDIT as book-only tenders and
    /// the remainder as the CASH tender. Card then credit then cash.</summary>
    public IReadOnlyList<SaleDraftPayment> BuildTenders()
    {
        // Tenders are only produced from a mix the gate accepts, which means credit has been
        // approved and the cash is covered.
        if (!CanConfirm)
            throw new InvalidOperationException("This payment may not be taken, so it has no tenders: " + ErrorMessageAr);
        var ps = new List<SaleDraftPayment>();
        if (_mix.CardMinor > 0)
            ps.Add(new SaleDraftPayment(CardMethod, _mix.CardMinor, 0L, 0L, string.Empty, string.Empty));
        if (_mix.CreditMinor > 0)
            ps.Add(new SaleDraftPayment("Credit", _mix.CreditMinor, 0L, 0L, string.Empty, string.Empty));
        if (_mix.HasCash)
        {
            // The return value can be ignored: CanConfirm has already proven that the text parses.
            TryTypedMoney(TenderedText, out var taken);
            // Change is counted against the cash line's own due amount, so it matches ChangeMinor.
            ps.Add(new SaleDraftPayment("Cash", _mix.CashDueMinor, taken, checked(taken - _mix.CashDueMinor), string.Empty, string.Empty));
        }
        return ps;
    }

    // ---------------------------------------------------------------- commands

    /// <summary>The check of the credit part: the SELECTED customer's debt, read from the
    /// store, priced with Core's credit-limit rule. A check that finishes after the mix
    /// moved is dropped, so the Pay gate never rests on a check of a different mix.</summary>
    [RelayCommand]
    private async Task ValidateCreditAsync()
    {
        // The version is captured before the await, so that a later change of input can be
        // recognised when the read returns.
        var version = _mixVersion;
        _creditRefusalAr = string.Empty;
        _verdict = CreditVerdict.NotChecked;
        _debtAfterThisSaleMinor = null;

        var creditAmount = _mix.CreditMinor;
        // When there is no credit part, the reset above is the whole outcome. The gate does not
        // need a verdict for it.
        if (creditAmount == 0) { RaiseGateChanged(); return; }
        if (CustomerId is not { } customer)
        {
            // the mix already carries the missing-customer problem
            RaiseGateChanged();
            return;
        }

        (bool isActive, long? creditLimitMinor, long debt) credit;
        try { credit = await _credit.ReadAsync(customer); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A read failure refuses credit only while the same mix still stands. A failure of an
            // outdated read leaves the current verdict alone.
            if (version == _mixVersion)
            {
                _verdict = CreditVerdict.Refused;
                _creditRefusalAr = "تعذّر قراءة حساب الزبون، فلا يمكن البيع بالأجل الآن.";
                RaiseGateChanged();
            }
            return;
        }
        // This is checked after the await and before the verdict is applied. A reply that arrives
        // after any input has changed is dropped, so the Pay gate never rests on another mix's
        // check.
        if (version != _mixVersion) return;    // the mix moved while the server answered

        try
        {
            SaleTotalsCalculator.RequireCreditWithinLimit(
                credit.debt, creditAmount, credit.creditLimitMinor, credit.isActive);
            _verdict = CreditVerdict.Approved;
            // The debt shown is the stored debt plus this sale's credit part, and it is set only
            // when the check approves.
            _debtAfterThisSaleMinor = checked(credit.debt + creditAmount);
        }
        catch (CreditLimitExceededException ex)
        {
            _verdict = CreditVerdict.Refused;
            _creditRefusalAr = ex.ArabicMessage;
        }
        RaiseGateChanged();
    }

    // ---------------------------------------------------------------- the mix

    private static bool TryTypedMoney(string text, out long milli)
    {
        milli = 0;
        // Blank text counts as a valid zero. An empty card or credit box means nothing on that
        // tender, and an empty tendered box passes parsing but leaves taken at 0.
        return string.IsNullOrWhiteSpace(text) || MoneyEntry.TryParseWholeDinars(text, out milli);
    }

    /// <summary>One of the mix's inputs moved: checks started earlier are outdated, and
    /// where asked the stale credit verdict is dropped as well.</summary>
    private void AfterTheMixMoved(bool resetsTheCreditVerdict)
    {
        _mixVersion++;
        if (resetsTheCreditVerdict)
        {
            _verdict = CreditVerdict.NotChecked;
            _creditRefusalAr = string.Empty;
            _debtAfterThisSaleMinor = null;
        }
        _mix = BuildMix();
        RaiseGateChanged();
    }

    private Mix BuildMix()
    {
        long cardAmount = 0, creditAmount = 0;
        var problem = string.Empty;

        switch (Mode)
        {
            case TenderMode.Card:   cardAmount = _invoiceMinor; break;
            case TenderMode.Credit: creditAmount = _invoiceMinor; break;
            case TenderMode.Split:
                if (!TryTypedMoney(CardAmountText, out cardAmount) ||
                    !TryTypedMoney(CreditAmountText, out creditAmount))
                    problem = WholeDinarsOnlyAr;
                break;
        }

        var bookOnly = checked(cardAmount + creditAmount);
        // The checks are made in order and only the first problem is kept, so the message names
        // the earliest fault.
        if (problem.Length == 0 && bookOnly > _invoiceMinor)
            problem = "مجموع البطاقة والأجل أكبر من إجمالي الفاتورة.";
        if (problem.Length == 0 && creditAmount > 0 && CustomerId is null)
            problem = NoCustomerAr;

        // Once a problem is found, nothing is owed in cash and no book-only tender is built, so
        // the totals below are worked out with no payments.
        var cashDue = problem.Length == 0 ? checked(_invoiceMinor - bookOnly) : 0L;
        // Cash is owed only in Cash or Split mode, and only when something is left after card and
        // credit. A Cash-mode sale with a problem therefore has no cash line at all.
        var hasCash = Mode is TenderMode.Cash or TenderMode.Split && cashDue > 0;

        var payments = new List<TotalsPayment>();
        if (cardAmount > 0 && problem.Length == 0)
            payments.Add(new TotalsPayment(CardMethod, cardAmount, 0, 0));
        if (creditAmount > 0 && problem.Length == 0)
            payments.Add(new TotalsPayment("Credit", creditAmount, 0, 0));
        if (hasCash)
            payments.Add(new TotalsPayment("Cash", cashDue, cashDue, 0));

        var totals = SaleTotalsCalculator.Compute(
            _lines, _invoiceDiscountMinor, payments, _cashRoundingStepMinor);
        // The cash due is taken from the recomputed total, after the calculator has applied
        // whole-dinar rounding to the cash line, and not from the cashDue above. For example, an
        // invoice of 10,400 with 3,000 on card gives a cashDue of 7,400; if rounding brings the
        // total to 10,000, the cash due is 7,000.
        var cashDueMinor = hasCash ? checked(totals.TotalMinor - bookOnly) : 0L;
        // In Card and Credit modes nothing is owed in cash, so the figure due shown to the cashier
        // is the whole total.
        var dueMinor = Mode is TenderMode.Cash or TenderMode.Split ? cashDueMinor : totals.TotalMinor;
        return new Mix(totals, cardAmount, creditAmount, cashDueMinor, hasCash, dueMinor, problem);
    }

    /// <summary>
    /// Every derived figure depends on the mix or the verdict, so all of them are raised together
    /// after any change to either.
    /// </summary>
    private void RaiseGateChanged()
    {
        OnPropertyChanged(nameof(DueMinor));
        OnPropertyChanged(nameof(DueText));
        OnPropertyChanged(nameof(TotalMinor));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(RoundingMinor));
        OnPropertyChanged(nameof(RoundingText));
        OnPropertyChanged(nameof(ChangeMinor));
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(CreditMinor));
        OnPropertyChanged(nameof(HasCash));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(ErrorMessageAr));
        OnPropertyChanged(nameof(ReceiptWarningAr));
        OnPropertyChanged(nameof(CustomerDebtAfterThisSaleMinor));
        OnPropertyChanged(nameof(DebtAfterText));
    }

    partial void OnModeChanged(TenderMode value)               => AfterTheMixMoved(resetsTheCreditVerdict: true);
    partial void OnCustomerIdChanged(Guid? value)              => AfterTheMixMoved(resetsTheCreditVerdict: true);
    /// <summary>
    /// The card amount does not change the credit part. The credit verdict is kept, but the version
    /// is still raised, so an earlier check still in flight is discarded.
    /// </summary>
    partial void OnCardAmountTextChanged(string value)         => AfterTheMixMoved(resetsTheCreditVerdict: false);
    /// <summary>
    /// The credit amount, the customer and the mode each change what the credit check approved, so
    /// the verdict is dropped and the check must run again.
    /// </summary>
    partial void OnCreditAmountTextChanged(string value)       => AfterTheMixMoved(resetsTheCreditVerdict: true);
    /// <summary>
    /// The tendered cash does not touch the credit part, so the credit verdict survives a change
    /// here.
    /// </summary>
    partial void OnTenderedTextChanged(string value)           => AfterTheMixMoved(resetsTheCreditVerdict: false);

    /// <summary>One payment mix and the figures it produces. Immutable per mix.</summary>
    private sealed record Mix(
        SaleTotals Totals, long CardMinor, long CreditMinor,
        long CashDueMinor, bool HasCash, long DueMinor, string ProblemAr);
}

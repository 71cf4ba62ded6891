/*
 * Drives a point-of-sale screen for collecting customer debts: it lists debtors, shows the
 * selected debtor's statement, records a collection through the gateway, prints its receipt, and
 * can reverse that one collection. Selecting a debtor re-reads the statement, and changing either
 * the debtor or the amount box recomputes the over-collection warning. A successful collection
 * stores its payment id in _collectedPaymentId, which enables the reprint and reverse commands
 * until a reversal clears it. After each collection or reversal the debtors list is re-read and
 * the previous selection is restored by customer id. Write-offs and reversals first go through the
 * permission checker with the host's approval prompt.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The debt collection screen: the debtors grid, the selected debtor's statement, and the
/// collect box.
/// <para>
/// — A Whole-Dinar box and a method picker. There is no discount box tendered against a debt.
/// </para>
/// <para>
/// — A warning when the collected amount is more than the balance. It is recorded, not refused:
/// the customer is then shown in credit.
/// </para>
/// <para>
/// — Writing the debt OFF: a collection recorded with the method "Adjustment" is a write-off,
/// so it needs the owner's permission (<see cref="PosPermission.WriteOffCustomerDebt"/>) and
/// the approver is attributed on the recorded payment.
/// </para>
/// <para>
/// — Reversal: the voucher just collected can be reversed, with permission and a reason;
/// the balance is restored.
/// </para>
/// </summary>
public sealed partial class DebtCollectionViewModel : ObservableObject
{
    /// <summary>
    /// Amounts are held in thousandths of a dinar (they are passed to Money.FromMilli), so dividing
    /// by this gives whole dinars.
    /// </summary>
    private const long MilliPerDinar = 1000L;
    /// <summary>
    /// Method codes are compared ordinally with SelectedMethod.Code, so they must match the codes
    /// in Methods exactly, case included.
    /// </summary>
    private const string WriteOffMethod = "Adjustment";
    private const string CashMethod = "Cash";

    private readonly IDebtCollectionGateway _gateway;
    private readonly IReceiptPrinter _printer;
    private readonly PermissionChecker _permissions;
    private readonly PosSession _session;
    private readonly ILogger<DebtCollectionViewModel> _logger;
    /// <summary>
    /// Id of the payment recorded on this screen. A successful collection sets it and a reversal
    /// clears it, and it is the only condition checked by CanReverse and CanReprint.
    /// </summary>
    private Guid? _collectedPaymentId;
    /// <summary>
    /// 0 when idle and 1 while a collection runs; CollectAsync flips it atomically.
    /// </summary>
    private int _collectGate;
    /// <summary>
    /// Incremented on each statement refresh, so a read that finishes after a newer one has started
    /// can tell it is stale.
    /// </summary>
    private int _statementVersion;

    public DebtCollectionViewModel(
        IDebtCollectionGateway gateway,
        IReceiptPrinter printer,
        PermissionChecker permissions,
        PosSession session,
        ILogger<DebtCollectionViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _printer = printer;
        _permissions = permissions;
        _session = session;
        _logger = logger;
        // Methods is initialized before the constructor body runs, so this makes Cash the default.
        // Assigning the field directly raises no change notification, and none is needed during
        // construction.
        _selectedMethod = Methods[0];
    }

    public ObservableCollection<DebtorListRow> Debtors { get; } = [];

    /// <summary>The selected debtor's statement lines, a grid the seller READS.</summary>
    public ObservableCollection<StatementLineRow> Statement { get; } = [];

    /// <summary>
    /// Order matters: the constructor makes the first entry the default method.
    /// </summary>
    public IReadOnlyList<DebtPaymentMethodChoice> Methods { get; } =
    [
        new("Cash"),
        new("Card"),
        new("Transfer"),
        new("Cheque"),
        new("Adjustment"),
    ];

    /// <summary>The owner prompt the host wires in. Null means a write-off is refused, and
    /// that is the safe default.</summary>
    public Func<Task<(Guid AppUserId, string Pin)?>>? ApprovalPrompt { get; set; }

    /// <summary>
    /// Each change runs OnSelectedDebtorChanged.
    /// </summary>
    [ObservableProperty]
    private DebtorListRow? _selectedDebtor;

    /// <summary>
    /// Raw text of the amount box. It is parsed as whole dinars only when used, and each change
    /// re-runs RecomputeWarning.
    /// </summary>
    [ObservableProperty]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private DebtPaymentMethodChoice _selectedMethod;

    [ObservableProperty]
    private string _reference = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private string _reversalReason = string.Empty;

    /// <summary>Over-collection: recorded, not refused. An Arabic line.</summary>
    [ObservableProperty]
    private string _warningAr = string.Empty;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private string _summaryAr = string.Empty;

    /// <summary>The debt of the selected debtor in whole dinars.</summary>
    public string SelectedBalanceAr
    {
        // This is not generated from a field, so OnSelectedDebtorChanged raises its change
        // notification by hand.
        get
        {
            DebtorListRow? debtor = SelectedDebtor;
            return debtor is null
                ? string.Empty
                : string.Create(
                    CultureInfo.InvariantCulture,
                    $"الدين المستحق: {MoneyText.FormatWholeDinars(Money.FromMilli(debtor.BalanceMinor))} د.ع");
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        ErrorMessageAr = string.Empty;

        // The error is cleared first, so an earlier failure message disappears unless this read
        // fails again.
        await ReadDebtorsAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RefreshStatementAsync()
    {
        // The version is captured before the await. For example, selecting debtor A and then B
        // quickly gives versions 1 and 2; when A's read returns it sees 1 != 2, and its rows are
        // dropped rather than mixed into B's statement.
        int version = ++_statementVersion;
        // Cleared before the debtor check, so deselecting leaves an empty statement.
        Statement.Clear();

        DebtorListRow? debtor = SelectedDebtor;
        if (debtor is null)
        {
            return;
        }

        try
        {
            IReadOnlyList<StatementRow> rows = await _gateway
                .ReadStatementAsync(debtor.CustomerId)
                .ConfigureAwait(true);

            if (version != _statementVersion)
            {
                return;
            }

            foreach (StatementRow row in rows)
            {
                Statement.Add(new StatementLineRow(row));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through; any other failure leaves the statement empty, shows an
            // error and logs the exception.
            ErrorMessageAr = "تعذّرت قراءة كشف حساب الزبون.";

            _logger.LogError(
                ex,
                "The statement for customer {CustomerId} could not be read",
                debtor.CustomerId);
        }
    }

    /// <summary>سداد كامل — the box is filled with the whole debt.</summary>
    [RelayCommand]
    private void FullSettlement()
    {
        ErrorMessageAr = string.Empty;

        DebtorListRow? debtor = SelectedDebtor;
        if (debtor is null)
        {
            ErrorMessageAr = "اختر الزبون أولًا.";
            return;
        }

        // Integer division truncates toward zero, so a balance of 25,750 milli puts "25" in the
        // box and the 750 is not included.
        AmountText = (debtor.BalanceMinor / MilliPerDinar).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Records the collection and prints its receipt — reentrancy-gated: a double click would
    /// otherwise record a second collection, print a second receipt and credit the drawer twice.
    /// </summary>
    [RelayCommand]
    private async Task CollectAsync()
    {
        // Only the caller that swaps 0 to 1 proceeds. A second click while the first is still
        // awaiting sees 1 and returns without recording anything.
        if (Interlocked.CompareExchange(ref _collectGate, 1, 0) != 0)
        {
            return;
        }

        try
        {
            await CollectCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            // Reset in finally, so an exception thrown by the collection still reopens the gate.
            Interlocked.Exchange(ref _collectGate, 0);
        }
    }

    private async Task CollectCoreAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // A missing user throws instead of setting an error message, so it surfaces as an
        // exception from the command.
        SignedInUser user = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; money taken across the counter for nobody is not permitted.");
        Guid actingAppUserId = _session.RequireActingAppUserId();

        DebtorListRow? debtor = SelectedDebtor;
        if (debtor is null)
        {
            ErrorMessageAr = "اختر الزبون أولًا.";
            return;
        }

        // Text that does not parse as whole dinars, or a zero or negative amount, stops here,
        // before any permission prompt or gateway call.
        if (!MoneyEntry.TryParseWholeDinars(AmountText, out long amountMinor) || amountMinor <= 0)
        {
            ErrorMessageAr = "أدخل مبلغ التحصيل بالدينار الصحيح، وأكبر من صفر.";
            return;
        }

        string method = SelectedMethod.Code;
        Guid? approvedByAppUserId = null;

        // Only the Adjustment method needs approval. The approver's id comes from the grant and is
        // carried into the request.
        if (IsWriteOff(method))
        {
            PermissionGrant grant = await _permissions
                .RequireAsync(
                    user,
                    PosPermission.WriteOffCustomerDebt,
                    ApprovalPrompt ?? CancelledPrompt)
                .ConfigureAwait(true);

            if (!grant.Granted)
            {
                // The checker's own message is shown when it supplies one; otherwise a fixed
                // message is used.
                ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                    ? "إسقاط دين الزبون يحتاج صلاحية المالك."
                    : grant.MessageAr;

                return;
            }

            approvedByAppUserId = grant.ApprovedByAppUserId;
        }

        // Non-cash methods send Guid.Empty. Only cash needs an open cash session on this device,
        // and that is checked here before the gateway is called.
        Guid cashSessionId = Guid.Empty;
        if (IsCash(method))
        {
            if (_session.CashSessionId is not { } openSessionId)
            {
                ErrorMessageAr = "لا توجد ورديّة مفتوحة على هذا الجهاز. افتح الورديّة قبل استلام نقد.";
                return;
            }

            cashSessionId = openSessionId;
        }

        DebtPaymentResult result;
        // Captured before the call, because ReadDebtorsAsync later replaces the debtor rows with
        // post-collection balances. The final warning compares the amount against this value.
        long debtBefore = debtor.BalanceMinor;

        try
        {
            result = await _gateway.CollectAsync(
                new DebtPaymentRequest(
                    debtor.CustomerId,
                    amountMinor,
                    method,
                    Reference.Trim(),
                    SaleId: null,
                    cashSessionId,
                    actingAppUserId,
                    Notes,
                    approvedByAppUserId),
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (FractionalMoneyInputException exception)
        {
            // Only these two gateway exceptions become on-screen messages. Any other exception
            // leaves the command without storing a payment id or printing.
            ErrorMessageAr = exception.ArabicMessage;
            return;
        }
        catch (CashSessionNotOpenException exception)
        {
            ErrorMessageAr = exception.ArabicMessage;
            return;
        }

        // The id is stored before printing, so a failed print still leaves Reprint enabled for
        // this payment.
        _collectedPaymentId = result.CustomerPaymentId;
        ReprintCommand.NotifyCanExecuteChanged();
        ReverseCommand.NotifyCanExecuteChanged();

        SummaryAr = string.Create(
            CultureInfo.InvariantCulture,
            $"سُجّل التحصيل {result.PaymentNumber} — {MoneyText.FormatWholeDinars(Money.FromMilli(result.AmountMinor))} د.ع. "
            + $"الرصيد بعده {MoneyText.FormatWholeDinars(Money.FromMilli(result.BalanceAfterMinor))} د.ع.");

        // Print failures are handled inside PrintReceiptAsync, so the list refresh below still
        // runs.
        await PrintReceiptAsync().ConfigureAwait(true);

        await ReadDebtorsAsync().ConfigureAwait(true);

        AmountText = string.Empty;
        // Set last, because clearing AmountText and reselecting the debtor both re-run
        // RecomputeWarning. For example, with a debt of 50,000 milli and 60,000 collected, the
        // warning is stated against the 50,000 captured before the collection, not against the
        // refreshed balance.
        WarningAr = amountMinor > debtBefore ? OverCollectionWarning(debtBefore) : string.Empty;
    }

    /// <summary>A collection was recorded on this screen, so there is a voucher to reverse.</summary>
    private bool CanReverse() => _collectedPaymentId is not null;

    /// <summary>A collection was recorded on this screen, so there is a voucher to reprint.</summary>
    private bool CanReprint() => _collectedPaymentId is not null;

    /// <summary>
    /// Reverses the voucher just collected: the customer owes the debt again. Needs the
    /// <see cref="PosPermission.ReverseCustomerPayment"/> permission and a written reason.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReverse))]
    private async Task ReverseAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        SignedInUser user = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; a reversal attributed to nobody is not permitted.");
        Guid actingAppUserId = _session.RequireActingAppUserId();

        // Permission is asked for before the payment id and the reason are checked, so the
        // approval prompt can appear even when those checks then stop the reversal.
        PermissionGrant grant = await _permissions
            .RequireAsync(
                user,
                PosPermission.ReverseCustomerPayment,
                ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);

        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "إلغاء التحصيل يحتاج صلاحية المالك."
                : grant.MessageAr;

            return;
        }

        if (_collectedPaymentId is not { } paymentId)
        {
            ErrorMessageAr = "لا يوجد تحصيل لإلغائه.";
            return;
        }

        // A reason made only of whitespace counts as missing; the trimmed reason is what the
        // gateway receives.
        if (string.IsNullOrWhiteSpace(ReversalReason))
        {
            ErrorMessageAr = "اكتب سبب إلغاء التحصيل؛ هو السجل الوحيد لسبب خروج المبلغ.";
            return;
        }

        DebtPaymentResult result;

        try
        {
            result = await _gateway.ReverseAsync(
                paymentId,
                actingAppUserId,
                ReversalReason.Trim(),
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (PaymentAlreadyReversedException exception)
        {
            ErrorMessageAr = exception.ArabicMessage;
            return;
        }
        catch (CashSessionNotOpenException exception)
        {
            ErrorMessageAr = exception.ArabicMessage;
            return;
        }

        // Clearing the id disables both reverse and reprint, so this screen offers no second
        // reversal of the same voucher.
        _collectedPaymentId = null;
        ReverseCommand.NotifyCanExecuteChanged();
        ReprintCommand.NotifyCanExecuteChanged();
        // The reason box is emptied only on success, so after a failed reversal the typed reason
        // stays for a retry.
        ReversalReason = string.Empty;

        SummaryAr = string.Create(
            CultureInfo.InvariantCulture,
            $"أُلغي التحصيل بالسند {result.PaymentNumber} — "
            + $"الرصيد بعده {MoneyText.FormatWholeDinars(Money.FromMilli(result.BalanceAfterMinor))} د.ع.");

        await ReadDebtorsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The last recorded collection, reprinted. Enabled once a collection is recorded
    /// on this screen.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReprint))]
    private async Task ReprintAsync()
    {
        ErrorMessageAr = string.Empty;

        await PrintReceiptAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Printing comes after the record is already captured: an unavailable printer must not
    /// surface as a failure of a collection that has already been recorded.
    /// </summary>
    private async Task PrintReceiptAsync()
    {
        // With no recorded payment there is nothing to compose, so the call does nothing.
        if (_collectedPaymentId is not { } paymentId)
        {
            return;
        }

        try
        {
            PrintedDocument? document = await _gateway
                .ComposeAsync(paymentId)
                .ConfigureAwait(true);

            // A null document is reported without throwing. The payment id is kept, so Reprint can
            // try again.
            if (document is null)
            {
                ErrorMessageAr = "تعذّر تكوين إيصال التحصيل للطباعة. التحصيل مُسجَّل — اضغط [إعادة طباعة].";
                return;
            }

            await _printer.PrintAsync(document, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates. Any other failure from composing or printing is logged and
            // shown, not rethrown.
            ErrorMessageAr = "تعذّرت طباعة إيصال التحصيل. التحصيل مُسجَّل — اضغط [إعادة طباعة].";

            _logger.LogError(
                ex,
                "The customer payment {CustomerPaymentId} was recorded but could not be printed",
                paymentId);
        }
    }

    private async Task ReadDebtorsAsync()
    {
        // The selection is remembered by customer id, because the old row objects are discarded
        // when the list is rebuilt.
        Guid? keep = SelectedDebtor?.CustomerId;

        IReadOnlyList<DebtorRow> rows;

        try
        {
            rows = await _gateway.ReadDebtorsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On a read failure the existing list and selection are left as they were.
            ErrorMessageAr = "تعذّرت قراءة قائمة المدينين.";

            _logger.LogError(ex, "The debtors list could not be read");
            return;
        }

        // Cleared only after a successful read.
        Debtors.Clear();

        DebtorListRow? reselected = null;

        foreach (DebtorRow row in rows)
        {
            DebtorListRow rowViewModel = new(row);

            Debtors.Add(rowViewModel);

            if (keep.HasValue && rowViewModel.CustomerId == keep.Value)
            {
                reselected = rowViewModel;
            }
        }

        // This is null when nothing was selected or the previous customer is no longer listed.
        // Assigning a row that differs from the current one runs OnSelectedDebtorChanged, which
        // re-reads the statement.
        SelectedDebtor = reselected;
    }

    partial void OnSelectedDebtorChanged(DebtorListRow? value)
    {
        OnPropertyChanged(nameof(SelectedBalanceAr));

        // The debtor changed, so an amount already in the box is checked again against the new
        // balance.
        RecomputeWarning();

        // Selecting a debtor reads their statement.
        RefreshStatementCommand.Execute(null);
    }

    partial void OnAmountTextChanged(string value)
    {
        RecomputeWarning();
    }

    /// <summary>
    /// The warning is blank unless a debtor is selected and the box parses to an amount above that
    /// debtor's balance in the same minor units. It warns but never blocks a collection.
    /// </summary>
    private void RecomputeWarning()
    {
        DebtorListRow? debtor = SelectedDebtor;

        WarningAr = debtor is not null
            && MoneyEntry.TryParseWholeDinars(AmountText, out long amountMinor)
            && amountMinor > debtor.BalanceMinor
                ? OverCollectionWarning(debtor.BalanceMinor)
                : string.Empty;
    }

    private static string OverCollectionWarning(long debtMinor)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"المبلغ أكبر من الدين المستحق ({MoneyText.FormatWholeDinars(Money.FromMilli(debtMinor))} د.ع). "
            + $"سيصبح للزبون رصيد دائن.");
    }

    /// <summary>
    /// The comparison is ordinal, so the same word in a different case does not count as a
    /// write-off.
    /// </summary>
    private static bool IsWriteOff(string method) =>
        string.Equals(method, WriteOffMethod, StringComparison.Ordinal);

    private static bool IsCash(string method) =>
        string.Equals(method, CashMethod, StringComparison.Ordinal);

    /// <summary>
    /// Used when ApprovalPrompt is null. It answers every prompt with no approver, so the
    /// permission check receives no owner id or PIN.
    /// </summary>
    private static Task<(Guid AppUserId, string Pin)?> CancelledPrompt() =>
        Task.FromResult<(Guid, string)?>(null);
}

/*
 * Shows one supplier's account and records cheque payments and discounts against a chosen purchase
 * invoice. LoadAsync refills the supplier list and turns the gateway's account into obligation
 * rows. Through PopulateLedger it also builds five summary rows, followed by returns and payments
 * in date order. RecordPaymentAsync and RecordDiscountAsync share one path: check the signed-in
 * user, pass the PerformProtectedSale permission gate with ApprovalPrompt or a prompt that
 * declines, validate the form fields, call the gateway, then clear the entry fields and run
 * LoadAsync so the totals show the new balance. ErrorMessageAr and SummaryAr carry results to the
 * form, and gateway failures are caught and logged.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Infrastructure;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>A supplier's obligation, ready to show.</summary>
public sealed record SupplierObligationRow(
    string CodeDisplay,
    string Kind,
    string? Attribution,
    string AtText,
    string? DueText,
    string? CheckNo,
    string DebtText,
    int StatusCode,
    Guid SupplierPurchaseId,
    long OutstandingMilli,
    long TotalAmountMilli);

/// <summary>The one running balance a check, an invoice and a return all read against.</summary>
public sealed record SupplierLedgerRow(
    string CodeDisplay,
    string Kind,
    string? Attribution,
    string AtText,
    string DebtText,
    int StatusCode);

/// <summary>What the form owes its supplier.</summary>
public interface ISupplierAccountGateway
{
    /// <summary>The active suppliers.</summary>
    Task<IReadOnlyList<SupplierListing>> ListSuppliersAsync(CancellationToken cancellationToken = default);

    /// <summary>One supplier's saved account.</summary>
    Task<SupplierAccount> ReadAccountAsync(Guid supplierId, CancellationToken cancellationToken = default);

    /// <summary>Saves a cheque paid to the supplier.</summary>
    Task<RecordedSupplierSettlement> RecordPaymentAsync(SupplierPaymentRequest request, CancellationToken cancellationToken = default);

    /// <summary>Applies a discount from the supplier against an invoice.</summary>
    Task<RecordedSupplierSettlement> RecordDiscountAsync(
        SupplierSettlementDiscountRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>Supplier debt and what was paid, as the form shows it.</summary>
public sealed partial class SupplierAccountViewModel : ObservableObject
{
    /// <summary>
    /// The gateway serves both the reads in LoadAsync and the two recording commands; the session
    /// and permission checker are used only by the recording commands.
    /// </summary>
    private readonly ISupplierAccountGateway _gateway;
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly ILogger<SupplierAccountViewModel> _logger;

    /// <summary>The suppliers to choose from.</summary>
    public ObservableCollection<SupplierChoice> Suppliers { get; } = [];

    /// <summary>The rows the open account shows.</summary>
    public ObservableCollection<SupplierObligationRow> Obligations { get; } = [];

    /// <summary>Whole-supplier totals plus ledger events that may not belong to one invoice.</summary>
    public ObservableCollection<SupplierLedgerRow> Ledger { get; } = [];

    /// <inheritdoc cref="SupplierAccountViewModel" />
    public SupplierAccountViewModel(
        ISupplierAccountGateway gateway,
        PosSession session,
        PermissionChecker permissions,
        ILogger<SupplierAccountViewModel> logger)
    {
        // Each dependency is checked here, so a missing one fails at construction rather than at
        // the first command.
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _permissions = permissions;
        _logger = logger;
    }

    /// <summary>
    /// Names a threshold breach and asks for the approver's code and device — installed by the script.
    /// </summary>
    public Func<Task<(Guid Approver, string DevicePin)?>>? ApprovalPrompt { get; set; }

    /// <summary>The chosen supplier.</summary>
    [ObservableProperty]
    public partial Guid? ChosenSupplierId { get; set; }

    /// <summary>Cheque reference or discount reason.</summary>
    [ObservableProperty]
    public partial string RefText { get; set; } = string.Empty;

    /// <summary>The amount to record.</summary>
    [ObservableProperty]
    public partial string AmountText { get; set; } = string.Empty;

    /// <summary>The purchase a payment or discount is applied against.</summary>
    [ObservableProperty]
    public partial Guid? TargetPurchaseId { get; set; }

    /// <summary>Why something was refused, in Arabic.</summary>
    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    /// <summary>What was recorded, in Arabic.</summary>
    [ObservableProperty]
    public partial string SummaryAr { get; set; } = string.Empty;

    /// <summary>Reads the saved account for the chosen supplier.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Everything shown from the previous account is cleared first, and TargetPurchaseId is
        // reset because it pointed at a row of the list being cleared; SummaryAr is left alone, so
        // a message set just before a reload stays visible.
        ErrorMessageAr = string.Empty;
        Obligations.Clear();
        Ledger.Clear();
        TargetPurchaseId = null;
        try
        {
            // The supplier list is refilled on each load (including the reload after a recording),
            // keeping the supplier that was chosen.
            var suppliers = await _gateway.ListSuppliersAsync().ConfigureAwait(true);
            // The id is captured before Clear and written back after the refill: if a bound
            // selector drops its selection while the list is empty, assigning chosenBefore
            // afterwards restores it.
            Guid? chosenBefore = ChosenSupplierId;
            Suppliers.Clear();
            foreach (SupplierChoice supplier in suppliers)
            {
                Suppliers.Add(supplier);
            }

            ChosenSupplierId = chosenBefore;

            // Without a chosen supplier the load stops after the supplier list is filled, so the
            // chooser still has entries to pick from.
            if (ChosenSupplierId is not { } supplierId)
            {
                ErrorMessageAr = "اختر المورّد أولاً.";
                return;
            }

            SupplierAccount account = await _gateway.ReadAccountAsync(supplierId).ConfigureAwait(true);
            foreach (SupplierObligation obligation in account.Obligations)
            {
                // Each obligation becomes one display row. The code joins the prefix to the
                // sequence padded to six digits, so prefix PI and sequence 42 give PI-000042. The
                // debt is scaled down by 1000, and a missing due date stays null. The purchase id
                // and the outstanding and total amounts are carried along unformatted.
                Obligations.Add(new SupplierObligationRow(
                    $"{obligation.Prefix}-{obligation.Seq:D6}",
                    SupplierAccountText.KindAr(obligation.Kind),
                    SupplierAccountText.Attribution(obligation.Kind, obligation.ReceiptNo, obligation.ReturnNo),
                    FmtDate(obligation.At),
                    obligation.DueDate is { } due ? FmtDate(due) : null,
                    obligation.CheckNo,
                    Fmt(obligation.DebtMilli),
                    obligation.DocumentStatus,
                    obligation.SupplierPurchaseId,
                    obligation.OutstandingMilli,
                    obligation.TotalMilli));
            }

            // The ledger is filled only after every obligation row is added; an exception in
            // either step is caught below, and the rows added before it stay in place.
            PopulateLedger(account);
        }
        catch (Exception exception)
        {
            // Any failure, including a failed supplier listing, is logged and reduced to one
            // generic read error.
            _logger.LogError(exception, "Reading the supplier account failed.");
            ErrorMessageAr = "تعذّرت قراءة الحساب.";
        }
    }

    /// <summary>Records a cheque paid to the supplier.</summary>
    [RelayCommand]
    private async Task RecordPaymentAsync()
    {
        // Both messages are cleared up front so a refusal below never shows beside an old success
        // summary.
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        // A missing user is thrown rather than reported in ErrorMessageAr, and this happens
        // outside the try block, so it reaches whatever runs the command.
        SignedInUser cashier = _session.User
            ?? throw new InvalidOperationException("No user is signed in; a supplier payment attributed to nobody is not permitted.");
        Guid actingUserId = _session.RequireActingAppUserId();
        // The permission gate runs before any field is validated, so approval is asked for even
        // when the form is incomplete; when ApprovalPrompt is unset, CancelledPrompt stands in and
        // answers with no approver.
        PermissionGrant grant = await _permissions.RequireAsync(
                cashier, PosPermission.PerformProtectedSale, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            // The gate's own Arabic message wins; the fixed text is used only when that message is
            // null or empty.
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "تسجيل مدفوعات المورّدين يحتاج صلاحية صيدلاني."
                : grant.MessageAr;
            return;
        }

        if (ChosenSupplierId is not { } supplierId)
        {
            ErrorMessageAr = "اختر المورّد أولاً.";
            return;
        }

        long amountMilli;
        // FormattedAmount.TryParse turns AmountText into the long passed on as amountMilli; on
        // failure the message asks for a whole number of at least 1.
        if (!FormattedAmount.TryParse(AmountText, out amountMilli))
        {
            ErrorMessageAr = "المبلغ رقم صحيح لا يقل عن 1.";
            return;
        }

        // A cheque reference made only of spaces counts as empty, and the trimmed text is what
        // gets sent.
        if (RefText.Trim().Length == 0)
        {
            ErrorMessageAr = "اكتب رقم الشيك.";
            return;
        }

        // A payment must name the purchase invoice it settles. The checks run in a fixed order, so
        // only the first missing field is reported.
        if (TargetPurchaseId is not { } targetPurchaseId)
        {
            ErrorMessageAr = "اختر فاتورة الشراء التي يجب قفلها أولاً.";
            return;
        }

        try
        {
            // The request is attributed to the acting app user and stamped with the local time
            // from SupplierAccountText.NowLocal.
            RecordedSupplierSettlement recorded = await _gateway.RecordPaymentAsync(new SupplierPaymentRequest(
                    supplierId,
                    actingUserId,
                    targetPurchaseId,
                    amountMilli,
                    RefText.Trim(),
                    SupplierAccountText.NowLocal()))
                .ConfigureAwait(true);
            // On success the entry fields are cleared and the account reloaded; LoadAsync resets
            // TargetPurchaseId and ErrorMessageAr but not SummaryAr, so the settlement code stays
            // on screen.
            SummaryAr = $"سُجّل سند الصرف {recorded.SettlementCode}.";
            RefText = string.Empty;
            AmountText = string.Empty;
            await LoadAsync().ConfigureAwait(true);
        }
        catch (ArgumentException refusal)
        {
            // ArgumentException is caught before the broader handlers, so subclasses such as
            // ArgumentNullException also land here and show their message after the field-check
            // prefix.
            _logger.LogWarning(refusal, "A supplier cheque was refused before any row was written.");
            ErrorMessageAr = "تحقّق من الحقول: " + refusal.Message;
        }
        catch (InvalidOperationException invalid)
        {
            // An InvalidOperationException from the gateway is treated as a balance conflict; the
            // message asks the user to reload instead of reloading automatically.
            _logger.LogWarning(invalid, "The payment conflicts with the current balance.");
            ErrorMessageAr = "هذه الفاتورة أُقفلت أو تغيّر رصيدها — اقرأ الحساب من جديد.";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Recording a supplier payment failed.");
            ErrorMessageAr = "تعذّر تسجيل الدفع.";
        }
    }

    /// <summary>Applies an agreed discount to an open invoice without inventing money leaving the drawer.</summary>
    [RelayCommand]
    private async Task RecordDiscountAsync()
    {
        // Follows the payment path with two differences: the purchase is checked before the
        // amount, and the reason text may be empty.
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        SignedInUser cashier = _session.User
            ?? throw new InvalidOperationException("No user is signed in; a discount attributed to nobody is not permitted.");
        Guid actingUserId = _session.RequireActingAppUserId();
        PermissionGrant grant = await _permissions.RequireAsync(
                cashier, PosPermission.PerformProtectedSale, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "تسجيل خصم المورّدين يحتاج صلاحية صيدلاني."
                : grant.MessageAr;
            return;
        }

        if (ChosenSupplierId is not { } supplierId)
        {
            ErrorMessageAr = "اختر المورّد أولاً.";
            return;
        }

        if (TargetPurchaseId is not { } targetPurchaseId)
        {
            ErrorMessageAr = "اختر فاتورة الشراء أولاً.";
            return;
        }

        long amountMilli;
        if (!FormattedAmount.TryParse(AmountText, out amountMilli))
        {
            ErrorMessageAr = "المبلغ رقم صحيح لا يقل عن 1.";
            return;
        }

        try
        {
            // RefText is reused as the discount reason and sent trimmed, so a blank reason arrives
            // as an empty string.
            RecordedSupplierSettlement recorded = await _gateway.RecordDiscountAsync(new SupplierSettlementDiscountRequest(
                    supplierId,
                    actingUserId,
                    targetPurchaseId,
                    amountMilli,
                    reason: RefText.Trim(),
                    SupplierAccountText.NowLocal()))
                .ConfigureAwait(true);
            SummaryAr = $"سُجّل خصم المورّد {recorded.SettlementCode}.";
            RefText = string.Empty;
            AmountText = string.Empty;
            await LoadAsync().ConfigureAwait(true);
        }
        catch (ArgumentException refusal)
        {
            _logger.LogWarning(refusal, "A supplier discount was refused before any row was written.");
            ErrorMessageAr = "تحقّق من الحقول: " + refusal.Message;
        }
        catch (InvalidOperationException invalid)
        {
            _logger.LogWarning(invalid, "The discount conflicts with the current balance.");
            ErrorMessageAr = "هذه الفاتورة أُقفلت أو تغيّر رصيدها — اقرأ الحساب من جديد.";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Recording a supplier discount failed.");
            ErrorMessageAr = "تعذّر تسجيل الخصم.";
        }
    }

    // A payment is recorded only through approval, which nothing places here. Declining keeps it
    // from hanging as if abandoned.
    private static Task<(Guid, string)?> CancelledPrompt() => Task.FromResult<(Guid, string)?>(null);

    /// <summary>
    /// Adds five fixed summary rows, then the return and payment events. The last argument of each
    /// row is a status code: the debt row carries the sign of the debt (-1, 0 or 1), cheques 1,
    /// discounts 2, the balance 2 when zero or more and 1 when negative, and available credit 3.
    /// </summary>
    private void PopulateLedger(SupplierAccount account)
    {
        Ledger.Add(new SupplierLedgerRow(
            FmtMilli(account.DebtMilli),
            "إجمالي الدين",
            null,
            string.Empty,
            string.Empty,
            (int)account.DebtMilli.CompareTo(0)));
        // Open cheques and recognized discounts are shown negated; an open cheque of 250000
        // thousandths shows as -250.00.
        Ledger.Add(new SupplierLedgerRow(
            FmtMilli(-account.OpenChequeMilli),
            "شيك مرحّل",
            null,
            string.Empty,
            string.Empty,
            1));
        Ledger.Add(new SupplierLedgerRow(
            FmtMilli(-account.RecognizedDiscountMilli),
            "خصم من المورّد",
            null,
            string.Empty,
            string.Empty,
            2));
        Ledger.Add(new SupplierLedgerRow(
            FmtMilli(account.AccountBalanceMilli),
            "الرصيد على المورّد",
            null,
            string.Empty,
            string.Empty,
            account.AccountBalanceMilli >= 0 ? 2 : 1));
        Ledger.Add(new SupplierLedgerRow(
            FmtMilli(account.AvailableCreditMilli),
            "رصيد خصم متاح",
            null,
            string.Empty,
            string.Empty,
            3));

        // Returns are placed before payments, and OrderBy is stable, so a return and a payment
        // with the same At text keep that order.
        SupplierLedgerEvent[] events =
        [
            .. account.Returns,
            .. account.Payments,
        ];
        // At is compared as text under ordinal rules, which matches time order only while every
        // value shares one fixed-width format.
        foreach (SupplierLedgerEvent ledgerEvent in events.OrderBy(value => value.At, StringComparer.Ordinal))
        {
            Ledger.Add(new SupplierLedgerRow(
                ledgerEvent.CodeDisplay,
                LedgerKindAr(ledgerEvent.Kind),
                SupplierAccountText.Attribution(ledgerEvent.Kind, ledgerEvent.AttributedNo, null),
                FmtDate(ledgerEvent.At),
                FmtMilli(ledgerEvent.DebtDeltaMilli),
                ledgerEvent.DocumentStatus));
        }
    }

    /// <summary>
    /// Divides by 1000 and formats with two decimals and comma grouping in the invariant culture:
    /// 1234567 gives 1,234.57 and -500 gives -0.50.
    /// </summary>
    private static string FmtMilli(long milli) => (milli / 1000.0).ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives the same result as FmtMilli; obligation debts go through this one and ledger amounts
    /// through FmtMilli.
    /// </summary>
    private static string Fmt(long value) => (value / 1000.0).ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// The stored time text is turned into a local date by SupplierAccountText.LocalDate before
    /// formatting, so only the day is shown.
    /// </summary>
    private static string FmtDate(string utc) =>
        SupplierAccountText.LocalDate(utc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Kinds not listed fall back to the raw kind text rather than failing.
    /// </summary>
    private static string LedgerKindAr(string kind) => kind switch
    {
        PurchaseKinds.Purchase => "فاتورة شراء",
        ReceiptKinds.SupplierReturn => "مرتجع مورد",
        SupplierSettlementKinds.ChequeDrawn => "شيك مرحّل",
        SupplierSettlementKinds.ChequeRefunded => "شيك مسترد",
        SupplierSettlementKinds.ChequeBounced => "شيك مرتجع",
        SupplierSettlementKinds.ChequeCleared => "شيك مصروف",
        SupplierSettlementKinds.DiscountFromSupplier => "خصم من المورّد",
        SupplierSettlementKinds.DiscountAppliedToBalance => "خصم محتسب على المورّد",
        _ => kind
    };
}

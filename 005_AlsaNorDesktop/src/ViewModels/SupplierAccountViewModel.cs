using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Security;
using AlsaNor.Data.Purchasing;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// الموردون — the place that writes down what the shop owes.
///
/// This screen owns three things:
///
///   • the supplier list and the statement of the selected supplier;
///   • recording a PAYMENT — delegated to the supplier gateway; a cash payment
///     is refused here without an open session;
///   • the DISCOUNT — MONEY OWED, not money taken: it reduces an open debt
///     without a till impact, and NOTHING here talks to the cash drawer. Its
///     one guard is WHO MAY DO IT — SupplierSettlementDiscount needs the
///     owner's approval, and the approver rides on the request.
///
/// Both money entries parse through MoneyEntry.TryParseWholeDinars.
/// </summary>
public sealed partial class SupplierAccountViewModel : ObservableObject
{
    private readonly ISupplierAccountGateway _suppliers;
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly ILogger<SupplierAccountViewModel> _logger;

    // Counts statement loads; only the most recent one may write to the screen.
    private int _accountLoadVersion;

    public SupplierAccountViewModel(
        ISupplierAccountGateway suppliers,
        PosSession session,
        PermissionChecker permissions,
        ILogger<SupplierAccountViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(logger);
        _suppliers = suppliers;
        _session = session;
        _permissions = permissions;
        _logger = logger;
    }

    /// <summary>
    /// Runs when the signed-in user may not act alone: presents the owner's
    /// approval and returns WHO gave it. With no prompt a refused write stays refused.
    /// </summary>
    public Func<Task<(Guid OwnerAppUserId, string RoleName)?>>? ApprovalPrompt { get; set; }

    public ObservableCollection<SupplierListing> Suppliers { get; } = [];
    public ObservableCollection<SupplierLedgerEntry> Ledger { get; } = [];

    /// <summary>How a supplier may be paid, shaped for the shared code selector.</summary>
    public IReadOnlyList<CodeChoice<string>> Methods { get; } =
        CodeChoice.From(new[] { "Cash", "Transfer", "Cheque", "Card" },
            code => code switch
            {
                "Cash" => "نقدًا من الدرج",
                "Transfer" => "حوالة",
                "Cheque" => "صكّ",
                _ => "بطاقة",
            });

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWriteOff))]
    private SupplierListing? _selectedSupplier;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _balanceText = string.Empty;

    [ObservableProperty]
    private string _balanceDirectionAr = string.Empty;

    [ObservableProperty]
    private string _summaryAr = string.Empty;

    /// <summary>The amount being paid OR discounted.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWriteOff))]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private string _method = "Cash";

    [ObservableProperty]
    private string _noteAr = string.Empty;

    /// <summary>
    /// WHY the shop owes the supplier less — REQUIRED on a discount, which moves
    /// money OWED and has no till record to explain it. It drives CanWriteOff,
    /// so it raises the same notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWriteOff))]
    private string _discountReasonAr = string.Empty;

    [ObservableProperty]
    private string _messageAr = string.Empty;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>
    /// Any change to a non-null supplier reloads its statement. The load is not awaited, so its
    /// errors appear through ErrorMessageAr. Clearing the selection leaves the old ledger on
    /// screen.
    /// </summary>
    partial void OnSelectedSupplierChanged(SupplierListing? value)
    {
        if (value is not null)
        {
            _ = LoadAccountAsync();
        }
    }

    /// <summary>Read: every supplier the page lists.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            var listing = await _suppliers.ListSuppliersAsync(cancellationToken).ConfigureAwait(true);
            // Cleared only after the read succeeds, so a failed reload keeps the previous list.
            Suppliers.Clear();
            foreach (var supplier in listing)
            {
                Suppliers.Add(supplier);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "supplier.list_failed: the supplier list did not load.");
            ErrorMessageAr = "تعذّرت قراءة قائمة المورّدين.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Read: the open supplier's statement and its balance.</summary>
    public async Task LoadAccountAsync(CancellationToken cancellationToken = default)
    {
        // With no supplier selected the load does nothing, and the ledger and balance keep
        // whatever they showed before.
        if (SelectedSupplier is not { } supplier)
        {
            return;
        }

        var version = ++_accountLoadVersion;
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            var account = await _suppliers.ReadAccountAsync(supplier.SupplierId, cancellationToken)
                .ConfigureAwait(true);
            if (version != _accountLoadVersion)
            {
                return;
            }

            // Same here: a failed statement read leaves the previous ledger in place.
            Ledger.Clear();
            foreach (var line in account.Lines)
            {
                Ledger.Add(new SupplierLedgerEntry(
                    KindLabelAr(line.Kind),
                    line.BusinessDate,
                    line.DocumentNumber,
                    line.Detail,
                    line.DebitMinor == 0 ? string.Empty : Dinars(line.DebitMinor),
                    line.CreditMinor == 0 ? string.Empty : Dinars(line.CreditMinor),
                    Dinars(Math.Abs(line.BalanceAfterMinor)),
                    line.IsReversal));
            }

            BalanceText = Dinars(Math.Abs(account.BalanceMinor));
            // A positive balance means the shop owes the supplier; a negative one means the
            // supplier owes the shop. For example, -5000 minor displays as the amount of 5000
            // under the "supplier owes the shop" label.
            BalanceDirectionAr = account.BalanceMinor switch
            {
                > 0 => "عليك للمورّد",                // the shop owes the supplier
                < 0 => "للمحلّ عند المورّد",          // the supplier owes the shop
                _ => "الحساب مسوّى",
            };
            // Invariant culture keeps the digits and separators fixed no matter the machine's
            // culture.
            SummaryAr = string.Format(
                CultureInfo.InvariantCulture,
                "فواتير {0} · مرتجع {1} · " +
                "مدفوع {2} · خصم تسديد {3}",
                Dinars(account.InvoicedMinor),
                Dinars(account.ReturnedMinor),
                Dinars(account.PaidMinor),
                Dinars(account.DiscountedMinor));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "supplier.account_failed: the supplier statement did not load.");
            if (version == _accountLoadVersion)
            {
                ErrorMessageAr = "تعذّرت قراءة كشف الحساب.";
            }
        }
        finally
        {
            if (version == _accountLoadVersion)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>True once a supplier, an amount and a discount reason are present.</summary>
    public bool CanWriteOff =>
        SelectedSupplier is not null &&
        !string.IsNullOrWhiteSpace(AmountText) &&
        !string.IsNullOrWhiteSpace(DiscountReasonAr);

    /// <summary>
    /// Discount the open supplier's debt — an OWNER ACT (SupplierSettlementDiscount).
    /// Money OWED, not money taken: it reduces what the shop owes, with NO till
    /// impact and NO payment method.
    /// </summary>
    [RelayCommand]
    private async Task WriteOffAsync()
    {
        MessageAr = string.Empty;
        ErrorMessageAr = string.Empty;

        if (SelectedSupplier is not { } supplier)
        {
            ErrorMessageAr = "اختر مورّدًا أوّلًا.";
            return;
        }
        if (_session.User is not { } signedIn)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }
        // Whole dinars only. The parsed value is in minor units, the same units Dinars reads back
        // through Money.FromMilli. Zero, negative or unparsable input stops here before any
        // permission prompt.
        if (!MoneyEntry.TryParseWholeDinars(AmountText.Trim(), out var amountMinor) || amountMinor <= 0)
        {
            ErrorMessageAr = "أدخل مبلغًا بالدينار أكبر من صفر.";
            return;
        }

        // The reason is the discount's only trace, so it is required.
        if (string.IsNullOrWhiteSpace(DiscountReasonAr))
        {
            ErrorMessageAr =
                "الخصمُ يُنقص ما على الصيدليّة بلا أن يخرج من الدرج شيء" +
                " — فاكتب سببَه، فهو أثرُه الوحيد.";
            return;
        }

        var grant = await _permissions.RequireAsync(
            signedIn,
            PosPermission.WriteOffSupplierDebt,
            requireApprovalPin: true,
            promptForApproval: ApprovalPrompt ?? (() => Task.FromResult<(Guid, string)?>(null))).ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "خصمُ دَينِ مورّدٍ يحتاج موافقة المالك."
                : grant.MessageAr;
            return;
        }

        IsBusy = true;
        try
        {
            var recorded = await _suppliers.RecordDiscountAsync(
                new SupplierSettlementDiscountRequest(
                    SupplierId: supplier.SupplierId,
                    AmountMinor: amountMinor,
                    ReasonAr: DiscountReasonAr.Trim(),
                    PurchaseInvoiceId: null,
                    NoteAr: NoteAr.Trim(),
                    AppUserId: _session.RequireActingAppUserId(),
                    ApprovedByUserId: grant.ApprovedByAppUserId)).ConfigureAwait(true);

            // A discount writes NO drawer line — it moved money OWED, not money
            // taken. Saying so is the point of the sentence.
            MessageAr =
                $"سُجّل الخصم {recorded.SettlementNumber} — {Dinars(recorded.AmountMinor)}. " +
                "ولم يخرج من الدرج شيء.";
            // Clearing these fields raises CanWriteOff, so the discount action turns off until a
            // new amount and reason are entered.
            AmountText = string.Empty;
            NoteAr = string.Empty;
            DiscountReasonAr = string.Empty;

            // Reload so the balance and statement include the settlement just recorded.
            // LoadAccountAsync sets IsBusy false in its own finally, before this method's finally
            // runs.
            await LoadAccountAsync().ConfigureAwait(true);
        }
        catch (InvalidSupplierSettlementException ex)
        {
            ErrorMessageAr = ex.Message;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "خصمُ دَينِ مورّدٍ يحتاج موافقة المالك.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "supplier.discount_failed: the supplier discount did not commit.");
            ErrorMessageAr = "تعذّر تسجيل الخصم.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Record a PAYMENT — a cash payment is REFUSED with no open session.
    /// </summary>
    [RelayCommand]
    private async Task PayAsync()
    {
        MessageAr = string.Empty;
        ErrorMessageAr = string.Empty;

        if (SelectedSupplier is not { } supplier)
        {
            ErrorMessageAr = "اختر مورّدًا أوّلًا.";
            return;
        }
        if (_session.User is not { } signedIn)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }
        if (!MoneyEntry.TryParseWholeDinars(AmountText.Trim(), out var amountMinor) || amountMinor <= 0)
        {
            ErrorMessageAr = "أدخل مبلغًا بالدينار أكبر من صفر.";
            return;
        }

        // Ordinal match against the "Cash" code, not the Arabic label; only this method needs an
        // open drawer shift, so the session check applies to it alone.
        var isCash = string.Equals(Method, "Cash", StringComparison.Ordinal);
        if (isCash && _session.CashSessionId is null)
        {
            ErrorMessageAr = "الدفع نقدًا يخرج من الدرج، فافتح ورديّة أوّلًا — أو ادفع بحوالة أو صكّ.";
            return;
        }

        // Payments are checked against SupplierSettlementOwnerApprove, a different permission from
        // the discount's SupplierSettlementDiscount; both are marked destructive.
        var grant = await _permissions.RequireAsync(
            signedIn,
            PosPermission.SupplierSettlementOwnerApprove,
            requireApprovalPin: true,
            promptForApproval: ApprovalPrompt ?? (() => Task.FromResult<(Guid, string)?>(null))).ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "تسديد المورّدين يحتاج موافقة المالك."
                : grant.MessageAr;
            return;
        }

        IsBusy = true;
        try
        {
            var recorded = await _suppliers.RecordPaymentAsync(
                new SupplierPaymentRequest(
                    SupplierId: supplier.SupplierId,
                    AmountMinor: amountMinor,
                    PaymentMethod: Method,
                    CashSessionId: isCash ? _session.CashSessionId : null,
                    PurchaseInvoiceId: null,
                    NoteAr: NoteAr.Trim(),
                    AppUserId: _session.RequireActingAppUserId(),
                    ApprovedByUserId: grant.ApprovedByAppUserId)).ConfigureAwait(true);

            MessageAr = $"سُجّل التسديد {recorded.SettlementNumber} — {Dinars(recorded.AmountMinor)}.";
            AmountText = string.Empty;
            NoteAr = string.Empty;

            await LoadAccountAsync().ConfigureAwait(true);
        }
        catch (InvalidSupplierSettlementException ex)
        {
            ErrorMessageAr = ex.Message;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تسديد المورّدين يحتاج موافقة المالك.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "supplier.payment_failed: the supplier payment did not commit.");
            ErrorMessageAr = "تعذّر تسجيل التسديد.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string Dinars(long minor) => AlsaNor.Printing.Receipts.MoneyText.FormatWholeDinars(Money.FromMilli(minor));

    /// <summary>
    /// Several stored kind codes map to one label, for example Invoice and PurchaseInvoice. An
    /// unknown kind is shown as its raw code instead of being dropped.
    /// </summary>
    private static string KindLabelAr(string kind) => kind switch
    {
        "Opening" => "رصيد افتتاحي",
        "Invoice" => "فاتورة شراء",
        "PurchaseInvoice" => "فاتورة شراء",
        "PurchaseReturn" or "SupplierReturn" => "مرتجع إلى المورّد",
        "SupplierPayment" => "تسديد",
        "Return" => "مرتجع إلى المورّد",
        "Payment" => "تسديد",
        "Discount" => "خصم تسديد",
        _ => kind,
    };
}

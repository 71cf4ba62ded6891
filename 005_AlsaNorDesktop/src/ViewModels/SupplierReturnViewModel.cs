/*
 * Builds a supplier return from batch lines handed in through Seed, posts it through the gateway
 * and prints the resulting note. LoadAsync fills the supplier chooser. PostAsync lets only one
 * post run at a time and hands off to PostCoreAsync, which checks the signed-in user, the
 * EditSuppliers gate, the supplier and each line's quantity before calling the gateway. A
 * successful post stores the return id in _postedReturnId; that id enables ReprintCommand and is
 * what PrintDocumentAsync composes and prints from. Printing runs after the post and only reports
 * its failures, leaving the posted return in place.
 */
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
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Records a stock-mutating supplier return from selected batches behind a
/// permission gate for <see cref="PosPermission.EditSuppliers"/>.
/// </summary>
public sealed partial class SupplierReturnViewModel : ObservableObject
{
    private readonly ISupplierReturnGateway _gateway;
    private readonly IReceiptPrinter _printer;
    private readonly PermissionChecker _permissions;
    private readonly PosSession _session;
    private readonly ILogger<SupplierReturnViewModel> _logger;
    /// <summary>
    /// Set only after a successful post and never cleared, so Reprint keeps pointing at the most
    /// recent return.
    /// </summary>
    private Guid? _postedReturnId;
    /// <summary>
    /// 0 when no post is running and 1 while one is; changed only through Interlocked in PostAsync.
    /// </summary>
    private int _postGate;

    public SupplierReturnViewModel(
        ISupplierReturnGateway gateway,
        IReceiptPrinter printer,
        PermissionChecker permissions,
        PosSession session,
        ILogger<SupplierReturnViewModel> logger)
    {
        // Each dependency is null-checked as it is stored.
        _gateway = gateway
            ?? throw new ArgumentNullException(nameof(gateway));
        _printer = printer
            ?? throw new ArgumentNullException(nameof(printer));
        _permissions = permissions
            ?? throw new ArgumentNullException(nameof(permissions));
        _session = session
            ?? throw new ArgumentNullException(nameof(session));
        _logger = logger
            ?? throw new ArgumentNullException(nameof(logger));
        // The list property initializers run before this body, so both selections start at the
        // first entry, Expiry and CreditNote.
        SelectedReason = Reasons[0];
        SelectedSettlement = SettlementTypes[0];
    }

    public ObservableCollection<SupplierChoice> Suppliers { get; } = [];

    public IReadOnlyList<ReturnReasonChoice> Reasons { get; } =
    [
        new("Expiry"), new("NearExpiry"), new("Damage"), new("Recall"),
        new("WrongItem"), new("Overstock"), new("Other"),
    ];

    public IReadOnlyList<SettlementChoice> SettlementTypes { get; } =
    [
        new("CreditNote"), new("Replacement"), new("Cash"), new("Pending"),
    ];

    public ObservableCollection<SupplierReturnLine> Lines { get; } = [];

    /// <summary>
    /// Supplies the approver for the permission gate and returns null on a
    /// cancel.
    /// </summary>
    public Func<Task<(Guid AppUserId, string? ApproverMessageAr)?>>? ApprovalPrompt { get; set; }

    [ObservableProperty]
    public partial SupplierChoice? SelectedSupplier { get; set; }

    [ObservableProperty]
    public partial ReturnReasonChoice SelectedReason { get; set; }

    [ObservableProperty]
    public partial SettlementChoice SelectedSettlement { get; set; }

    [ObservableProperty]
    public partial string CreditNoteNo { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Notes { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SummaryAr { get; set; } = string.Empty;

    /// <summary>
    /// Replaces the return lines with one line per selected batch.
    /// </summary>
    public void Seed(IReadOnlyList<SupplierReturnSeed> batches)
    {
        // Seeding replaces any lines already entered and clears earlier messages; an empty list
        // leaves no lines, which PostCoreAsync refuses.
        ArgumentNullException.ThrowIfNull(batches);
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        Lines.Clear();
        foreach (var batch in batches)
        {
            Lines.Add(new SupplierReturnLine(batch));
        }
    }

    /// <summary>
    /// Reloads the supplier list.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        ErrorMessageAr = string.Empty;

        // No handler here catches a gateway failure, so it reaches the command; the supplier list
        // is cleared only after the read succeeds.
        var suppliers = await _gateway.ReadSuppliersAsync()
            .ConfigureAwait(true);
        Suppliers.Clear();
        foreach (var supplier in suppliers)
        {
            Suppliers.Add(supplier);
        }

        // Unactionable (no supplier book) gets a visible Arabic reason up
        // front instead of an unexplained disabled button.
        if (Suppliers.Count == 0)
        {
            ErrorMessageAr = "لا يوجد مورّد فعّال. أضف المورّد أولًا قبل تسجيل المرتجع.";
        }
    }

    [RelayCommand]
    private void RemoveLine(SupplierReturnLine? line)
    {
        // A null parameter from the view is ignored.
        if (line is null)
        {
            return;
        }

        Lines.Remove(line);
        // Removing a line also clears the error, which may have named that line's quantity.
        ErrorMessageAr = string.Empty;
    }

    /// <summary>
    /// Records a supplier return for the chosen supplier. A second Post
    /// while one is already in flight is ignored.
    /// </summary>
    [RelayCommand]
    private async Task PostAsync()
    {
        // A second Post click while one is in flight must not start another.
        if (Interlocked.CompareExchange(ref _postGate, 1, 0) != 0)
        {
            // CompareExchange sets the gate to 1 only when it was 0, so a second click during a
            // post returns here without doing anything.
            return;
        }

        try
        {
            await PostCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            // The finally block reopens the gate even when PostCoreAsync throws, for example when
            // no user is signed in.
            Interlocked.Exchange(ref _postGate, 0);
        }
    }

    private async Task PostCoreAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // A missing user throws instead of setting ErrorMessageAr.
        var user = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; a supplier return attributed to nobody is not permitted.");
        var actingAppUserId = _session.RequireActingAppUserId();

        // The permission gate for posting a supplier return.
        var gate = await _permissions
            .RequireAsync(user, PosPermission.EditSuppliers, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!gate.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(gate.MessageAr)
                ? "إرجاع البضاعة إلى المورّد يحتاج صلاحية المالك."
                : gate.MessageAr;
            return;
        }

        var supplier = SelectedSupplier;
        if (supplier is null)
        {
            ErrorMessageAr = "اختر المورّد.";
            return;
        }

        if (Lines.Count == 0)
        {
            ErrorMessageAr = "اختر الدفعات من شاشة الصلاحيات أولًا.";
            return;
        }

        var requests = new List<SupplierReturnLineRequest>(Lines.Count);
        foreach (var line in Lines)
        {
            // Quantities are whole units of at least 1. The first line that fails stops the post
            // and names its item, so no partial request is sent.
            if (!TryParseCount(line.QtyText, out var quantity) || quantity < 1)
            {
                ErrorMessageAr = $"أدخل كمية الإرجاع للصنف «{line.ItemNameAr}» بالوحدات، ولا تقلّ عن واحد.";
                return;
            }

            requests.Add(new SupplierReturnLineRequest(line.ItemBatchId, quantity));
        }

        SupplierReturnResult result;
        try
        {
            // The return is not tied to a purchase invoice; CreditNoteNo is trimmed, but Notes is
            // passed as typed.
            result = await _gateway.PostAsync(new SupplierReturnRequest(
                SupplierId: supplier.SupplierId,
                PurchaseInvoiceId: null,
                Reason: SelectedReason.Code,
                SettlementType: SelectedSettlement.Code,
                CreditNoteNo: CreditNoteNo.Trim(),
                AppUserId: actingAppUserId,
                Notes: Notes,
                Lines: requests)).ConfigureAwait(true);
        }
        catch (SupplierReturnStockGuardException ex)
        {
            // Only the stock-guard and field exceptions become messages; any other exception
            // leaves this method, and PostAsync's finally block still releases the gate.
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }
        catch (InvalidSupplierReturnFieldException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }

        // The id is stored before anything else, so Reprint works even if the later print fails.
        _postedReturnId = result.SupplierReturnId;
        // CanReprint depends on _postedReturnId, so the command is told to re-evaluate. The reason
        // and settlement selections are kept for the next return.
        ReprintCommand.NotifyCanExecuteChanged();
        Lines.Clear();
        CreditNoteNo = string.Empty;
        Notes = string.Empty;
        // The total goes through Money.FromMilli and is shown as whole dinars.
        SummaryAr = FormattableString.Invariant(
            $"رُحّل سند الإرجاع {result.ReturnNumber} — {MoneyText.FormatWholeDinars(Money.FromMilli(result.TotalMinor))} د.ع.");

        // Post is the truth; a print failure never undoes it.
        await PrintDocumentAsync().ConfigureAwait(true);
    }

    /// <summary>A return was posted in this view model, so there is a note to reprint.</summary>
    private bool CanReprint() => _postedReturnId is not null;

    /// <summary>
    /// Reprints the last posted supplier return without posting it again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReprint))]
    private async Task ReprintAsync()
    {
        ErrorMessageAr = string.Empty;
        await PrintDocumentAsync().ConfigureAwait(true);
    }

    private async Task PrintDocumentAsync()
    {
        // Without a posted return there is nothing to print, and the method returns quietly.
        if (_postedReturnId is not { } supplierReturnId)
        {
            return;
        }

        try
        {
            var document = await _gateway.ComposeAsync(supplierReturnId)
                .ConfigureAwait(true);
            // A null document from the gateway is reported like a print failure, telling the user
            // the return is already posted.
            if (document is null)
            {
                ErrorMessageAr = "تعذّر تكوين سند الإرجاع للطباعة. الإرجاع مُرحّل — اضغط [إعادة طباعة].";
                return;
            }

            await _printer.PrintAsync(document).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through; any other failure is shown and logged with the return
            // id.
            ErrorMessageAr = "تعذّرت طباعة سند الإرجاع. الإرجاع مُرحّل — اضغط [إعادة طباعة].";
            _logger.LogError(
                ex,
                "The supplier return {SupplierReturnId} was posted but could not be printed",
                supplierReturnId);
        }
    }

    /// <summary>
    /// Used when no approval prompt is injected, so the gate fails closed.
    /// </summary>
    private static Task<(Guid AppUserId, string? ApproverMessageAr)?> CancelledPrompt()
    {
        // The default of a nullable tuple is null, which the gate reads as a cancelled approval.
        return Task.FromResult<(Guid, string?)?>(default);
    }

    /// <summary>
    /// Folds Arabic-Indic digits before parsing the quantity text.
    /// </summary>
    private static bool TryParseCount(string? text, out long count)
    {
        // count is zeroed first, so it is 0 whenever folding fails. NumberStyles.None rejects
        // signs, spaces and separators, so 12 parses but -3 or 1,000 does not. A quantity of 0
        // parses and is rejected later by the caller.
        count = 0;
        return ArabicDigits.TryFold(text, out var folded)
            && long.TryParse(folded, NumberStyles.None, CultureInfo.InvariantCulture, out count);
    }
}

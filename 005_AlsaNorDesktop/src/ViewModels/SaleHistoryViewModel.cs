using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Export;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.Security;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The recent sales log and sale return: recent sales, one sale's lines, then a return.
/// </summary>
public sealed partial class SaleHistoryViewModel : ObservableObject, IExportableGrid
{
    /// <summary>
    /// How many recent sales the log loads.
    /// </summary>
    public const int RecentLimit = 50;

    /// <summary>Why a voided sale cannot be reprinted.</summary>
    public const string VoidedIsNotReprintedAr = "الفاتورة ملغاة، فلا تُعاد طباعتها.";

    private readonly ISaleHistoryGateway _gateway;
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly ILogger<SaleHistoryViewModel> _logger;

    public SaleHistoryViewModel(
        ISaleHistoryGateway gateway,
        PosSession session,
        PermissionChecker permissions,
        ILogger<SaleHistoryViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _permissions = permissions;
        _logger = logger;
    }

    /// <summary>Recent sales, newest first.</summary>
    public ObservableCollection<RecentSaleDisplay> Sales { get; } = new();

    /// <summary>The selected sale's lines, each with its remaining returnable quantity.</summary>
    public ObservableCollection<ReturnLineEntry> Lines { get; } = new();

    [ObservableProperty]
    private RecentSaleDisplay? _selectedSale;

    [ObservableProperty]
    private string _refundMethod = "Cash";

    [ObservableProperty]
    private string _reason = "CustomerChange";

    [ObservableProperty]
    private string _statusMessageAr = string.Empty;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>
    /// Asks a second person to approve a permitted sale return.
    /// </summary>
    public Func<Task<(Guid UserId, string PinCode)?>>? ApprovalPrompt { get; set; }

    /// <summary>The refund methods, with their Arabic labels.</summary>
    public static readonly IReadOnlyList<CodeChoice<string>> RefundMethods =
        CodeChoice.From<string>(
            [
                "Cash",
                "Card",
                "Exchange",
            ],
            SaleReturnLabels.RefundMethodAr);

    /// <summary>The return reasons, with their Arabic labels.</summary>
    public static readonly IReadOnlyList<CodeChoice<string>> Reasons =
        CodeChoice.From<string>(
            [
                "CustomerChange",
                "WrongItem",
                "Damaged",
                "Expired",
                "SideEffect",
                "Other",
            ],
            SaleReturnLabels.ReasonAr);

    /// <summary>The conditions a returned item can be in, with their Arabic labels.</summary>
    public static readonly IReadOnlyList<CodeChoice<string>> Conditions =
        CodeChoice.From<string>(
            [
                "Sellable",
                "Damaged",
                "Expired",
                "Opened",
            ],
            SaleReturnLabels.ConditionAr);

    /// <summary>Whether the selected sale can be returned at all.</summary>
    public bool CanTakeAReturn => SelectedSale is { CanBeReturned: true };

    /// <summary>Whether the selected sale can be reprinted: any sale but a voided one.</summary>
    public bool CanReprintReceipt =>
        SelectedSale?.Row is not null && SelectedSale.Row.Status != "Voided";

    /// <summary>
    /// Why the selected sale cannot be reprinted, for the hint above the button. Empty when it can.
    /// </summary>
    public string ReprintBlockedReasonAr =>
        SelectedSale?.Row?.Status == "Voided"
            ? VoidedIsNotReprintedAr
            : string.Empty;

    /// <summary>
    /// Why the return could not be taken, for the hint above the button. Empty when it can.
    /// </summary>
    public string ReturnBlockedReasonAr => SelectedSale?.CannotBeReturnedReasonAr ?? string.Empty;

    /// <summary>
    /// Loads the recent sales.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Clearing both lists first means a failed read leaves an empty log and no stale lines
        // from a sale that is no longer listed.
        ErrorMessageAr = string.Empty;
        Sales.Clear();
        Lines.Clear();
        try
        {
            IReadOnlyList<RecentSaleRow> rows = await _gateway
                .ReadRecentAsync(RecentLimit)
                .ConfigureAwait(true);
            foreach (RecentSaleRow row in rows)
            {
                Sales.Add(new RecentSaleDisplay(row));
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The full detail goes to the local log; the cashier sees one short line.
            _logger.LogError(error, "Reading the recent sales log failed.");
            ErrorMessageAr = "تعذّرت قراءة سجلّ المبيعات.";
        }
    }

    /// <summary>
    /// Both hints and both flags derive from the selected sale, so the view is told they changed
    /// whenever the selection does.
    /// </summary>
    partial void OnSelectedSaleChanged(RecentSaleDisplay? value)
    {
        OnPropertyChanged(nameof(CanTakeAReturn));
        OnPropertyChanged(nameof(ReturnBlockedReasonAr));
        OnPropertyChanged(nameof(CanReprintReceipt));
        OnPropertyChanged(nameof(ReprintBlockedReasonAr));
        // The line load is not awaited; its own catch reports a failure, so no exception escapes
        // this handler.
        _ = LoadLinesAsync(value);
    }

    private async Task LoadLinesAsync(RecentSaleDisplay? sale)
    {
        // Lines are cleared before any read, so a null selection or a failed read leaves the grid
        // empty and nothing from the previous sale can be returned.
        Lines.Clear();
        StatusMessageAr = string.Empty;
        if (sale is null)
        {
            return;
        }

        try
        {
            IReadOnlyList<ReturnableSaleLine> rows = await _gateway
                .ReadReturnableLinesAsync(sale.SaleId)
                .ConfigureAwait(true);
            if (!ReferenceEquals(SelectedSale, sale))
            {
                return;
            }
            foreach (ReturnableSaleLine row in rows)
            {
                Lines.Add(new ReturnLineEntry(row));
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError(error, "Reading the lines of sale {SaleId} failed.", sale.SaleId);
            ErrorMessageAr = "تعذّرت قراءة أسطر الفاتورة.";
        }
    }

    /// <summary>Reprints the selected sale's receipt.</summary>
    [RelayCommand]
    private async Task ReprintReceiptAsync()
    {
        ErrorMessageAr = string.Empty;
        StatusMessageAr = string.Empty;
        RecentSaleDisplay? sale = SelectedSale;
        if (sale is null)
        {
            ErrorMessageAr = "اختر فاتورة أوّلًا.";
            return;
        }

        // The command can run even when the button state is out of date, so the voided check is
        // repeated here rather than left to the view.
        if (!CanReprintReceipt)
        {
            ErrorMessageAr = ReprintBlockedReasonAr;
            return;
        }

        // The session user is checked before RequireActingAppUserId, so a signed-out cashier sees
        // a message.
        if (_session.User is null)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }

        Guid actingUserId = _session.RequireActingAppUserId();
        try
        {
            // CancellationToken.None, by deliberate choice: a print is a short deliberate act and
            // is not aborted when the cashier leaves the page while it is going out.
            bool printed = await _gateway
                .ReprintReceiptAsync(sale.Row.SaleId, actingUserId, CancellationToken.None)
                .ConfigureAwait(true);

            StatusMessageAr = printed
                ? "أُرسلت نسخة الفاتورة إلى الطابعة."
                : string.Empty;
            // A false result is not an exception; the cashier still gets an error line, and the
            // status stays empty.
            if (!printed)
            {
                ErrorMessageAr = "تعذّرت إعادة طباعة هذه الفاتورة.";
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError(error, "Reprinting sale {SaleId} failed.", sale.Row.SaleId);
            ErrorMessageAr = "تعذّرت إعادة طباعة هذه الفاتورة.";
        }
    }

    /// <summary>Takes the return: permission, then the return itself.</summary>
    [RelayCommand]
    private async Task TakeReturnAsync()
    {
        ErrorMessageAr = string.Empty;
        StatusMessageAr = string.Empty;

        RecentSaleDisplay? sale = SelectedSale;
        if (sale is null)
        {
            ErrorMessageAr = "اختر فاتورة أوّلًا.";
            return;
        }

        // The sale's own verdict is checked before the user, the shift and the quantities, so its
        // reason is the first thing the cashier sees.
        if (!sale.CanBeReturned)
        {
            ErrorMessageAr = sale.CannotBeReturnedReasonAr;
            return;
        }

        SignedInUser? actingUser = _session.User;
        if (actingUser == null)
        {
            ErrorMessageAr = "لا يوجد مستخدم مسجَّل الدخول.";
            return;
        }

        // A refund is booked against the open cash shift, so without one the return stops before
        // any line is validated.
        if (_session.CashSessionId is not Guid cashSessionId)
        {
            ErrorMessageAr = "لا توجد ورديّة مفتوحة. افتح الورديّة قبل تنفيذ المرتجع.";
            return;
        }

        // The quantities are validated before the approval prompt, so a second person is never
        // asked to approve a return that would be refused.
        if (!BuildLines(out List<SaleReturnLineRequest> lines, out string refusalAr))
        {
            ErrorMessageAr = refusalAr;
            return;
        }

        // The prompt is read into a local once, so the null check and the call use the same
        // delegate even if the property is reassigned meanwhile.
        Func<Task<(Guid UserId, string PinCode)?>>? approvalPrompt = ApprovalPrompt;
        if (approvalPrompt == null)
        {
            ErrorMessageAr = "تنفيذ المرتجع غير متاح على هذا الجهاز.";
            return;
        }
        PermissionGrant permission = await _permissions
            .RequireAsync(actingUser, PosPermission.ReturnReceiptless, approvalPrompt)
            .ConfigureAwait(true);
        // A refused or cancelled approval stops here, and the gateway is never called.
        if (!permission.Granted)
        {
            ErrorMessageAr = permission.MessageAr;
            return;
        }

        string doneAr;
        try
        {
            SaleReturnResult result = await _gateway
                .ReturnAsync(new SaleReturnRequest(
                    OriginalSaleId: sale.SaleId,
                    AppUserId: actingUser.AppUserId,
                    CashSessionId: cashSessionId,
                    CustomerId: null,
                    Reason: Reason,
                    RefundMethod: RefundMethod,
                    Lines: lines))
                .ConfigureAwait(true);

            doneAr =
                $"سُجّل المرتجع {result.ReturnNumber} بمبلغ " +
                $"{MoneyText.FormatWholeDinars(Money.FromMilli(result.TotalRefundMinor))} د.ع.";
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError(error, "The return against sale {SaleId} failed.", sale.SaleId);
            ErrorMessageAr = "تعذّر تنفيذ المرتجع. راجع الكميات والحالة.";
            // After a failure the log is not reloaded, so the cashier's selection and the
            // quantities typed in stay as they were.
            return;
        }

        // The re-read sale is reselected so the cashier sees its fresh state.
        Guid saleId = sale.SaleId;
        // LoadAsync clears the selection's lines and the sales list, so the id is kept beforehand
        // to find the re-read copy of the same sale.
        await LoadAsync().ConfigureAwait(true);
        // If the sale has dropped out of the last RecentLimit sales, the selection becomes null
        // and the lines stay empty.
        SelectedSale = Sales.FirstOrDefaultById(saleId);
        // Reselecting clears the status line, so the return's confirmation is shown after it.
        StatusMessageAr = doneAr;
    }

    private bool BuildLines(out List<SaleReturnLineRequest> lines, out string refusalAr)
    {
        lines = new List<SaleReturnLineRequest>();
        refusalAr = string.Empty;
        foreach (ReturnLineEntry line in Lines)
        {
            // A blank line means "not returned" and is skipped; only lines with text are
            // validated.
            string raw = line.QtyToReturnText.Trim();
            if (raw.Length == 0)
            {
                continue;
            }

            // Arabic-Indic digits are folded to ASCII first; NumberStyles.None then rejects signs,
            // spaces, separators and decimals, so "2" or "٢" pass while "-1", "1.5" and "1,000" do
            // not.
            if (!ArabicDigits.TryFold(raw, out string folded) ||
                !long.TryParse(folded, NumberStyles.None, CultureInfo.InvariantCulture, out long quantity) ||
                quantity <= 0)
            {
                refusalAr = $"كمية غير صحيحة على «{line.NameAr}».";
                // The first bad line stops the whole build, so no partial return is ever sent.
                return false;
            }

            // The cap is in base units: with 10 remaining, typing 12 is refused and the message
            // shows 10.
            if (quantity > line.QtyRemainingBase)
            {
                refusalAr =
                    $"«{line.NameAr}»: المتبقّي للإرجاع " +
                    $"{line.QtyRemainingBase.ToString(CultureInfo.InvariantCulture)} فقط.";
                return false;
            }

            lines.Add(new SaleReturnLineRequest(
                OriginalSaleLineId: line.SaleLineId,
                QtyBase: quantity,
                Restock: line.Restock,
                ItemCondition: line.ConditionCode));
        }

        // When every line is blank, nothing is sent and the cashier is asked to enter at least one
        // quantity.
        if (lines.Count == 0)
        {
            refusalAr = "اكتب الكمية المُرجَعة على سطرٍ واحد على الأقل.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The recent sales log as an export sheet; null when there is nothing to export.
    /// </summary>
    public ExportSheet? BuildExportSheet()
    {
        // Null, not an empty sheet, tells the caller there is nothing to export.
        if (Sales.Count == 0)
        {
            return null;
        }
        var sheet = new ExportSheet("سجل المبيعات", "رقم الفاتورة", "الوقت", "الحالة", "الإجمالي (د.ع)");
        foreach (var sale in Sales)
        {
            // The total goes in as a Money cell from the raw minor amount, not as the formatted
            // text, so the sheet keeps a numeric value.
            sheet.Add(ExportCell.Of(sale.InvoiceNumber), ExportCell.Of(sale.WhenAr), ExportCell.Of(sale.StateAr), ExportCell.Money(sale.Row.TotalMinor));
        }
        return sheet;
    }
}

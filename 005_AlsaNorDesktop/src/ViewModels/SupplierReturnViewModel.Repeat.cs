using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Purchasing;
using AlsaNor.Desktop.Infrastructure;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Sends stock back to its supplier.</summary>
public sealed partial class SupplierReturnViewModel : ObservableObject
{
    private readonly ISupplierReturnGateway _gateway;
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly ILogger<SupplierReturnViewModel> _logger;

    /// <summary>The suppliers to choose from.</summary>
    public ObservableCollection<SupplierChoice> Suppliers { get; } = [];

    /// <summary>What the chosen supplier delivered that is still here.</summary>
    public ObservableCollection<SupplierReturnLine> Held { get; } = [];

    /// <summary>Every reason the pharmacist can pick, in the order listed.</summary>
    public ObservableCollection<ReturnReasonChoice> Reasons { get; } =
    [
        new(SupplierReturnReasons.ExpiredStock),
        new(SupplierReturnReasons.NearExpiryStock),
        new(SupplierReturnReasons.NotWanted)

        // `QualityQuarantineStock` is deliberately NOT offered: the server
        // refuses a generic return paired with it (that paired meaning lives
        // only on the batch-action screen that sets the batch status).
    ];

    /// <inheritdoc cref="SupplierReturnViewModel" />
    public SupplierReturnViewModel(
        ISupplierReturnGateway gateway,
        PosSession session,
        PermissionChecker permissions,
        ILogger<SupplierReturnViewModel> logger)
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

    /// <summary>
    /// Names a threshold breach and asks for the approver's code and device —
    /// installed by the view the first time a return crosses a threshold.
    /// </summary>
    public Func<Task<(Guid Approver, string DevicePin)?>>? ApprovalPrompt { get; set; }

    /// <summary>The chosen supplier.</summary>
    [ObservableProperty]
    public partial Guid? ChosenSupplierId { get; set; }

    /// <summary>The received purchase to return against; null = no invoice (warehouse-direct lots only).</summary>
    [ObservableProperty]
    public partial Guid? ChosenPurchaseId { get; set; }

    /// <summary>The reason applied to a line that names none.</summary>
    [ObservableProperty]
    public partial ReturnReasonChoice? FallbackReason { get; set; }

    /// <summary>The reason applied to a line that names none, as Arabic text.</summary>
    [ObservableProperty]
    public partial string FallbackReasonText { get; set; } = string.Empty;

    /// <summary>Why the return was raised, again for the approval note.</summary>
    [ObservableProperty]
    public partial string NoteText { get; set; } = string.Empty;

    /// <summary>Why the return could not be done, in Arabic.</summary>
    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    /// <summary>What was returned and what it came to, in Arabic.</summary>
    [ObservableProperty]
    public partial string SummaryAr { get; set; } = string.Empty;

    /// <summary>The coded, Arabic receipt of the posted return — the exact bytes that print.</summary>
    [ObservableProperty]
    public partial string DocumentText { get; set; } = string.Empty;

    /// <summary>True when detectable lines were posted but their document could not be composed.</summary>
    [ObservableProperty]
    public partial bool AdvisoryNeedsRefresh { get; set; }

    /// <summary>Reads the suppliers to choose from.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        ErrorMessageAr = string.Empty;
        try
        {
            IReadOnlyList<SupplierChoice> suppliers = await _gateway.ReadSuppliersAsync().ConfigureAwait(true);
            Suppliers.Clear();
            foreach (SupplierChoice supplier in suppliers)
            {
                Suppliers.Add(supplier);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reading the supplier list failed.");
            ErrorMessageAr = "تعذّرت قراءة قائمة الموردين.";
        }
    }

    /// <summary>Posts the chosen lines back to the chosen supplier, after asking for a pharmacist.</summary>
    [RelayCommand]
    private async Task PostReturnAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        DocumentText = string.Empty;
        AdvisoryNeedsRefresh = false;
        SignedInUser cashier = _session.User
            ?? throw new InvalidOperationException("No user is signed in; a supplier return attributed to nobody is not permitted.");
        Guid actingUserId = _session.RequireActingAppUserId();
        PermissionGrant grant = await _permissions.RequireAsync(
                cashier, PosPermission.PerformProtectedSale, ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "رد الموردين يحتاج صلاحية صيدلاني."
                : grant.MessageAr;
            return;
        }

        if (ChosenSupplierId is not { } supplierId)
        {
            ErrorMessageAr = "اختر المورد أولاً.";
            return;
        }

        SupplierReturnReasonChoice? fallback = null;
        if (FallbackReasonText.Trim().Length > 0)
        {
            if (FallbackReason is not { } preset)
            {
                ErrorMessageAr = "اكتب سبب الرد وحده لا مع رقم الفاتورة.";
                return;
            }

            fallback = new SupplierReturnReasonChoice(preset.Code, FallbackReasonText.Trim());
        }

        bool any = false;
        var lines = new List<SupplierReturnLineInput>(Held.Count);
        foreach (SupplierReturnLine held in Held)
        {
            // A line whose quantity is blank or whitespace is skipped, not refused. That is the
            // only way to leave a lot out.
            if (held.QtyText.Trim().Length == 0)
            {
                continue;
            }

            SupplierReturnReasonChoice reason;
            // Every counted line gets the same fallback reason. Without one, the first counted
            // line stops the post with a message.
            if (fallback is not null)
            {
                reason = fallback;
            }
            else
            {
                ErrorMessageAr = "اختر سبب الرد لكل صنف كُتبت كميته.";
                return;
            }

            int qty;
            // Only plain digits of at least 1 are accepted, so zero, signs and decimals stop the
            // whole post; nothing is partly sent.
            if (!int.TryParse(
                    held.QtyText.Trim(),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out qty)
                || qty < 1)
            {
                ErrorMessageAr = "كمية الرد رقم صحيح لا يقل عن 1 في كل صف.";
                return;
            }

            any = true;
            // Every line gets its own fresh GUID-based key.
            lines.Add(new SupplierReturnLineInput(held.ItemBatchId, qty, reason,
                "server-recomputed-" + Guid.NewGuid().ToString("N")));
        }

        // Empty lines and mixed reasons must be refused before the gateway —
        // that is what keeps the outcome honest about what was asked.
        if (!any)
        {
            ErrorMessageAr = "اكتب كمية الرد في صف واحد على الأقل.";
            return;
        }

        try
        {
            // Notes that are the same are merged with ordinal Distinct, and empty ones are
            // dropped, then joined with an Arabic semicolon.
            string reasonNoteAr = string.Join(
                "؛ ",
                lines
                    .Select(static line => line.Reason.ReasonNote)
                    .Where(static note => note.Length > 0)
                    .Distinct(StringComparer.Ordinal));
            // Either part may be empty; when both are, the approval note is an empty string.
            string approvalNote = string.Join(
                "؛ ",
                new[] { NoteText.Trim(), reasonNoteAr }
                    .Where(static note => note.Length > 0));
            var request = new SupplierReturnRequest(
                supplierId,
                actingUserId,
                lines,
                ChosenPurchaseId,
                $"server-{Guid.NewGuid():N}",
                SupplierReturnText.NowLocal(),
                approvalNote);
            SupplierReturnResult posted = await _gateway.PostAsync(request).ConfigureAwait(true);
            // The cost is printed with N2 straight from the milli value, without dividing by 1000
            // as the account screen does.
            SummaryAr = $"سُجّل رد الموردين {posted.ReturnCode} وخرج من المخزون "
                + $"{posted.TotalQtyBase.ToString(System.Globalization.CultureInfo.InvariantCulture)} قطعة "
                + $"بقيمة {posted.TotalCostMilli.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} ريال — "
                + "دين المورد على الصيدلية زاد.";
            // The composing step catches its own failures, so a failed preview cannot reach the
            // catches below and report the posted return as failed.
            DocumentText = await ComposeDocumentAsync(posted.SupplierReturnId).ConfigureAwait(true);
            NoteText = string.Empty;
            FallbackReason = null;
            FallbackReasonText = string.Empty;
            // The loaded lines in Held are not reloaded here; only the supplier list is read
            // again.
            await LoadAsync().ConfigureAwait(true);
        }
        catch (ArgumentException refusal)
        {
            _logger.LogWarning(refusal, "A supplier return was refused before any row was written.");
            ErrorMessageAr = "تحقّق من الحقول: " + refusal.Message;
        }
        catch (InvalidOperationException invalid)
        {
            _logger.LogWarning(invalid, "The return's date is not backed out.");
            ErrorMessageAr = "هذه الفاتورة موقوفة — كل مرتجعاتها من قبل يجب تسجيلها أولاً.";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Posting the supplier return failed.");
            ErrorMessageAr = "تعذّر تسجيل الرد.";
        }
    }

    // A breach is decided only through approval, which nothing places here.
    // Declining keeps it from hanging as if abandoned.
    private static Task<(Guid, string)?> CancelledPrompt() => Task.FromResult<(Guid, string)?>(null);

    /// <summary>Composes the granted supplier return, or reports that an already-saved result needs a refresh.</summary>
    private async Task<string> ComposeDocumentAsync(Guid supplierReturnId)
    {
        try
        {
            return (await _gateway.ComposeAsync(supplierReturnId).ConfigureAwait(true)).Text;
        }
        catch (Exception error)
        {
            // Unlike other posting screens, the return result is the durable
            // handle for the exact submitted lines/reasons. Do not ask a
            // pharmacist to repeat that posting after only rendering failed;
            // hold the detectable saved result on an explicit refresh path.
            _logger.LogError(error, "Posted supplier return document preview could not be composed.");
            SummaryAr = "الرد سُجّل رسميًا وخرج من المخزون، لكن تعذّر إعداد المعاينة. "
                + "لا تكرر الرد؛ استخدم تحديث المعاينة قبل الطباعة.";
            // The flag tells the view that the return is saved and only the preview needs
            // refreshing.
            AdvisoryNeedsRefresh = true;
            return SupplierReturnLayout.PendingPreviewRefreshText;
        }
    }
}

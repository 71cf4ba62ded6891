using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core.Inventory;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The owner-only stock-correction surface: pick an item, see every batch with its recorded
/// balance, choose a reason, enter the counted quantity and post one signed adjustment, with an
/// optional second signature. A balance is never edited directly; the difference is posted.
/// </summary>
public sealed partial class StockCorrectionViewModel : ObservableObject
{
    // Maximum number of ranked search results.
    private const int SearchLimit = 20;

    private readonly IStockCorrectionGateway _gateway;
    private readonly IPosCatalogue _catalogue;
    private readonly PermissionChecker _permissions;
    private readonly IPinAuthenticator _pins;
    private readonly PosSession _session;

    // Interlocked flag: a double-click or a re-entrant Enter must not post the same correction
    // twice. Checked synchronously before any await.
    private int _postGate;

    // Incremented on every batch reload; a reload whose read returns after a newer one started
    // discards its result.
    private int _batchLoadVersion;

    public StockCorrectionViewModel(
        IStockCorrectionGateway gateway,
        IPosCatalogue catalogue,
        PermissionChecker permissions,
        IPinAuthenticator pins,
        PosSession session)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(pins);
        ArgumentNullException.ThrowIfNull(session);
        _gateway = gateway;
        _catalogue = catalogue;
        _permissions = permissions;
        _pins = pins;
        _session = session;
    }

    [ObservableProperty]
    public partial string ItemQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ItemCard? SelectedItem { get; set; }

    /// <summary>The items matching the last search.</summary>
    public ObservableCollection<ItemCard> Matches { get; } = new();

    /// <summary>The item's correctable batches.</summary>
    public ObservableCollection<CorrectableBatchRow> Batches { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PostCommand))]
    public partial CorrectableBatchRow? SelectedBatch { get; set; }

    /// <summary>The closed, coded reason list (AlsaNor.Data.Inventory.StockCorrectionReasons).</summary>
    public IReadOnlyList<CorrectionReasonChoice> Reasons { get; } = BuildReasons();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PostCommand))]
    public partial CorrectionReasonChoice? SelectedReason { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifferenceAr))]
    public partial string CountedQtyText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Notes { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool WithSecondSignature { get; set; }

    [ObservableProperty]
    public partial string LasaWarningAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DidYouMeanAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SoundAlikeNoticeAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SummaryAr { get; set; } = string.Empty;

    /// <summary>
    /// Prompts for an approver and their PIN; used for the owner permission check and the optional
    /// second signature. A null result means the prompt was cancelled.
    /// </summary>
    public Func<Task<(Guid ApproverUserId, string RawPin)?>>? ApprovalPrompt { get; set; }

    /// <summary>
    /// Live preview of what the correction does to the recorded balance. Display only.
    /// </summary>
    public string DifferenceAr
    {
        get
        {
            CorrectableBatchRow? row = SelectedBatch;
            // The preview returns an empty string, rather than a zero difference, when no batch is
            // selected or the count does not parse.
            if (row is null || !TryParseCount(CountedQtyText, out long counted))
            {
                return string.Empty;
            }

            long recorded = row.Batch.QtyOnHandBase;
            // The invariant culture keeps the digits ASCII. The format +#;-#;0 shows a sign on
            // non-zero differences, for example +5 or -3, and a bare 0 when they are equal.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"المسجَّل {recorded} ← المعدود {counted} (الفرق {counted - recorded:+#;-#;0})");
        }
    }

    /// <summary>
    /// Every item selection, including the reset to null in FindItemAsync, triggers a batch reload.
    /// The reload clears the batch list whenever no item is selected.
    /// </summary>
    partial void OnSelectedItemChanged(ItemCard? value) => LoadBatchesCommand.Execute(null);

    partial void OnSelectedBatchChanged(CorrectableBatchRow? value) => OnPropertyChanged(nameof(DifferenceAr));

    /// <summary>
    /// This is used whenever no prompt is wired. It behaves like a cancelled prompt, so any step
    /// that needs a PIN fails rather than being skipped.
    /// </summary>
    private static Task<(Guid ApproverUserId, string RawPin)?> CancelledPrompt() =>
        Task.FromResult<(Guid ApproverUserId, string RawPin)?>(null);

    private static IReadOnlyList<CorrectionReasonChoice> BuildReasons()
    {
        List<CorrectionReasonChoice> items = new(StockCorrectionReasons.Ordered.Count);
        foreach (string code in StockCorrectionReasons.Ordered)
        {
            items.Add(new CorrectionReasonChoice(code));
        }

        return items;
    }

    // A count is a whole number of base units: ASCII or Arabic-Indic digits only, with no sign,
    // separators or whitespace.
    private static bool TryParseCount(string text, out long count)
    {
        count = 0;
        // The digits are folded to ASCII first. NumberStyles.None then rejects any sign,
        // whitespace, or group or decimal separator. A value beyond the long range also fails, so
        // the count is never negative or wrapped.
        return AlsaNor.Core.ArabicDigits.TryFold(text, out string folded)
            && long.TryParse(folded, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out count);
    }

    [RelayCommand]
    private async Task FindItemAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        LasaWarningAr = string.Empty;
        DidYouMeanAr = string.Empty;
        SoundAlikeNoticeAr = string.Empty;
        Matches.Clear();
        SelectedItem = null;

        if (string.IsNullOrWhiteSpace(ItemQuery))
        {
            return;
        }

        string query = ItemQuery.Trim();
        // An exact barcode hit wins and auto-selects the item, so the ranked search is skipped.
        ItemCard? exact = await _catalogue.FindByBarcodeAsync(query).ConfigureAwait(true);
        if (exact is not null)
        {
            Matches.Add(exact);
            SelectedItem = exact;
            return;
        }

        ItemSearchOutcome outcome = await _catalogue.SearchRankedAsync(query, SearchLimit).ConfigureAwait(true);
        foreach (RankedItem item in outcome.Items)
        {
            Matches.Add(item.Card);
        }

        // The look-alike and sound-alike notices are shown even when there are results. They warn
        // about confusable names rather than an empty search.
        LasaWarningAr = outcome.Lasa.Ambiguity;
        DidYouMeanAr = outcome.Lasa.DidYouMean;
        SoundAlikeNoticeAr = outcome.Lasa.SoundAlike;
        if (Matches.Count == 0)
        {
            ErrorMessageAr = "لا يوجد صنف بهذا الاسم أو الباركود.";
        }
    }

    [RelayCommand]
    private async Task LoadBatchesAsync()
    {
        int version = ++_batchLoadVersion;
        Batches.Clear();
        SelectedBatch = null;
        ItemCard? item = SelectedItem;
        if (item is null)
        {
            return;
        }

        var batches = await _gateway.ReadBatchesAsync(item.ItemId).ConfigureAwait(true);
        if (version != _batchLoadVersion)
        {
            return;
        }

        foreach (CorrectableBatch batch in batches)
        {
            Batches.Add(new CorrectableBatchRow(batch));
        }

        // An empty batch list leaves SelectedBatch null, so posting stays disabled.
        if (Batches.Count == 0)
        {
            ErrorMessageAr = "لا توجد دفعات قابلة للتصحيح لهذا الصنف. استلم دفعة لهذا الصنف أولًا؛ الدفعات المنتهية الصلاحية بالتاريخ تُصحَّح هنا مثل غيرها.";
            return;
        }

        // Pre-select the first batch; on a busy shelf the admin picks another.
        SelectedBatch = Batches[0];
        // The preview is raised explicitly here, in addition to the batch-change handler, so it
        // refreshes after the list is rebuilt.
        OnPropertyChanged(nameof(DifferenceAr));
    }

    [RelayCommand(CanExecute = nameof(CanPost))]
    private async Task PostAsync()
    {
        // A signed correction is not idempotent, so a second click during an awaited post must
        // not start a parallel post. The guard is checked synchronously before any await.
        if (Interlocked.CompareExchange(ref _postGate, 1, 0) != 0)
        {
            return;
        }

        try
        {
            await PostCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            // The gate is reopened in finally, so a thrown exception from the gateway or the
            // permission check cannot leave the screen unable to post.
            Interlocked.Exchange(ref _postGate, 0);
        }
    }

    private async Task PostCoreAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // Fail closed: act only under a signed-in identity, never a hardcoded owner id.
        SignedInUser owner = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; a stock correction attributed to nobody is not permitted.");
        // The identity recorded on the adjustment comes from this call, not from the signed-in
        // user object used for the permission check. It is also the identity the second signer is
        // compared against.
        Guid actorUserId = _session.RequireActingAppUserId();

        // Owner-only gate; any re-authentication goes through ApprovalPrompt.
        PermissionGrant gate = await _permissions
            .RequireAsync(
                owner,
                AlsaNor.Core.Security.PosPermission.CorrectStockOnHand,
                ApprovalPrompt ?? CancelledPrompt)
            .ConfigureAwait(true);
        if (!gate.Granted)
        {
            // An empty message from the grant falls back to a fixed owner-permission text, so a
            // denial never leaves the error line blank.
            ErrorMessageAr = string.IsNullOrEmpty(gate.MessageAr) ? "تصحيح رصيد المخزون يحتاج صلاحية المالك." : gate.MessageAr;
            return;
        }

        CorrectableBatchRow? row = SelectedBatch;
        if (row is null)
        {
            ErrorMessageAr = "اختر الدفعة المراد تصحيح رصيدها.";
            return;
        }

        if (SelectedReason is not { } reasonChoice)
        {
            ErrorMessageAr = "اختر سبب التصحيح. لا يُسجَّل أي تعديل على الرصيد بدون سبب.";
            return;
        }

        // The counted quantity is a whole number of base units.
        if (!TryParseCount(CountedQtyText, out long counted))
        {
            ErrorMessageAr = "أدخل الكمية الموجودة فعلًا على الرفّ بالوحدات.";
            return;
        }

        // The delta is the signed difference from the recorded balance, and the balance itself is
        // never sent. For example, recorded 40 and counted 37 gives -3, while recorded 0 and
        // counted 12 gives +12.
        long deltaBase = counted - row.Batch.QtyOnHandBase;
        // A zero delta is refused, so a correction that changes nothing is never posted.
        if (deltaBase == 0)
        {
            ErrorMessageAr = "الكمية المعدودة تساوي المسجَّلة — لا يوجد ما يُصحَّح.";
            return;
        }

        // Null when no second signature is requested.
        Guid? approverOwnerId = null;
        // The second signature is read only after every local check has passed. This means the
        // witness is prompted only for a correction that would actually be posted.
        if (WithSecondSignature)
        {
            (bool ok, Guid? approver, string message) = await ReadSecondSignatureAsync(actorUserId).ConfigureAwait(true);
            if (!ok)
            {
                ErrorMessageAr = message;
                return;
            }

            approverOwnerId = approver;
        }

        try
        {
            // CancellationToken.None is passed on purpose: once the request is sent, nothing on
            // this screen cancels it partway.
            await _gateway.CorrectAsync(
                new StockCorrectionRequest(
                    row.ItemBatchId,
                    deltaBase,
                    reasonChoice.Code,
                    Notes,
                    actorUserId,
                    approverOwnerId),
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (InvalidStockCorrectionReasonException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }
        catch (ConcurrentStockChangeException)
        {
            // The balance changed while posting: re-read the batches; never retry on stale figures.
            ErrorMessageAr = "تعذّر تصحيح رصيد هذه الدفعة — تغيّر الرصيد أثناء التسجيل أو حالتها لا تسمح بالتعديل. أعِد قراءة الدفعات وحاول مرّة أخرى.";
            await LoadBatchesAsync().ConfigureAwait(true);
            return;
        }

        SummaryAr = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"صُحِّح رصيد الدفعة {row.BatchNo}: {deltaBase:+#;-#;0} وحدة — السبب {reasonChoice.LabelAr}.");
        // The count, notes and second-signature choice are cleared only after a successful post.
        // Any failure above keeps them so the user can retry.
        CountedQtyText = string.Empty;
        Notes = string.Empty;
        WithSecondSignature = false;
        // The reload shows the new recorded balance and resets the selection to the first batch.
        await LoadBatchesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// CanPost checks only the batch and the reason. The count is validated inside the post itself,
    /// so an empty or bad count still enables the button and produces an error message.
    /// </summary>
    private bool CanPost() => SelectedReason is not null && SelectedBatch is not null;

    /// <summary>
    /// Reads the optional second signature: prompts for an approver and their PIN, verifies it,
    /// and accepts it only when the approver is someone other than the acting user.
    /// </summary>
    private async Task<(bool Ok, Guid? Approver, string Message)> ReadSecondSignatureAsync(Guid actingUserId)
    {
        (Guid ApproverUserId, string RawPin)? secondSigner =
            await (ApprovalPrompt ?? CancelledPrompt).Invoke().ConfigureAwait(true);
        if (secondSigner is not { } signer)
        {
            return (false, null, "أُلغي التوقيع الثاني. أزِل الخيار أو اطلب من الشاهد إدخال رقمه السرّي.");
        }

        PinVerifyResult check = await _pins
            .VerifyApprovalPinAsync(signer.ApproverUserId, signer.RawPin)
            .ConfigureAwait(true);
        // Both a verified outcome and a returned user are required. Any other outcome is reported
        // with one generic message, which does not reveal why the check failed.
        if (check.Outcome != PinVerifyOutcome.Ok || check.User is null)
        {
            return (false, null, "تعذّر التحقّق من التوقيع الثاني.");
        }

        // The second signer must be a different user from the actor. Otherwise one person could
        // sign twice with their own PIN.
        if (check.User.AppUserId == actingUserId)
        {
            return (false, null, "التوقيع الثاني يجب أن يكون لشخص آخر.");
        }

        return (true, check.User.AppUserId, string.Empty);
    }
}

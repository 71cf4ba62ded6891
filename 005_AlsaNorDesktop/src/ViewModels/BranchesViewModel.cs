/*
 * Runs the branch administration screen. Each command reads the selected branch, transfer or batch
 * and the form fields. It calls the branches gateway with the signed-in user's id, and on success
 * sets a status message and rebuilds the branch and transfer lists through LoadAsync. Commands
 * that need a user stop silently when the session has none. Refusal exceptions from the gateway
 * become operator messages, while any other failure except cancellation is logged and replaced by
 * a fixed message. Picking an item from the page's own search starts a background read of that
 * item's batches, which feed the transfer form.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Branches;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Administration of the shop's branches and the consignment movement between them.
/// </summary>
/// <remarks>
/// A branch created here awaits approval before it can be used. «Hide» never deletes a row,
/// and the reason a request is refused is shown to the operator rather than swallowed.
/// </remarks>
public sealed partial class BranchesViewModel : ObservableObject
{
    public const string HideStatusAr = "«حذف فرع» يعني الإخفاء: لا يُحذف أي صف: مبيعات الفرع وحركاته ودرجه تبقى كما هي، ورمزه يبقى محجوزًا.";

    /// <summary>
    /// What «إصلاح ورفع البيانات» actually does, stated plainly. A repair finished without any
    /// upload would otherwise read as data safety, which it does not buy.
    /// </summary>
    public const string RescueNoticeAr = "«إصلاح ورفع البيانات» — المبني منه الإصلاح فقط: يعيد هذا الجهاز إلى الفرع الافتراضي إذا كان يقف في فرع مخفي أو غير معتمد. الرفع إلى الخادم غير مبني في هذا الإصدار.";

    /// <summary>
    /// Every read and write goes through this gateway; the view model keeps only the rows it was
    /// last given.
    /// </summary>
    private readonly IBranchesGateway _gateway;
    /// <summary>
    /// Consulted only through CurrentUserId, to get the acting user's id.
    /// </summary>
    private readonly Session.PosSession _session;
    private readonly ILogger<BranchesViewModel> _logger;

    /// <summary>
    /// Target of approve, switch, hide and unhide, and the destination branch of SendTransferAsync.
    /// LoadAsync selects it again by Id after each reload.
    /// </summary>
    [ObservableProperty] private BranchRow? _selectedBranch;
    /// <summary>
    /// Consumed by SettleAsync for both receiving and cancelling.
    /// </summary>
    [ObservableProperty] private BranchTransferRow? _selectedTransfer;
    /// <summary>
    /// Source batch of a transfer; it is reset whenever the selected item changes.
    /// </summary>
    [ObservableProperty] private CorrectableBatch? _selectedBatch;
    /// <summary>
    /// Set only around LoadAsync; the search and action commands do not touch it.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessageAr = string.Empty;
    [ObservableProperty] private string _statusMessageAr = string.Empty;
    [ObservableProperty] private string _newBranchCode = string.Empty;
    [ObservableProperty] private string _newBranchName = string.Empty;
    /// <summary>
    /// Parsed only when a transfer is sent, as a positive whole number.
    /// </summary>
    [ObservableProperty] private string _transferQtyText = string.Empty;
    [ObservableProperty] private string _itemSearch = string.Empty;
    /// <summary>
    /// Changing this runs OnSelectedItemChanged, which reloads Batches.
    /// </summary>
    [ObservableProperty] private ItemCard? _selectedItem;

    public BranchesViewModel(IBranchesGateway gateway, Session.PosSession session,
        ILogger<BranchesViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _session = session;
        _logger = logger;
    }

    public ObservableCollection<BranchRow> Branches { get; } = new();

    public ObservableCollection<BranchTransferRow> Transfers { get; } = new();

    /// <summary>Result of the page's own item search, not the POS ranking.</summary>
    public ObservableCollection<ItemCard> ItemMatches { get; } = new();

    /// <summary>The selected item's batches.</summary>
    public ObservableCollection<CorrectableBatch> Batches { get; } = new();

    /// <summary>
    /// Generated change hook for SelectedItem. The old batches are cleared at once, so the previous
    /// item's batches never stay visible while the new read runs.
    /// </summary>
    partial void OnSelectedItemChanged(ItemCard? value)
    {
        Batches.Clear();
        SelectedBatch = null;
        if (value is null) return;
        // The task is not awaited; RefreshBatchesAsync catches its own failures, apart from
        // cancellation.
        _ = RefreshBatchesAsync(value.ItemId);
    }

    private async Task RefreshBatchesAsync(Guid itemId)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound collection is
            // changed where it was created.
            var batches = await _gateway.ReadBatchesAsync(itemId).ConfigureAwait(true);
            // Drops a stale result. If the operator picks item A and then B, and A's read finishes
            // last, SelectedItem is B, so A's batches are discarded.
            if (SelectedItem?.ItemId != itemId) return;
            Batches.Clear();
            foreach (var batch in batches) Batches.Add(batch);
            // Preselects the first batch. It stays null when the item has no batches, and then
            // SendTransferAsync does nothing.
            SelectedBatch = Batches.FirstOrDefault();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The batches of {ItemId} could not be read", itemId);
            ErrorMessageAr = "تعذّرت قراءة دفعات الصنف.";
        }
    }

    /// <summary>Reads the branches and their movements.</summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // Both lists are read before either collection is touched, so a failure on the second
            // read leaves the previous lists on screen.
            var branches = await _gateway.ListAsync(cancellationToken).ConfigureAwait(true);
            var transfers = await _gateway.ListTransfersAsync(cancellationToken).ConfigureAwait(true);
            // The rows are rebuilt as new objects, so the selection is kept by Id rather than by
            // reference.
            var keepBranch = SelectedBranch?.Id;
            Branches.Clear();
            foreach (var branch in branches) Branches.Add(new BranchRow(branch));
            Transfers.Clear();
            foreach (var transfer in transfers) Transfers.Add(new BranchTransferRow(transfer));
            // Yields null when nothing was selected or the kept branch is no longer in the list.
            SelectedBranch = Branches.FirstOrDefault(row => keepBranch is { } kept && row.Id == kept);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The branch list could not be read");
            ErrorMessageAr = "تعذّرت قراءة قائمة الفروع.";
        }
        finally
        {
            // Runs on cancellation too, while the cancellation itself propagates to the caller.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads the page's own item list.
    /// </summary>
    [RelayCommand]
    public async Task SearchItemsAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        try
        {
            var matches = await _gateway.SearchItemsAsync(ItemSearch, cancellationToken).ConfigureAwait(true);
            // Cleared only after a successful search, so a failed search keeps the old matches and
            // selection. Setting it to null also empties Batches through the change hook.
            SelectedItem = null;
            ItemMatches.Clear();
            foreach (var item in matches) ItemMatches.Add(item);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The item search failed");
            ErrorMessageAr = "تعذّر البحث في المخزون.";
        }
    }

    [RelayCommand]
    public async Task CreateBranchAsync(CancellationToken cancellationToken = default)
    {
        // Without a signed-in user the command ends with no message.
        if (CurrentUserId() is not { } actor) return;
        // Trimming makes a whitespace-only entry such as "  " count as empty.
        if (NewBranchCode.Trim().Length == 0 || NewBranchName.Trim().Length == 0)
        {
            ErrorMessageAr = "اكتب رمز الفرع واسمه.";
            return;
        }

        ErrorMessageAr = string.Empty;
        try
        {
            // The two empty strings fill the remaining text parameters of CreateAsync.
            await _gateway.CreateAsync(NewBranchCode, NewBranchName, string.Empty, string.Empty, actor,
                cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "أُنشئ الفرع «" + NewBranchName.Trim() + "» بانتظار الموافقة.";
            // The inputs are cleared only after creation succeeds, so on failure the operator's
            // entry stays for correction.
            NewBranchCode = string.Empty;
            NewBranchName = string.Empty;
            // LoadAsync handles its own failures, so a failed reload shows the list error even
            // though the branch was created.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The branch could not be created");
            ErrorMessageAr = "تعذّر إنشاء الفرع. قد يكون الرمز مستعملًا.";
        }
    }

    [RelayCommand]
    public async Task ApproveBranchAsync(CancellationToken cancellationToken = default)
    {
        // Needs both a selected branch and a user; with either missing, nothing happens.
        if (SelectedBranch is not { } branch || CurrentUserId() is not { } actor) return;
        ErrorMessageAr = string.Empty;
        try
        {
            await _gateway.ApproveAsync(branch.Id, actor, cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "اعتُمد الفرع «" + branch.NameAr + "».";
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The branch could not be approved");
            ErrorMessageAr = "تعذّر اعتماد الفرع.";
        }
    }

    [RelayCommand]
    public async Task SwitchBranchAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedBranch is not { } branch || CurrentUserId() is not { } actor) return;
        ErrorMessageAr = string.Empty;
        try
        {
            // The switch is refused through BranchNotSwitchableException, which is handled before
            // the general catch so its reason reaches the operator.
            await _gateway.SwitchActiveAsync(branch.Id, actor, cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "هذا الجهاز صار في الفرع «" + branch.NameAr + "».";
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (BranchNotSwitchableException exception)
        {
            // A non-empty Reason is translated by TranslateSwitchReason. An empty one gets the
            // open-drawer message directly.
            ErrorMessageAr = exception.Reason.Length > 0
                ? "تعذّر التبديل: " + TranslateSwitchReason(exception.Reason)
                : "تعذّر التبديل: أغلق الورديّة أولًا — درج هذا الجهاز ما زال مفتوحًا.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The active branch could not be switched");
            ErrorMessageAr = "تعذّر تبديل الفرع.";
        }
    }

    [RelayCommand]
    public async Task HideBranchAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedBranch is not { } branch || CurrentUserId() is not { } actor) return;
        ErrorMessageAr = string.Empty;
        try
        {
            // HideAsync removes nothing; LoadAsync then lists the branch again as the gateway now
            // returns it.
            await _gateway.HideAsync(branch.Id, actor, cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "أُخفي الفرع «" + branch.NameAr + "». لم يُحذف أي صف.";
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (BranchNotDeletableException exception)
        {
            // The reason is matched by the substring "active" with an ordinal, case-sensitive
            // comparison. Any other reason is shown as the only-visible-branch case.
            ErrorMessageAr = exception.Reason.Contains("active", StringComparison.Ordinal)
                ? "لا يُخفى الفرع الذي يقف فيه هذا الجهاز — بدّل الفرع أولًا."
                : "لا يُخفى الفرع الوحيد الظاهر.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The branch could not be hidden");
            ErrorMessageAr = "تعذّر إخفاء الفرع.";
        }
    }

    [RelayCommand]
    public async Task UnhideBranchAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedBranch is not { } branch || CurrentUserId() is not { } actor) return;
        ErrorMessageAr = string.Empty;
        try
        {
            // Reverses HideAsync for the selected branch and reloads, like the other branch
            // commands.
            await _gateway.UnhideAsync(branch.Id, actor, cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "أُعيد إظهار الفرع «" + branch.NameAr + "».";
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The branch could not be un-hidden");
            ErrorMessageAr = "تعذّرت إعادة الإظهار.";
        }
    }

    /// <summary>
    /// Puts this device back on a usable branch.
    /// </summary>
    [RelayCommand]
    public async Task RepairAsync(CancellationToken cancellationToken = default)
    {
        // Needs no selected branch, because the gateway picks the branch to return to.
        if (CurrentUserId() is not { } actor) return;
        ErrorMessageAr = string.Empty;
        try
        {
            var outcome = await _gateway.RepairAsync(actor, cancellationToken).ConfigureAwait(true);
            // Repaired false means the gateway changed nothing; the lists are still reloaded.
            StatusMessageAr = outcome.Repaired
                ? "أُصلح: أُعيد هذا الجهاز إلى الفرع الافتراضي."
                : "لا شيء يحتاج إصلاحًا: الفرع الحالي معتمَد وظاهر.";
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (BranchNotSwitchableException)
        {
            ErrorMessageAr = "أغلق الورديّة أولًا: لا يُنقل جهاز فيه درج مفتوح.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The branch repair failed");
            ErrorMessageAr = "تعذّر الإصلاح.";
        }
    }

    [RelayCommand]
    public async Task SendTransferAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedBranch is not { } branch || SelectedBatch is not { } batch
            || CurrentUserId() is not { } actor) return;
        // NumberStyles.None accepts digits only. "12" parses, while " 12", "+12" and "1,000" fail,
        // and "0" is rejected by the second test.
        if (!long.TryParse(TransferQtyText, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity)
            || quantity <= 0)
        {
            ErrorMessageAr = "الكمية غير مقروءة.";
            return;
        }
        ErrorMessageAr = string.Empty;
        try
        {
            // Sends one line, the selected batch and quantity, to the selected branch. The empty
            // string fills the text parameter after the lines.
            var sent = await _gateway.SendAsync(branch.Id,
                new[] { new BranchTransferLineRequest(batch.ItemBatchId, quantity) }, string.Empty, actor,
                cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "أُرسل التحويل " + sent.TransferNumber + ".";
            TransferQtyText = string.Empty;
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (BranchTransferRefusedException exception)
        {
            ErrorMessageAr = "تعذّر الإرسال: " + exception.Message;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The transfer could not be sent");
            ErrorMessageAr = "تعذّر إرسال التحويل. تأكّد من الكمية المتوفّرة في الدفعة.";
        }
    }

    /// <summary>
    /// Receive and cancel share SettleAsync, which differs only in the gateway call and the status
    /// text.
    /// </summary>
    [RelayCommand]
    public Task ReceiveTransferAsync(CancellationToken cancellationToken = default)
        => SettleAsync(receiving: true, cancellationToken);

    [RelayCommand]
    public Task CancelTransferAsync(CancellationToken cancellationToken = default)
        => SettleAsync(receiving: false, cancellationToken);

    /// <summary>
    /// Works on SelectedTransfer as it is when the command runs. A refusal shows the exception
    /// message alone, while other failures are logged.
    /// </summary>
    private async Task SettleAsync(bool receiving, CancellationToken cancellationToken)
    {
        if (SelectedTransfer is not { } transfer || CurrentUserId() is not { } actor) return;
        ErrorMessageAr = string.Empty;
        try
        {
            if (receiving)
            {
                await _gateway.ReceiveAsync(transfer.Id, actor, cancellationToken).ConfigureAwait(true);
                StatusMessageAr = "استُلم التحويل " + transfer.NumberAr + ".";
            }
            else
            {
                await _gateway.CancelAsync(transfer.Id, actor, cancellationToken).ConfigureAwait(true);
                StatusMessageAr = "أُلغي التحويل " + transfer.NumberAr + " وعادت البضاعة إلى دفعتها.";
            }
            // Reloading refreshes the transfers, and the branch list too.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (BranchTransferRefusedException exception)
        {
            ErrorMessageAr = exception.Message;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The transfer could not be settled");
            ErrorMessageAr = "تعذّرت تسوية التحويل.";
        }
    }

    /// <remarks>The SQL reason is English; the operator is Arabic.</remarks>
    private static string TranslateSwitchReason(string reason) => reason switch
    {
        "the branch is hidden" => "الفرع مخفي.",
        "the branch is still awaiting approval" => "الفرع ما زال بانتظار الموافقة.",
        _ => "أغلق الورديّة أولًا — درج هذا الجهاز ما زال مفتوحًا.",
    };

    /// <summary>
    /// Returns null when the session has no user, and every command treats that as "do nothing".
    /// </summary>
    private Guid? CurrentUserId() => _session.User?.AppUserId;
}

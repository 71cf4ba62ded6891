using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

public sealed record ShortageReasonChoice(string Code, string LabelAr);

public sealed partial class ShortageRow : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSigned))]
    [NotifyPropertyChangedFor(nameof(HasNoBatchToAdjust))]
    private Guid? _adjustBatchId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsFreeText))]
    [NotifyPropertyChangedFor(nameof(IsSigned))]
    private string _reasonCode = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSigned))]
    private string _notes = string.Empty;

    public ShortageRow(DryRunLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        Line = line;
        Route = ShortageRouting.For(line.Allocation);
        MessageAr = ShortageRouting.MessageAr(
            Route, line.ItemNameAr, line.QtyBase, line.Allocation.AllocatedQtyBase);
        // Only the first deducting part's batch is taken. When there are no parts, the dialog may
        // supply a nearest live batch afterwards.
        AdjustBatchId = line.Allocation.Parts.Count > 0 ? line.Allocation.Parts[0].ItemBatchId : null;
    }

    /// <summary>The dry-run line this row belongs to.</summary>
    public DryRunLine Line { get; }

    public ShortageRoute Route { get; }

    public string MessageAr { get; }

    public string ItemNameAr => Line.ItemNameAr;

    public long RequestedQtyBase => Line.QtyBase;

    public long AvailableQtyBase => Line.Allocation.AllocatedQtyBase;

    public long ShortfallQtyBase => Line.Allocation.RequestedQtyBase - Line.Allocation.AllocatedQtyBase;

    /// <summary>
    /// Only routes that ShortageRouting refuses outright count here. Every other shortage route
    /// stays adjustable.
    /// </summary>
    public bool IsRefusedAbsolutely => !ShortageRouting.CanProceed(Route);

    public bool IsAdjustable => !IsRefusedAbsolutely;

    /// <summary>True when the reason is "Other" and the cashier owes detail.</summary>
    public bool NeedsFreeText => string.Equals(ReasonCode, "Other", StringComparison.Ordinal);

    /// <summary>
    /// An adjustment must touch a batch that exists: with no live batch there is nothing
    /// to write against. Say so here rather than letting the write fail later.
    /// </summary>
    public bool HasNoBatchToAdjust => IsAdjustable && AdjustBatchId is null;

    /// <summary>
    /// True when the row may be written: an adjustable shortage with a batch to write against,
    /// a reason, and the free-text detail an "Other" reason owes.
    /// </summary>
    public bool IsSigned =>
        IsAdjustable
        && AdjustBatchId is not null
        && !string.IsNullOrWhiteSpace(ReasonCode)
        && (!NeedsFreeText || !string.IsNullOrWhiteSpace(Notes));

}

public sealed partial class ShortageDialogViewModel : ObservableObject
{
    private const string CouldNotVerifyAr = "تعذّر التحقّق من التوقيع. سيُسجَّل الفرق باسم الكاشير وحده، وهذا مسموح.";

    private readonly IPinAuthenticator? _approvals;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ApprovalStateAr))]
    private Guid? _approvedByAppUserId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ApprovalStateAr))]
    private string? _approvedByDisplayName;

    public ObservableCollection<ShortageRow> Rows { get; } = new();

    [ObservableProperty]
    private string _approvalMessageAr = string.Empty;

    public ShortageDialogViewModel(
        IReadOnlyList<DryRunLine> shortLines,
        SignedInUser actingUser,
        IPinAuthenticator? approvals = null,
        IReadOnlyDictionary<Guid, Guid>? nearestLiveBatchByItem = null)
    {
        ArgumentNullException.ThrowIfNull(shortLines);
        ArgumentNullException.ThrowIfNull(actingUser);
        ActingUser = actingUser;
        _approvals = approvals;

        // Rows are built only from the given lines, so an empty list leaves no rows. With no rows,
        // CanProceed is true (All over nothing) and BuildAdjustments returns an empty list.
        foreach (var line in shortLines)
        {
            // Only genuine shortages are rows.
            if (ShortageRouting.For(line.Allocation) == ShortageRoute.None) continue;

            var row = new ShortageRow(line);
            // No deducting batch exists when the shortfall is total: fall back to the
            // nearest live batch of the line's item, so the adjustment has one.
            if (row.AdjustBatchId is null
                && nearestLiveBatchByItem is not null
                && nearestLiveBatchByItem.TryGetValue(line.ItemId, out var nearest))
            {
                row.AdjustBatchId = nearest;
            }
            // Rows built here are subscribed directly, because CollectionChanged is not hooked
            // until after the loop. Hooking it earlier would subscribe each row twice.
            row.PropertyChanged += OnRowChanged;
            Rows.Add(row);
        }

        // Rows added or removed after construction are subscribed or unsubscribed through
        // OnRowsChanged, so the gate properties keep tracking the current set.
        Rows.CollectionChanged += OnRowsChanged;
    }

    /// <summary>The login the sale is rung under, and the login a signature records.</summary>
    public SignedInUser ActingUser { get; }

    /// <summary>True when any row is the absolute refusal (expired line): nothing may proceed.</summary>
    public bool IsRefusedAbsolutely => Rows.Any(r => r.IsRefusedAbsolutely);

    /// <summary>
    /// True once every row may proceed and is signed.
    /// </summary>
    public bool CanProceed => Rows.All(r => ShortageRouting.CanProceed(r.Route) && r.IsSigned);

    /// <summary>Why proceeding is not possible, in Arabic. Empty when it is possible.</summary>
    public string BlockingMessageAr
    {
        get
        {
            var blockers = new List<string>();
            // Refusals are listed before unsigned rows, so the expired-stock message always heads
            // the text. An empty list joins to an empty string, which means nothing blocks.
            foreach (var r in Rows.Where(r => r.IsRefusedAbsolutely))
                blockers.Add(r.MessageAr);

            foreach (var r in Rows.Where(r => !r.IsRefusedAbsolutely && !r.IsSigned))
            {
                // The checks run in this order: missing batch, then missing reason, then the
                // free-text demand for "Other". A row lacking several things shows only the first.
                if (r.HasNoBatchToAdjust)
                    blockers.Add(string.Create(CultureInfo.InvariantCulture,
                        $"{r.ItemNameAr}: لا توجد دفعة سارية تُسجَّل عليها الزيادة. استلم الدفعة أولًا."));
                else if (string.IsNullOrWhiteSpace(r.ReasonCode))
                    blockers.Add(string.Create(CultureInfo.InvariantCulture,
                        $"{r.ItemNameAr}: اختر سبب الفرق."));
                else
                    blockers.Add(string.Create(CultureInfo.InvariantCulture,
                        $"{r.ItemNameAr}: اكتب تفاصيل السبب عند اختيار «أخرى»."));
            }

            return string.Join('\n', blockers);
        }
    }

    /// <summary>The dialog's heading, which changes when nothing may proceed.</summary>
    public string TitleAr => IsRefusedAbsolutely
        ? "ممنوع الصرف — دواء منتهي الصلاحية"
        : "نقص في الرصيد المسجَّل — تعديل بتوقيعك";

    public string RefusalNoteAr =>
        "هذا المنع مطلق ولا تفتحه أي صلاحية أو رقم سرّي. أخرج الدواء من الرف وسجّله مرتجع مورّد.";

    public string SignatureLineAr => string.Create(CultureInfo.InvariantCulture,
        $"سيُسجَّل هذا الفرق باسم: {ActingUser.DisplayName}. لا يلزم اعتماد صيدلي — والتوقيع الثاني اختياري.");

    public string ApprovalStateAr => string.IsNullOrEmpty(ApprovedByDisplayName)
        ? "بلا توقيع صيدلي — وهذه حالة مسموحة تظهر في تقرير «فروقات المخزون»."
        : string.Create(CultureInfo.InvariantCulture, $"وقّع أيضًا: {ApprovedByDisplayName}.");

    private AsyncRelayCommand<Func<Task<(Guid PharmacistAppUserId, string Pin)?>>>? _requestPharmacistApproval;

    /// <summary>
    /// Verifies a pharmacist-level PIN and remembers that login for the audit line.
    /// The PIN itself is read by the prompt the code-behind supplies and passes through
    /// verification immediately, untouched by anything kept; only the resulting login's
    /// name is retained, and only in memory.
    /// </summary>
    public IAsyncRelayCommand<Func<Task<(Guid PharmacistAppUserId, string Pin)?>>> RequestPharmacistApprovalCommand
        => _requestPharmacistApproval ??= new AsyncRelayCommand<Func<Task<(Guid PharmacistAppUserId, string Pin)?>>>(
            RequestPharmacistApprovalAsync, _ => !IsRefusedAbsolutely);

    /// <summary>
    /// Maps the rows to <see cref="SaleShortageAdjustment"/>s, one per row, in row order.
    /// </summary>
    public IReadOnlyList<SaleShortageAdjustment> BuildAdjustments()
    {
        // CanProceed is re-checked here rather than trusted from the bound command state, because
        // the gate can change between the check and the call. The exception carries the current
        // blocking text so the failure explains itself.
        if (!CanProceed)
        {
            // A refused or unsigned row must never reach a write as a best-effort
            // adjustment. Reaching here is a caller bug.
            throw new InvalidOperationException(
                "This shortage may not proceed, so it has no adjustments: " + BlockingMessageAr);
        }

        var result = new List<SaleShortageAdjustment>(Rows.Count);
        foreach (var row in Rows)
        {
            // A signed row always names its item, its batch, its shortfall and its reason.
            // Those are taken straight off the dry-run line and the row's own fields,
            // never recomputed.
            result.Add(new SaleShortageAdjustment(
                row.Line.ItemId,
                row.AdjustBatchId ?? throw new InvalidOperationException("A signed row always names a batch; ShortageRow.IsSigned is what guarantees it."),
                row.ShortfallQtyBase,
                row.ReasonCode,
                row.Notes,
                ApprovedByAppUserId));
        }
        return result;
    }

    private static IReadOnlyList<ShortageReasonChoice> BuildChoices()
    {
        var list = new List<ShortageReasonChoice>(ShortageReasonCodes.All.Count);
        foreach (var code in ShortageReasonCodes.All)
            list.Add(new ShortageReasonChoice(code, ShortageReasonCodes.ArabicFor(code)));
        return list;
    }

    /// <summary>
    /// The choices are built once per process, in the order of ShortageReasonCodes.All.
    /// </summary>
    public static IReadOnlyList<ShortageReasonChoice> ReasonChoices { get; } = BuildChoices();

    private async Task RequestPharmacistApprovalAsync(
        Func<Task<(Guid PharmacistAppUserId, string Pin)?>>? prompt, CancellationToken cancellationToken)
    {
        // The previous result is cleared first, so a declined prompt ends with no message at all.
        ApprovalMessageAr = string.Empty;
        // This repeats the command's CanExecute check, because the method can still run after the
        // rows have changed.
        if (IsRefusedAbsolutely || prompt is null) return;

        // The PIN is read by the prompt the code-behind supplies and passed straight to
        // verification, untouched by anything kept: only the login's name is retained.
        var approval = await prompt();
        if (approval is null) return; // the cashier declined; the signature stands as it was

        // Without an authenticator nothing can be verified. The prompt has already been shown, and
        // the cashier-only signature stays allowed.
        if (_approvals is null)
        {
            ApprovalMessageAr = CouldNotVerifyAr;
            return;
        }

        var result = await _approvals.VerifyApprovalPinAsync(
            approval.Value.PharmacistAppUserId, approval.Value.Pin, cancellationToken);
        // Anything but a verified login of pharmacist rank or above is refused.
        if (result.Outcome != PinVerifyOutcome.Ok || result.User is null || result.User.Role < PosRole.Pharmacist)
        {
            ApprovalMessageAr = CouldNotVerifyAr;
            return;
        }

        // Both fields are replaced together. Each fires its own notification for ApprovalStateAr,
        // which reads only the display name.
        ApprovedByAppUserId = result.User!.AppUserId;
        ApprovedByDisplayName = result.User.DisplayName;
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RaiseGateChanged();

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems and OldItems can be null, for example on Reset. The empty fallback makes both
        // loops no-ops in that case.
        foreach (var row in (e.NewItems ?? Array.Empty<object?>()).OfType<ShortageRow>())
            row.PropertyChanged += OnRowChanged;
        foreach (var row in (e.OldItems ?? Array.Empty<object?>()).OfType<ShortageRow>())
            row.PropertyChanged -= OnRowChanged;
        RaiseGateChanged();
    }

    /// <summary>
    /// Every derived gate property is raised on any row or collection change. These getters are
    /// computed on each read and have no other notification.
    /// </summary>
    private void RaiseGateChanged()
    {
        OnPropertyChanged(nameof(CanProceed));
        OnPropertyChanged(nameof(BlockingMessageAr));
        OnPropertyChanged(nameof(IsRefusedAbsolutely));
        OnPropertyChanged(nameof(TitleAr));
        // The command is created lazily, so it may not exist yet when rows change.
        _requestPharmacistApproval?.NotifyCanExecuteChanged();
    }

}

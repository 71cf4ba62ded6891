using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Drives the stocktake workflow: open a session for the whole stock, or for a named
/// location/shelf; count every open line; post.
///
/// The panel shows the quantity the system thinks each line holds — except in a blind
/// session, where it would let a cashier copy instead of count, so there the quantity
/// column is left empty.
/// </summary>
public sealed partial class StockCountViewModel : ObservableObject
{
    private readonly IStockCountGateway _gateway;
    private readonly PermissionChecker _permissions;
    private readonly PosSession _session;

    public StockCountViewModel(
        IStockCountGateway gateway, PermissionChecker permissions, PosSession session)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        _gateway = gateway;
        _permissions = permissions;
        _session = session;
        // The first scope, Full, is the default, so a location is not asked for until Location is
        // chosen.
        _selectedScope = Scopes[0];
    }

    /// <summary>
    /// Asks for the owner's username and password when an acting user cannot post or cancel on their
    /// own authority — a session opened by someone else. Returns the owner's app_users id, or null if
    /// the prompt was dismissed, which abandons the action rather than retrying it unprivileged.
    /// </summary>
    public Func<Task<(Guid OwnerAppUserId, string Username)?>>? ApprovalPrompt { get; set; }

    public IReadOnlyList<StockCountScopeChoice> Scopes { get; } =
    [
        new("Full"),
        new("Location"),
    ];

    public ObservableCollection<StockCountDueRow> Due { get; } = new();

    public ObservableCollection<StockCountLineRow> Lines { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsLocation))]
    private StockCountScopeChoice _selectedScope;

    [ObservableProperty]
    private string _locationCode = string.Empty;

    [ObservableProperty]
    private bool _blindCount;

    /// <summary>
    /// Whether the open session was opened blind — the quantity column is withheld for that
    /// session regardless of the checkbox, which only decides the *next* one. Latched when a
    /// session is opened, because reading the live setting instead would let the panel stop
    /// withholding the instant someone flipped the checkbox mid-count, which is exactly when
    /// the cashier is looking at it.
    /// </summary>
    [ObservableProperty]
    private bool _isSessionBlind;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RecordCountCommand))]
    private StockCountLineRow? _selectedLine;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RecordCountCommand))]
    [NotifyCanExecuteChangedFor(nameof(PostCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelSessionCommand))]
    private Guid? _sessionId;

    [ObservableProperty]
    private string _countedQtyText = string.Empty;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private string _summaryAr = string.Empty;

    // Packs holding whole cartons, and the loose units left over. Either may be left blank — a
    // batch counted with none of one thing simply has none of it — but at least one must be filled.
    [ObservableProperty]
    private string _packsText = string.Empty;

    /// <summary>
    /// Why the open session is being cancelled. Required, and what the audit trail records — a
    /// hundred-bottle undercount and an accidental tap must not look alike afterwards.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelSessionCommand))]
    private string _cancelReason = string.Empty;

    /// <summary>
    /// Whether a post is in flight, so a second post cannot start while the first is still
    /// running; the gateway cannot tell two attempts apart.
    /// </summary>
    private int _postGate;

    public string ProgressAr =>
        string.Create(CultureInfo.InvariantCulture,
            $"عُدَّ {CountedLines} من {Lines.Count} — المتبقّي {Lines.Count - CountedLines}");

    /// <summary>
    /// The net value of what the count would change, in fils. Signed: a count lighter than the
    /// system is negative. The number is signed and printed as one, never "loss" with a minus
    /// inside it.
    /// </summary>
    public string RunningVarianceAr
    {
        get
        {
            // This sums in fils as a signed long. Lines lighter than the system are negative and
            // offset the heavier ones, e.g. -500 and +200 show as -300.
            long total = 0;
            foreach (var row in Lines)
                total += row.Line.VarianceValueAmount;
            return string.Create(CultureInfo.InvariantCulture,
                $"قيمة الفروقات {total:+#,##0;-#,##0;0} فلس");
        }
    }

    private int CountedLines
    {
        get
        {
            var counted = 0;
            foreach (var row in Lines)
                if (row.IsCounted)
                    counted++;
            return counted;
        }
    }

    public bool NeedsLocation => SelectedScope.NeedsLocation;

    /// <summary>
    /// A batch of which the shop holds two rows at once. The count is one number per batch,
    /// the lines are two rows, and this says which one that number has to cover.
    /// </summary>
    public const string SplitLotHintAr =
        "هذه الدفعة لها أكثر من سطر في هذه الجلسة. اكتب العدد الكلّي الذي بيدك مرّة واحدة — يوزّعه البرنامج.";

    /// <summary>The same batch sits on more than one location row.</summary>
    public const string LotOnTwoShelvesAr =
        "هذه الدفعة موزّعة على أكثر من موقع — عُدّ كل موقع على سطره.";

    /// <summary>
    /// A pack count for a batch with no pack convention. Refused rather than invented: a
    /// digit the cashier did not type must never become stock.
    /// </summary>
    public const string NoPackOnThisBatchAr =
        "هذه الدفعة لا تأتي بعلب — اكتب العدد بالوحدات.";

    /// <summary>
    /// How many due batches are loaded at a time.
    /// </summary>
    private const int DueCount = 8;

    [RelayCommand]
    private async Task LoadDueAsync()
    {
        Due.Clear();
        var batches = await _gateway.ReadDueAsync(DueCount, default).ConfigureAwait(true);
        foreach (var batch in batches)
            Due.Add(new StockCountDueRow(batch));
    }

    [RelayCommand]
    private async Task OpenSessionAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // The opener is attributed on the session row, checked by the database — not taken from
        // a form field. Without an acting user there is nobody to say who opened it.
        Guid actingUserId;
        try
        {
            actingUserId = _session.RequireActingAppUserId();
        }
        catch (InvalidOperationException)
        {
            ErrorMessageAr = "سجّل الدخول قبل فتح جلسة جرد.";
            return;
        }

        var location = LocationCode.Trim();
        if (SelectedScope.NeedsLocation && location.Length == 0)
        {
            ErrorMessageAr = "اكتب رمز الموقع (الرفّ) المراد جرده.";
            return;
        }

        try
        {
            SessionId = await _gateway.OpenAsync(
                SelectedScope.Code, null, location,
                BlindCount, actingUserId, CancellationToken.None).ConfigureAwait(true);
            // Latched only after OpenAsync succeeds, so a refused open leaves the blind flag of
            // the previous state in place rather than following the checkbox.
            IsSessionBlind = BlindCount;
        }
        catch (InvalidStockCountScopeException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }
        catch (OverlappingStockCountException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }

        // The lines are loaded even if the open produced no rows, so an empty scope is reported
        // below instead of silently leaving an empty panel.
        await LoadLinesAsync().ConfigureAwait(true);

        // An empty session is a mistake worth naming: an unknown location snapshots nothing and
        // would be posted as a clean count that nothing was counted in.
        if (Lines.Count == 0)
        {
            ErrorMessageAr =
                "لا توجد دفعات ضمن هذا النطاق. تحقّق من النطاق المختار أو من رمز الموقع؛ "
                + "الدفعات المنتهية الصلاحية بالتاريخ تُجرَد هنا مثل غيرها.";
        }
    }

    [RelayCommand]
    private async Task LoadLinesAsync()
    {
        Lines.Clear();
        // The selection is cleared before the await, so the record command cannot act on a row
        // from the old list while the new one loads.
        SelectedLine = null;
        if (SessionId is not { } sessionId)
        {
            // A refresh after posting or cancelling lands here too.
            Refresh();
            return;
        }

        var lines = await _gateway.ReadLinesAsync(sessionId).ConfigureAwait(true);

        // How many rows each batch has, so a lot that sits on two shelves is spelled as one
        // quantity and two rows, instead of counting twice what is there.
        var rowsPerLot = new Dictionary<(Guid, string), List<StockCountLine>>();
        foreach (var line in lines)
        {
            var key = (line.ItemId, line.BatchNo);
            if (!rowsPerLot.TryGetValue(key, out var rows))
            {
                rows = [];
                rowsPerLot[key] = rows;
            }

            rows.Add(line);
        }

        foreach (var line in lines)
        {
            // Every line was put into the dictionary by the loop above, so this lookup cannot
            // miss.
            var rows = rowsPerLot[(line.ItemId, line.BatchNo)];
            Lines.Add(new StockCountLineRow(line)
            {
                LotRowCount = rows.Count,
                LotSpansShelves = rows.Count > 1
                    && rows.Any(sibling => !string.Equals(
                        sibling.LocationCode, line.LocationCode, StringComparison.Ordinal)),
            });
        }

        // Straight into the counting box: the first line is selected.
        if (Lines.Count > 0)
            SelectedLine = Lines[0];

        Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanRecord))]
    private async Task RecordCountAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        if (SessionId is not { } sessionId || SelectedLine is not { } line)
        {
            ErrorMessageAr = "افتح جلسة جرد واختر الدفعة التي عددتها.";
            return;
        }

        var usesPacks = PacksText.Trim().Length > 0;
        // A box holding only spaces counts as blank, and a blank box contributes zero.
        var usesUnits = CountedQtyText.Trim().Length > 0;

        long packs = 0;
        if (usesPacks && !TryParseCount(PacksText, out packs))
        {
            ErrorMessageAr = "أدخل عدد العلب — عددًا صحيحًا.";
            return;
        }

        long units = 0;
        if (usesUnits && !TryParseCount(CountedQtyText, out units))
        {
            ErrorMessageAr = "أدخل الكمية الموجودة فعلًا على الرفّ بالوحدات.";
            return;
        }

        // Checked after parsing, so a box holding an unparseable value reports its own message
        // first.
        if (!usesPacks && !usesUnits)
        {
            ErrorMessageAr = "أدخل الكمية الموجودة فعلًا على الرفّ بالوحدات.";
            return;
        }

        // Only a positive pack count is refused. A typed 0 packs on a batch with no pack
        // convention adds nothing and passes.
        if (packs > 0 && !line.HasPack)
        {
            ErrorMessageAr = NoPackOnThisBatchAr;
            return;
        }

        long counted;
        try
        {
            // Convert packs and loose units to units, e.g. 3 packs of 10 plus 4 loose gives 34.
            // The checked block turns an overflow into the message below instead of letting the
            // total wrap into a negative stock figure.
            counted = checked(packs * line.UnitsPerPack + units);
        }
        catch (OverflowException)
        {
            ErrorMessageAr = "العدد أكبر ممّا يمكن تسجيله.";
            return;
        }

        // This throws if nobody is signed in. Unlike opening a session, it is not turned into a
        // message here.
        var actingUserId = _session.RequireActingAppUserId();

        try
        {
            // For a split lot on one shelf, one number covers all its rows and the gateway spreads
            // it across them. The summary reports how many rows it touched. A batch on several
            // shelves is counted row by row, since one total cannot be split by shelf.
            if (line.IsSplitLot)
            {
                var rows = await _gateway.RecordLotCountAsync(
                    sessionId, line.ItemId, line.BatchNo, counted, actingUserId).ConfigureAwait(true);
                SummaryAr = string.Create(CultureInfo.InvariantCulture,
                    $"عُدَّت الدفعة {line.BatchNo} على {rows} أسطر.");
            }
            else
                await _gateway.RecordCountAsync(
                    sessionId, line.ItemBatchId, counted, actingUserId).ConfigureAwait(true);
        }
        catch (StockCountNotOpenException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }

        // The inputs are cleared only after a successful record. A rejected count stays in the
        // boxes to be corrected.
        CountedQtyText = string.Empty;
        PacksText = string.Empty;
        await LoadLinesAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task CancelSessionAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // The acting user is read at the moment of cancelling; a cancellation attributed to
        // nobody is refused.
        var actingUser = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; a cancelled stocktake attributed to nobody is not permitted.");
        var actingUserId = _session.RequireActingAppUserId();

        if (SessionId is not { } sessionId)
        {
            ErrorMessageAr = "لا توجد جلسة جرد مفتوحة.";
            return;
        }

        var reason = CancelReason.Trim();
        if (reason.Length == 0)
        {
            ErrorMessageAr = "اكتب سبب إلغاء الجلسة.";
            return;
        }

        StockCountCancelResult result;
        try
        {
            result = await CancelWithApprovalAsync(sessionId, actingUser, actingUserId, reason)
                .ConfigureAwait(true);
        }
        catch (StockCountNotYoursException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }
        catch (StockCountNotOpenException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }

        var counted = result.LinesCounted > 0
            ? string.Create(CultureInfo.InvariantCulture,
                $" — {result.LinesCounted} عدّة مسجَّلة حُفظت بلا ترحيل.")
            : ".";
        SummaryAr = string.Create(CultureInfo.InvariantCulture,
            $"أُلغيت جلسة الجرد {result.CountNumber}. لم يُرحَّل أي فرق، و"
            + $"{result.BatchesReleased} دفعة صارت متاحة للجرد من جديد{counted}");

        // The session is forgotten and the reason cleared only after a successful cancel. The
        // reload below then takes the no-session path and empties the panel.
        SessionId = null;
        CancelReason = string.Empty;
        await LoadLinesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Cancels on the acting user's own authority first, and asks for the owner's credentials
    /// only when the session is not theirs to cancel.
    /// </summary>
    private async Task<StockCountCancelResult> CancelWithApprovalAsync(
        Guid sessionId, SignedInUser actingUser, Guid actingUserId, string reason)
    {
        try
        {
            return await _gateway.CancelAsync(
                sessionId, actingUserId, reason, null, CancellationToken.None).ConfigureAwait(true);
        }
        catch (StockCountNotYoursException)
        {
            // Not the acting user's session: the owner approves through the permission checker,
            // and the cancellation is attempted once more under that approval.
            var grant = await _permissions.RequireAsync(actingUser,
                PosPermission.PostStockCount, requireApprovalPin: true,
                promptForApproval: ApprovalPrompt ?? CancelledPrompt)
                .ConfigureAwait(true);
            // With no approval, or a grant that names no approver, the original not-yours
            // exception is rethrown. The caller then shows its message and nothing is retried
            // unprivileged.
            if (!grant.Granted || grant.ApprovedByAppUserId is not { } approver)
                throw;
            // This is the only retry. If the gateway still refuses under the owner's approval,
            // that exception reaches the caller.
            return await _gateway.CancelAsync(
                sessionId, actingUserId, reason, approver,
                CancellationToken.None).ConfigureAwait(true);
        }
    }

    private bool CanRecord() => SessionId is not null && SelectedLine is not null;

    private bool CanCancel() => SessionId is not null && CancelReason.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanPost))]
    private async Task PostAsync()
    {
        // One post at a time: a second call while the first is still running returns at once.
        if (Interlocked.CompareExchange(ref _postGate, 1, 0) != 0)
            return;

        try
        {
            await PostCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            Interlocked.Exchange(ref _postGate, 0);
        }
    }

    private async Task PostCoreAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // The actor is refused here rather than defaulted: without it there is nobody to write
        // on the stock movement.
        var actingUser = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; a stocktake attributed to nobody is not permitted.");

        var actingUserId = _session.RequireActingAppUserId();

        // The acting user's permission is checked before the session is. Without it the post stops
        // with the grant's message, or with a default one if that message is empty.
        var grant = await _permissions.RequireAsync(actingUser,
            PosPermission.PostStockCount,
            promptForApproval: ApprovalPrompt ?? CancelledPrompt).ConfigureAwait(true);
        if (!grant.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(grant.MessageAr)
                ? "ترحيل الجرد يحتاج صلاحية المالك."
                : grant.MessageAr;
            return;
        }

        if (SessionId is not { } sessionId)
        {
            ErrorMessageAr = "افتح جلسة جرد أولًا.";
            return;
        }

        // The shortage threshold is read from the stored settings — the cashier's panel cannot move it.
        long shortageThreshold;
        try
        {
            // If the threshold cannot be read, the post stops here with nothing posted.
            // Cancellation is still let through so it propagates to the caller.
            var thresholds = await _gateway.ReadApprovalThresholdsAsync().ConfigureAwait(true);
            shortageThreshold = thresholds.For(
                OwnerApprovalMatrix.For("StockCountShortage"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة عتبة الموافقة. لم يُرحَّل شيء.";
            return;
        }

        StockCountPostResult result;
        try
        {
            result = await PostWithApprovalAsync(
                sessionId, actingUser, actingUserId, shortageThreshold).ConfigureAwait(true);
        }
        catch (StockCountApprovalRequiredException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }
        catch (NothingCountedException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }
        catch (StockCountNotOpenException ex)
        {
            ErrorMessageAr = ex.ArabicMessage;
            return;
        }
        catch (ConcurrentStockChangeException)
        {
            // One of the batches moved between being counted and the post applying the
            // difference, so the count has to be redone.
            ErrorMessageAr =
                "تعذّر ترحيل الجرد — إحدى الدفعات تحرّكت بعد عدّها بما لا يسمح بتطبيق الفرق. "
                + "أعِد عدّ الدفعات وحاول مرّة أخرى.";
            // The lines are reloaded so the panel shows the batches as they now stand before they
            // are counted again. The session stays open.
            await LoadLinesAsync().ConfigureAwait(true);
            return;
        }

        SummaryAr = string.Create(CultureInfo.InvariantCulture,
            $"رُحِّل الجرد {result.CountNumber}: {result.LinesAdjusted} دفعة صُحِّحت — "
            + $"قيمة الفروقات {result.TotalVarianceValueMinor:+#,##0;-#,##0;0} فلس.");

        // Cleared only after a successful post. The reload then empties the lines and refreshes
        // the counters.
        SessionId = null;
        await LoadLinesAsync().ConfigureAwait(true);
    }

    private async Task<StockCountPostResult> PostWithApprovalAsync(
        Guid sessionId, SignedInUser actingUser, Guid actingUserId, long shortageThreshold)
    {
        try
        {
            // The first attempt carries no approver. The gateway decides from the threshold
            // whether the shortage needs one, so the owner is prompted only when it is actually
            // required.
            return await _gateway.PostAsync(
                sessionId, actingUserId, shortageThreshold, null,
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (StockCountApprovalRequiredException)
        {
            var grant = await _permissions.RequireAsync(actingUser,
                PosPermission.PostStockCount, requireApprovalPin: true,
                promptForApproval: ApprovalPrompt ?? CancelledPrompt)
                .ConfigureAwait(true);
            // The same rule as cancelling applies here. A post that needs approval is attempted
            // once more only under a named approver, and otherwise the approval-required error
            // goes back to the caller.
            if (!grant.Granted || grant.ApprovedByAppUserId is not { } approver)
                throw;
            return await _gateway.PostAsync(
                sessionId, actingUserId, shortageThreshold, approver,
                CancellationToken.None).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// This is used when no ApprovalPrompt is set. It behaves like a dismissed prompt, so an action
    /// needing approval is abandoned.
    /// </summary>
    private static Task<(Guid, string)?> CancelledPrompt() => Task.FromResult<(Guid, string)?>(null);
    /// <summary>
    /// Posting needs at least one counted line. Refresh re-raises this check whenever the lines
    /// change.
    /// </summary>
    private bool CanPost() => SessionId is not null && CountedLines > 0;

    private void Refresh()
    {
        OnPropertyChanged(nameof(ProgressAr));
        OnPropertyChanged(nameof(RunningVarianceAr));
        PostCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reads a count accepting Arabic-Indic digits, and refusing to guess: the whole typed run
    /// must be a number, or nothing is recorded.
    /// </summary>
    private static bool TryParseCount(string text, out long count)
    {
        count = 0;
        // Arabic-Indic digits are folded first. NumberStyles.None then rejects signs, spaces,
        // separators and decimals, so only a plain non-negative whole number parses.
        return ArabicDigits.TryFold(text, out var folded)
               && long.TryParse(folded, NumberStyles.None, CultureInfo.InvariantCulture, out count);
    }
}

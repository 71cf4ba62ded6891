using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Inventory;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Stock write-off (إتلاف للمخزون). Stock that did not sell and cannot be returned is destroyed:
/// expired goods, breakage, spillage, a damaged carton. The clerk picks the batch, a reason code and a
/// quantity, and the write-off is posted only after the owner approves it; a refused prompt destroys
/// nothing. The caption reports whether what left was expired or not, and a write-off note is printed
/// once the movement is recorded. A quantity accepts whole positive digits only.
/// </summary>
public sealed partial class StockWriteOffViewModel : ObservableObject
{
    private const int SearchLimit = 20;

    private readonly IStockWriteOffGateway _gateway;
    private readonly IPosCatalogue _catalogue;
    private readonly PermissionChecker _permissions;
    private readonly PosSession _session;
    private readonly BusinessCalendar _calendar;
    private readonly ILogger<StockWriteOffViewModel> _logger;

    // Destroying stock requires owner approval, so the dialog that collects it is View-owned and this VM
    // asks it for an (approver user id, reason) pair; nothing is destroyed if the prompt reports the case
    // as cancelled.
    public Func<Task<(Guid ApprovedByAppUserId, string Reason)?>>? ApprovalPrompt { get; set; }

    public ObservableCollection<ItemCard> Matches { get; } = new();

    public ObservableCollection<CorrectableBatchRow> Batches { get; } = new();

    /// <summary>The allow-listed reason codes, with their Arabic display words.</summary>
    public IReadOnlyList<CorrectionReasonChoice> Reasons { get; } = BuildReasons();

    // Prints the write-off note once the movement has been recorded.
    private readonly IReceiptPrinter _printer;

    // The movement just written off, so its note can be printed (or reprinted) without picking the
    // same row from the list again.
    private Guid? _postedMovementId;

    // Guards against a second write-off starting while one is still being posted.
    private int _postGate;

    // Incremented on every batch reload; a reload whose read returns after a newer one started
    // discards its result.
    private int _batchLoadVersion;

    public StockWriteOffViewModel(
        IStockWriteOffGateway gateway,
        IPosCatalogue catalogue,
        PermissionChecker permissions,
        PosSession session,
        BusinessCalendar calendar,
        IReceiptPrinter printer,
        ILogger<StockWriteOffViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _printer = printer;
        _catalogue = catalogue;
        _permissions = permissions;
        _session = session;
        _calendar = calendar;
        _logger = logger;
    }

    [ObservableProperty]
    public partial string ItemQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ItemCard? SelectedItem { get; set; }

    [ObservableProperty]
    public partial string LasaWarningAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DidYouMeanAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SoundAlikeNoticeAr { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewTagAr))]
    [NotifyPropertyChangedFor(nameof(PreviewLossAr))]
    public partial CorrectableBatchRow? SelectedBatch { get; set; }

    [ObservableProperty]
    public partial CorrectionReasonChoice? SelectedReason { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewLossAr))]
    public partial string QuantityText { get; set; } = string.Empty;

    /// <summary>Optional further detail for the record; the reason code is what drives the report.</summary>
    [ObservableProperty]
    public partial string Notes { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ErrorMessageAr { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SummaryAr { get; set; } = string.Empty;

    // Picking an item loads its batches.
    partial void OnSelectedItemChanged(ItemCard? value)
    {
        // The command is fired and not awaited, so the batch list fills in after this returns.
        LoadBatchesCommand.Execute(null);
    }

    /// <summary>Whether the selected batch looks expired, shown the moment it is selected: expired
    /// batches are tagged as such, a batch that has not expired gets a warning tag. Empty with no batch
    /// selected.</summary>
    public string PreviewTagAr
    {
        get
        {
            var row = SelectedBatch;
            if (row is null)
            {
                return string.Empty;
            }

            return LooksExpired(row) ? "(منتهية)" : "(غير منتهية!)";
        }
    }

    /// <summary>Whether the batch has an expiry date that has passed on this machine's business date.</summary>
    private bool LooksExpired(CorrectableBatchRow row)
    {
        // A batch with no expiry date never counts as expired, so it gets the "not expired"
        // warning tag.
        return !string.IsNullOrEmpty(row.ExpiryDate)
               && BusinessCalendar.IsExpiredOn(row.ExpiryDate, _calendar.BusinessDate());
    }

    /// <summary>What destroying this quantity of the selected batch is expected to cost — the batch's own
    /// cost times the units, in whole dinars — but only once a whole, positive quantity is in the box.
    /// Empty otherwise.</summary>
    public string PreviewLossAr
    {
        get
        {
            var row = SelectedBatch;
            if (row is null || !TryParseQuantity(QuantityText, out var qty))
            {
                return string.Empty;
            }

            // Worked example: 3 units of a batch costing 1250 milli give a loss of 3750 milli,
            // which is then shown in whole dinars.
            var lossMinor = qty * row.Batch.UnitCostMilli;
            return "الخسارة المتوقَّعة: " + MoneyText.FormatWholeDinars(Money.FromMilli(lossMinor)) + " " + PreviewTagAr;
        }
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
        // Clearing the item also runs the batch load, which empties the batch list and the batch
        // selection.
        SelectedItem = null;

        if (string.IsNullOrWhiteSpace(ItemQuery))
        {
            return;
        }

        var query = ItemQuery.Trim();

        // An exact barcode hit wins over the name search and is selected at once, which loads its
        // batches.
        var byBarcode = await _catalogue.FindByBarcodeAsync(query).ConfigureAwait(true);
        if (byBarcode is not null)
        {
            Matches.Add(byBarcode);
            SelectedItem = byBarcode;
            return;
        }

        var search = await _catalogue.SearchRankedAsync(query, SearchLimit).ConfigureAwait(true);
        foreach (var ranked in search.Items)
        {
            Matches.Add(ranked.Card);
        }

        LasaWarningAr = search.Lasa.Ambiguity;
        DidYouMeanAr = search.Lasa.DidYouMean;
        SoundAlikeNoticeAr = search.Lasa.SoundAlike;

        if (Matches.Count == 0)
        {
            ErrorMessageAr = "لا يوجد صنف بهذا الاسم أو الباركود.";
        }
    }

    /// <summary>
    /// Open this window on a batch that has just been found to have expired, rather than a blank form
    /// asking somebody to type the name again. Earlier messages, matches and quantity are cleared first.
    /// </summary>
    public async Task SeedAsync(Guid itemId, Guid itemBatchId, CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        Matches.Clear();
        // The quantity is cleared so a number typed for an earlier batch is not carried over to
        // the seeded one.
        QuantityText = string.Empty;

        ItemCard? card;
        try
        {
            card = await _gateway.ReadItemAsync(itemId, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reading the item handed over for write-off failed.");
            ErrorMessageAr = "تعذّرت قراءة بطاقة الصنف.";
            return;
        }

        if (card is null)
        {
            ErrorMessageAr = "لم يعد هذا الصنف موجودًا.";
            return;
        }

        ItemQuery = card.NameAr;
        SelectedItem = card;
        // Setting SelectedItem has already started a batch load through the command. Awaiting that
        // same load makes sure the rows are in place before the batch is looked up by id below.
        if (LoadBatchesCommand.ExecutionTask is { } loading)
        {
            await loading.ConfigureAwait(true);
        }

        // The handed-over batch may no longer be in the list the gateway returns. In that case
        // nothing is selected and the clerk is told.
        SelectedBatch = Batches.FirstOrDefault(row => row.ItemBatchId == itemBatchId);
        if (SelectedBatch is null)
        {
            ErrorMessageAr = "لم تعد هذه الدفعة قابلة للإتلاف — راجع رصيدها.";
        }
    }

    [RelayCommand]
    private async Task LoadBatchesAsync()
    {
        int version = ++_batchLoadVersion;
        Batches.Clear();
        // Dropping the batch selection also blanks both previews, since they are notified when
        // SelectedBatch changes.
        SelectedBatch = null;

        var card = SelectedItem;
        if (card is null)
        {
            return;
        }

        try
        {
            var batches = await _gateway.ReadBatchesAsync(card.ItemId).ConfigureAwait(true);
            if (version != _batchLoadVersion)
            {
                return;
            }

            foreach (var batch in batches)
            {
                Batches.Add(new CorrectableBatchRow(batch));
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reading the batches to write off failed.");
            ErrorMessageAr = "تعذّرت قراءة دفعات هذا الصنف.";
            return;
        }

        if (Batches.Count == 0)
        {
            ErrorMessageAr = "لا توجد دفعات لهذا الصنف.";
        }
    }

    /// <summary>A write-off was posted on this screen, so there is a note to print.</summary>
    private bool CanPrintDocument() => _postedMovementId is not null;

    // Prints the note for the movement just written off; does nothing if none has been posted yet.
    [RelayCommand(CanExecute = nameof(CanPrintDocument))]
    public async Task PrintDocumentAsync()
    {
        // Nothing has been posted on this screen yet, so there is no note to print.
        if (_postedMovementId is not { } movementId)
        {
            return;
        }

        try
        {
            var document = await _gateway.ComposeAsync(movementId).ConfigureAwait(true);
            // A null document is reported the same way as a print failure, with the write-off
            // already recorded.
            if (document is null)
            {
                ErrorMessageAr = "تعذّر تكوين محضر الإتلاف للطباعة. الإتلاف مسجَّل — اضغط [إعادة طباعة].";
                return;
            }

            // Printing is not cancellable from here; once the note is composed it is sent in full.
            await _printer.PrintAsync(document, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت طباعة محضر الإتلاف. الإتلاف مسجَّل — اضغط [إعادة طباعة].";
            _logger.LogError(
                exception,
                "The write-off {MovementId} was posted but could not be printed",
                movementId);
        }
    }

    [RelayCommand]
    private async Task PostAsync()
    {
        // Only one post runs at a time. A second tap while one is in flight returns here without
        // doing anything. The gate is reopened in the finally block, so a post that throws does
        // not leave the button dead.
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
            Interlocked.Exchange(ref _postGate, 0);
        }
    }

    private async Task PostCoreAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        var batch = SelectedBatch;
        if (batch is null)
        {
            ErrorMessageAr = "اختر الدفعة المراد إتلافها.";
            return;
        }

        var reason = SelectedReason;
        if (reason is null)
        {
            ErrorMessageAr = "اختر سبب الإتلاف. لا يُتلَف مخزون بلا سبب.";
            return;
        }

        if (!TryParseQuantity(QuantityText, out var qty))
        {
            ErrorMessageAr = "أدخل الكمية المراد إتلافها بالوحدات — عددًا صحيحًا أكبر من صفر.";
            return;
        }

        var user = _session.User
            ?? throw new InvalidOperationException(
                "No user is signed in; stock destroyed with nobody's name on it is not permitted.");
        // The acting user id is taken separately from the signed-in user and goes into the request
        // beside the approver.
        var actingAppUserId = _session.RequireActingAppUserId();

        var policy = OwnerApprovalMatrix.For("WriteOffStock");
        var decision = await _permissions.RequireAsync(
            user,
            policy.Permission,
            OwnerApprovalMatrix.NeedsApproval(policy, measured: 0, threshold: 0),
            ApprovalPrompt ?? CancelledPrompt).ConfigureAwait(true);
        if (!decision.Granted)
        {
            ErrorMessageAr = decision.MessageAr;
            return;
        }

        // A grant that comes back without an approver id still writes nothing off, because the
        // request must carry who approved it.
        if (decision.ApprovedByAppUserId is not { } approvedBy)
        {
            ErrorMessageAr = "تعذّر التحقّق من الموافقة.";
            return;
        }

        RecordedWriteOff recorded;
        try
        {
            recorded = await _gateway.WriteOffAsync(new StockWriteOffRequest(
                ItemBatchId: batch.ItemBatchId,
                Qty: qty,
                ReasonCode: reason.Code,
                Notes: Notes.Trim(),
                ActingAppUserId: actingAppUserId,
                ApprovedByAppUserId: approvedBy)).ConfigureAwait(true);
        }
        catch (MisdeclaredExpiryWriteOffException refused)
        {
            ErrorMessageAr = refused.ArabicMessage;
            return;
        }
        catch (InvalidStockCorrectionReasonException refused)
        {
            ErrorMessageAr = refused.ArabicMessage;
            return;
        }
        catch (ConcurrentStockChangeException)
        {
            // Stock moved between the read and the save; re-read and re-enter.
            ErrorMessageAr = "تعذّر إتلاف هذه الكمية — الرصيد أقلّ ممّا طلبت أو تغيّر أثناء التسجيل. أعِد قراءة الدفعات وحاول مرّة أخرى.";
            // The batches are re-read so the clerk sees the current balance before trying again.
            await LoadBatchesAsync().ConfigureAwait(true);
            return;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Writing stock off failed.");
            ErrorMessageAr = "تعذّر تسجيل الإتلاف.";
            return;
        }

        // The loss is shown through Math.Abs, so it reads as a positive amount whatever sign the
        // recorded movement carries. The invariant culture keeps the interpolated numbers in ASCII
        // digits.
        SummaryAr = string.Create(CultureInfo.InvariantCulture, $"أُتلفت {recorded.QtyBase} وحدة من الدفعة {batch.BatchNo} {(recorded.WasExpired ? "(منتهية)" : "(غير منتهية!)")} — {recorded.MovementType} — الخسارة {MoneyText.FormatWholeDinars(Money.FromMilli(Math.Abs(recorded.LossMinor)))}، بموافقة مسجَّلة.");
        // Clearing the quantity means another post needs a fresh quantity typed in, because an
        // empty box fails the parse.
        QuantityText = string.Empty;
        Notes = string.Empty;
        // The movement id is kept before printing, so a failed print can be retried from the
        // reprint command.
        _postedMovementId = recorded.MovementId;
        PrintDocumentCommand.NotifyCanExecuteChanged();

        // The receipt can be printed from here, while the clerk is still looking at the batch — before
        // the list reloads, because the reload can fail and the receipt has nothing to do with it.
        await PrintDocumentAsync().ConfigureAwait(true);
        await LoadBatchesAsync().ConfigureAwait(true);
    }

    private static bool TryParseQuantity(string text, out long qty)
    {
        qty = 0;
        // Arabic-Indic digits are folded to ASCII first, so "١٢" is read as 12. NumberStyles.None
        // rejects signs, spaces, group separators and decimals, so "-3", " 3" and "3.0" all fail.
        // Zero fails the qty > 0 check, and a number too large for a long fails the parse.
        return ArabicDigits.TryFold(text, out var folded)
               && long.TryParse(folded, NumberStyles.None, CultureInfo.InvariantCulture, out qty)
               && qty > 0;
    }

    private static IReadOnlyList<CorrectionReasonChoice> BuildReasons()
    {
        // The choices keep the order of StockCorrectionReasons.Ordered.
        var reasons = new List<CorrectionReasonChoice>(StockCorrectionReasons.Ordered.Count);
        foreach (var code in StockCorrectionReasons.Ordered)
        {
            reasons.Add(new CorrectionReasonChoice(code));
        }

        return reasons;
    }

    /// <summary>Used when no owner dialog is wired: the approval counts as cancelled, so no stock is
    /// written off on an unanswered prompt.</summary>
    private static Task<(Guid ApprovedByAppUserId, string Reason)?> CancelledPrompt()
    {
        return Task.FromResult<(Guid, string)?>(null);
    }
}

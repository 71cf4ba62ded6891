/*
 * Drives the prescription screen: it reads the prescription queue, opens one prescription into
 * Lines and the header texts, and sends create, add-line, review, line-check, collect and print
 * actions to IPrescriptionsGateway. After each successful write it reopens the prescription, so
 * the view shows stored state. The open prescription's id and status live in private fields that
 * only OpenAsync sets. The Can* gates and command enablement are derived from those fields, so
 * RaiseGateChanged follows each open. Image scanning is optional and only fills ScannedLines for
 * manual copying. Dispensing is handed off through DispenseRequested.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Prescriptions;
using AlsaNor.Desktop.Session;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;
using Microsoft.Extensions.Logging;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// تشغيل الوصفات: إنشاؤها، مطابقة أسطرها بالمخزون، مراجعتها وتسعيرها، ثم تسليمها — مع طباعة
/// العرض والصندوق وورقة السحب.
/// </summary>
/// <remarks>
/// مسارٌ منفصل عن البيع والمبيعات: مبلغ الوصفة لا يدخل في المبيعات ولا في قطع الصباح. والصرف من
/// المخزون يمرُّ عبر طابور الصرف (<see cref="DispenseRequested"/>) — ملزمٌ مع السلامة الدوائيّة
/// وانتظار الاعتماد — وليس مسارًا موازيًا.
/// </remarks>
public sealed partial class PrescriptionsViewModel : ObservableObject
{
    /// <summary>الاشعار وحدود الدقّة — ثابت، لا يصنعه ولا يرقّق منه تحليلٌ مولَّد.</summary>
    public const string ExtractionNoticeAr =
        "الكاميرا تقرأ نصَّ الوصفة فقط — ولا تستخرج دواءً ولا جرعةً ولا عددًا. انسخ ما تحتاجه إلى السطور بنفسك. والصورةُ تُقرأ ثمّ تُحذف ولا تُحفظ.";

    private readonly IPrescriptionsGateway _gateway;
    private readonly PosSession _session;
    private readonly IReceiptPrinter _printer;
    private readonly ILogger<PrescriptionsViewModel> _logger;
    /// <summary>
    /// Optional; when null, both scan gates are false and ScanAsync returns at once.
    /// </summary>
    private readonly IPrescriptionScanGateway? _scans;

    [ObservableProperty]
    private PrescriptionQueueItem? _selectedQueueItem;

    [ObservableProperty]
    private PrescriptionLineRow? _selectedLine;

    [ObservableProperty]
    private ItemCard? _selectedItem;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private string _statusMessageAr = string.Empty;

    [ObservableProperty]
    private string _patientNameAr = string.Empty;

    [ObservableProperty]
    private string _prescriptionDate = string.Empty;

    [ObservableProperty]
    private string _headerAr = string.Empty;

    [ObservableProperty]
    private string _reviewerAr = string.Empty;

    [ObservableProperty]
    private string _totalAr = string.Empty;

    [ObservableProperty]
    private string _checklistAr = string.Empty;

    [ObservableProperty]
    private string _writtenText = string.Empty;

    [ObservableProperty]
    private string _qtyText = string.Empty;

    [ObservableProperty]
    private string _itemSearch = string.Empty;

    /// <summary>نصوص قرأها محرك الـOCR من الصورة — الصيدلي يراها كاملة ويختار منها ما يُنسخ إلى السطور.</summary>
    public ObservableCollection<string> ScannedLines { get; } = [];

    /// <summary>
    /// Identity and raw status of the prescription shown in Lines, written only by a successful
    /// OpenAsync; every action command reads the id from here rather than from SelectedQueueItem.
    /// </summary>
    private Guid? _openPrescriptionId;
    private string _openStatus = string.Empty;
    /// <summary>
    /// Counter used by OpenAsync to drop stale reads when a later open has started before an
    /// earlier one returned.
    /// </summary>
    private int _openRequest;

    [ObservableProperty]
    private string _scanSourceAr = string.Empty;

    public ObservableCollection<PrescriptionQueueItem> Queue { get; } = [];

    public ObservableCollection<PrescriptionLineRow> Lines { get; } = [];

    public ObservableCollection<ItemCard> ItemMatches { get; } = [];

    public PrescriptionsViewModel(
        IPrescriptionsGateway gateway,
        PosSession session,
        IReceiptPrinter printer,
        ILogger<PrescriptionsViewModel> logger,
        IPrescriptionScanGateway? scans = null)
    {
        // The scan gateway is the only optional dependency, so it is the only one not checked for
        // null.
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _printer = printer;
        _logger = logger;
        _scans = scans;
    }

    /// <summary>تخيّر صورة من القرص — منفّذٌ منصّيّ (نافذة الملفّات).</summary>
    public Func<string?>? PickPrescriptionImage { get; set; }

    /// <summary>التقاط صورة من آلة التصوير — منفّذٌ منصّيّ.</summary>
    public Func<string?>? CapturePrescriptionImage { get; set; }

    /// <summary>متاحٌ فقط حين يوجد قارئٌ فعليٌّ ومصدرُ صورةٍ.</summary>
    public bool CanScanPrescription =>
        _scans is { HasAReader: true } && (PickPrescriptionImage is not null || CapturePrescriptionImage is not null);

    /// <inheritdoc cref="CanScanPrescription" />
    public bool CanPhotographPrescription =>
        _scans is { HasAReader: true } && CapturePrescriptionImage is not null;

    /// <summary>
    /// The picker runs synchronously before ScanAsync; a null delegate or a cancelled pick gives a
    /// null path, which ScanAsync treats as nothing to do.
    /// </summary>
    [RelayCommand]
    public Task ScanFromFileAsync(CancellationToken cancellationToken = default) =>
        ScanAsync(PickPrescriptionImage?.Invoke(), captured: false, cancellationToken);

    [RelayCommand]
    public Task PhotographAsync(CancellationToken cancellationToken = default) =>
        ScanAsync(CapturePrescriptionImage?.Invoke(), captured: true, cancellationToken);

    /// <summary>
    /// Checks the gateway and path before the try, so an early return skips the finally and nothing
    /// is deleted. Once the read starts, a captured image is deleted whether the read succeeds,
    /// fails or is cancelled. A file picked from disk is never deleted.
    /// </summary>
    private async Task ScanAsync(string? imagePath, bool captured, CancellationToken cancellationToken)
    {
        ErrorMessageAr = string.Empty;
        if (_scans is null || string.IsNullOrWhiteSpace(imagePath))
            return;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, because the steps that follow
            // change bound collections and properties; every await in this class does the same for
            // that reason.
            var reading = await _scans.ScanAsync(imagePath, cancellationToken).ConfigureAwait(true);
            // Previous results are cleared before the null check, so a failed read also empties
            // the list instead of leaving text from another image.
            ScannedLines.Clear();
            if (reading is null)
            {
                ScanSourceAr = string.Empty;
                ErrorMessageAr = "لم يُقرأ أيُّ نصٍّ من الصورة. جرّب صورةً أوضح أو أقربَ للورقة.";
                return;
            }

            foreach (var line in reading.Lines)
                ScannedLines.Add(line);
            // The source text states whether the image left the building, using the reader's
            // LeftTheBuilding flag.
            ScanSourceAr = reading.LeftTheBuilding
                ? "قُرئت بـ" + reading.ReaderNameAr + " — وقد غادرت الصورةُ الصيدليّة."
                : "قُرئت بـ" + reading.ReaderNameAr + " — داخل الجهاز، ولم تغادر الصورةُ الصيدليّة.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The prescription image could not be read.");
            ErrorMessageAr = "تعذّرت قراءة الصورة.";
        }
        finally
        {
            // الصورة الملتقطة تُحذف فور قراءتها — لا تبقى على القرص.
            if (captured)
                TryDelete(imagePath);
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            // A missing file is skipped. A delete failure is only logged, so cleanup never hides
            // the scan result.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A captured prescription image could not be deleted and is still on disk.");
        }
    }

    /// <summary>
    /// ارتفع طابورٌ بأسطرٍ مطابَقة إلى الصرف. المشهد يُسلّمها إلى الطابور الموحّد — لا يصرف هو.
    /// </summary>
    public event EventHandler<PrescriptionHandover>? DispenseRequested;

    /// <summary>
    /// Review needs an open Draft with at least one line. The status strings are compared
    /// ordinally, so a stored value must match "Draft" exactly, including case.
    /// </summary>
    public bool CanReview =>
        _openPrescriptionId is not null
        && string.Equals(_openStatus, "Draft", StringComparison.Ordinal)
        && Lines.Count > 0;

    /// <summary>
    /// Collect is offered only while the stored status is exactly "Reviewed".
    /// </summary>
    public bool CanCollect =>
        _openPrescriptionId is not null
        && string.Equals(_openStatus, "Reviewed", StringComparison.Ordinal);

    /// <summary>
    /// Printing is allowed for any open prescription whose status is not "Draft", because
    /// ComposeAsync needs a reviewed prescription.
    /// </summary>
    public bool CanPrint => _openPrescriptionId is not null && !string.Equals(
        _openStatus, "Draft", StringComparison.Ordinal);

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            IReadOnlyList<PrescriptionQueueRow> rows;
            try
            {
                rows = await _gateway.ReadQueueAsync(cancellationToken).ConfigureAwait(true);
                // Saves the selected id before rebuilding, then reselects the row with that id; if
                // it is no longer queued, the selection becomes null.
                var keep = SelectedQueueItem?.Id;
                Queue.Clear();
                foreach (var row in rows)
                    Queue.Add(new PrescriptionQueueItem(row));
                SelectedQueueItem = Queue.FirstOrDefault(row => row.Id == keep);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The prescription queue could not be read");
                ErrorMessageAr = "تعذّرت قراءة طابور الوصفات.";
                return;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task NewPrescriptionAsync(CancellationToken cancellationToken = default)
    {
        // Without a signed-in user this and the other writing commands return silently, with no
        // message.
        if (CurrentUserId() is not { } actorId)
            return;
        // Only emptiness after trimming is checked; the untrimmed name and the date text go to the
        // gateway as typed.
        if (PatientNameAr.Trim().Length == 0)
        {
            ErrorMessageAr = "اكتب اسم المريض.";
            return;
        }

        ErrorMessageAr = string.Empty;
        try
        {
            var id = await _gateway.CreateAsync(PatientNameAr, PrescriptionDate, actorId, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = "أُنشئت وصفة جديدة كمسوّدة.";
            // Opening the new id loads it into the editor. The queue is not reloaded here.
            await OpenAsync(id, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The prescription could not be created");
            ErrorMessageAr = "تعذّر إنشاء الوصفة.";
        }
    }

    [RelayCommand]
    public async Task SearchItemsAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        try
        {
            var matches = await _gateway.SearchItemsAsync(ItemSearch, cancellationToken).ConfigureAwait(true);
            // Clears the selection before refilling, so a stale item cannot be attached to the
            // next line.
            SelectedItem = null;
            ItemMatches.Clear();
            foreach (var item in matches)
                ItemMatches.Add(item);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The item search failed");
            ErrorMessageAr = "تعذّر البحث في المخزون.";
        }
    }

    [RelayCommand]
    public async Task AddLineAsync(CancellationToken cancellationToken = default)
    {
        if (_openPrescriptionId is not { } prescriptionId)
            return;
        if (WrittenText.Trim().Length == 0)
        {
            ErrorMessageAr = "اكتب ما هو مكتوب في الوصفة.";
            return;
        }
        // NumberStyles.None accepts digits only: "12" passes, while " 12", "-3", "1,000" and "+5"
        // fail, as does any value beyond long's range. The added check also rejects "0".
        if (!long.TryParse(QtyText, NumberStyles.None, CultureInfo.InvariantCulture, out var qtyBase) || qtyBase <= 0)
        {
            ErrorMessageAr = "الكمية غير مقروءة.";
            return;
        }
        ErrorMessageAr = string.Empty;
        try
        {
            // A null SelectedItem adds the line without an inventory item; such a line is
            // unmatched and blocks review.
            await _gateway.AddLineAsync(
                    prescriptionId, WrittenText, SelectedItem?.ItemId, qtyBase, cancellationToken)
                .ConfigureAwait(true);
            // Inputs are cleared only after the gateway accepts the line, so a failed add keeps
            // what was typed.
            WrittenText = string.Empty;
            QtyText = string.Empty;
            await OpenAsync(prescriptionId, cancellationToken).ConfigureAwait(true);
        }
        catch (PrescriptionNotDraftException)
        {
            ErrorMessageAr = "الوصفة رُوجعت ووُقّعت؛ لا تُضاف إليها سطور.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The prescription line could not be added");
            ErrorMessageAr = "تعذّرت إضافة السطر.";
        }
    }

    /// <summary>المراجعة: السطور المطابَقة تتسعَّر وتُثبَّت، وغيرها يبقى معلَّقًا بسببه.</summary>
    [RelayCommand(CanExecute = nameof(CanReview))]
    public async Task ReviewAsync(CancellationToken cancellationToken = default)
    {
        if (_openPrescriptionId is not { } prescriptionId || CurrentUserId() is not { } actorId)
            return;
        ErrorMessageAr = string.Empty;
        try
        {
            // The gateway returns the price in milli units, which is formatted with
            // FormatWholeDinars for the status text.
            var price = await _gateway.ReviewAsync(prescriptionId, actorId, cancellationToken)
                .ConfigureAwait(true);
            StatusMessageAr = "رُوجعت الوصفة وسُعّرت: "
                + MoneyText.FormatWholeDinars(Money.FromMilli(price)) + " د.ع.";
            // Reopens to pick up the new status and prices, then reloads the queue so its row
            // shows the change.
            await OpenAsync(prescriptionId, cancellationToken).ConfigureAwait(true);
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (PrescriptionLineUnmatchedException ex)
        {
            ErrorMessageAr = "سطر «" + ex.WrittenText + "» غير مطابَق بصنف من المخزون.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The prescription could not be reviewed");
            ErrorMessageAr = "تعذّرت مراجعة الوصفة.";
        }
    }

    /// <summary>
    /// الصرف من المخزون: يُرفع طابورٌ بالسطور المطابَقة إلى قطاع الصرف، الذي يتقاضى منها ما صُرف —
    /// ملزمٌ مع السلامة الدوائيّة وانتظار الاعتماد وقطع الصباح.
    /// </summary>
    [RelayCommand]
    public void DispensePrescription()
    {
        ErrorMessageAr = string.Empty;
        var queueItem = SelectedQueueItem;
        // The selected queue row must be the same prescription as the one shown in Lines, so lines
        // from one prescription are never sent under another id.
        if (queueItem is null || queueItem.Id != _openPrescriptionId)
        {
            ErrorMessageAr = "اختر وصفةً من الطابور أوّلًا.";
            return;
        }

        // Only lines with an item id are sent. For example, 5 lines with 3 matched give 3 (itemId,
        // qtyBase) pairs and an unmatched count of 5 − 3 = 2.
        var lines = Lines.Where(row => row.Line.ItemId is not null)
            .Select(row => (itemId: row.Line.ItemId!.Value, qtyBase: row.Line.QtyBase))
            .ToList();
        if (lines.Count is 0)
        {
            ErrorMessageAr = "لا سطرَ في هذه الوصفة مطابَقٌ بصنف. طابِق الأصناف أوّلًا ثمّ اصرفها.";
            return;
        }
        // Nothing is dispensed or written here; with no subscriber the call does nothing. Status
        // is not checked in this method.
        DispenseRequested?.Invoke(this,
            new PrescriptionHandover(queueItem.Id, lines, Lines.Count - lines.Count));
    }

    /// <summary>«هل تم هذا الصنف؟» — تأكيد الصيدلي السطر قبل التسليم.</summary>
    [RelayCommand]
    public async Task CheckLineAsync(CancellationToken cancellationToken = default)
    {
        // Needs a selected line, an open prescription and a user; otherwise the command does
        // nothing.
        if (SelectedLine is not { } line || _openPrescriptionId is not { } prescriptionId
            || CurrentUserId() is not { } actorId)
            return;
        ErrorMessageAr = string.Empty;
        try
        {
            await _gateway.CheckLineAsync(line.Id, actorId, cancellationToken).ConfigureAwait(true);
            await OpenAsync(prescriptionId, cancellationToken).ConfigureAwait(true);
            // Reloads both the detail and the queue, so the outstanding count refreshes in the
            // checklist text and in the queue row.
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The prescription line could not be confirmed");
            ErrorMessageAr = "تعذّر تأكيد السطر.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanCollect))]
    public async Task CollectAsync(CancellationToken cancellationToken = default)
    {
        if (_openPrescriptionId is not { } prescriptionId || CurrentUserId() is not { } actorId)
            return;
        ErrorMessageAr = string.Empty;
        try
        {
            await _gateway.CollectAsync(prescriptionId, actorId, cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "سُلِّمت الوصفة.";
            await OpenAsync(prescriptionId, cancellationToken).ConfigureAwait(true);
            await LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (PrescriptionChecklistIncompleteException ex)
        {
            ErrorMessageAr = "بقي " + ex.Outstanding.ToString(CultureInfo.InvariantCulture)
                + " صنف لم يؤكّده الصيدلي — «هل تم هذا الصنف؟».";
        }
        catch (PrescriptionNotReviewedException)
        {
            ErrorMessageAr = "لا تُسلَّم وصفة قبل مراجعة الصيدلي وتوقيعه عليها.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The prescription could not be collected");
            ErrorMessageAr = "تعذّر تسليم الوصفة.";
        }
    }

    /// <summary>طباعة العرض (للمريض) وورقة السحب (للكاشير) وحصّة الصندوق.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    public async Task PrintAsync(CancellationToken cancellationToken = default)
    {
        if (_openPrescriptionId is not { } prescriptionId)
            return;
        ErrorMessageAr = string.Empty;
        try
        {
            var document = await _gateway.ComposeAsync(prescriptionId, cancellationToken)
                .ConfigureAwait(true);
            // A null document means the gateway had nothing to compose for this prescription.
            if (document is null)
            {
                ErrorMessageAr = "لا توجد ورقة تُطبع: الوصفة لم تُراجَع بعد.";
                return;
            }
            // The composed document goes to the receipt printer in one call; the status text is
            // set only after that call returns.
            await _printer.PrintAsync(document, cancellationToken).ConfigureAwait(true);
            StatusMessageAr = "طُبعت الوصفة.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The prescription could not be printed");
            ErrorMessageAr = "تعذّرت طباعة الوصفة.";
        }
    }

    /// <summary>
    /// Runs when the bound selection changes. A null selection leaves the last opened prescription
    /// in place.
    /// </summary>
    partial void OnSelectedQueueItemChanged(PrescriptionQueueItem? value)
    {
        if (value is null)
            return;
        // The open is not awaited and runs without a cancellation token. OpenAsync catches its own
        // non-cancellation failures, so nothing goes unobserved through the discard.
        _ = OpenAsync(value.Id);
    }

    private async Task OpenAsync(Guid prescriptionId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The request number is taken before the await. If a later open increments the counter
            // meanwhile, this result is stale and is discarded. For example, open A takes 1 and
            // open B takes 2; when A's read returns, 1 ≠ 2, so only B fills the view.
            var request = ++_openRequest;
            var detail = await _gateway.ReadAsync(prescriptionId, cancellationToken).ConfigureAwait(true);
            if (request != _openRequest)
                return;
            // A missing prescription leaves the previous id, status and lines unchanged.
            if (detail is null)
                return;

            _openPrescriptionId = detail.Id;
            _openStatus = detail.Status;
            HeaderAr = detail.PatientNameAr + " · " + detail.StatusAr;
            // An empty reviewer name is treated as not yet reviewed.
            ReviewerAr = detail.ReviewedByNameAr.Length > 0
                ? "المراجع: " + detail.ReviewedByNameAr
                : "لم يراجعها صيدلي بعد — لا تسعير ولا تسليم قبل ذلك.";
            TotalAr = MoneyText.FormatWholeDinars(Money.FromMilli(detail.TotalMilli)) + " د.ع";
            ChecklistAr = detail.UncheckedCount is 0
                ? "كل الأصناف مؤكَّدة."
                : "«هل تم هذا الصنف؟» — بقي " + detail.UncheckedCount.ToString(CultureInfo.InvariantCulture) + " صنف.";
            // Lines is rebuilt from the detail, so the view and the Lines.Count that CanReview
            // reads match the stored prescription.
            Lines.Clear();
            foreach (var line in detail.Lines)
                Lines.Add(new PrescriptionLineRow(line));
            // The gates are computed from plain fields and Lines, so they raise no change notices
            // of their own. Without this call, bound buttons and the generated commands'
            // CanExecute would keep their old state.
            RaiseGateChanged();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Prescription {Id} could not be read", prescriptionId);
            ErrorMessageAr = "تعذّرت قراءة الوصفة.";
        }
    }

    private void RaiseGateChanged()
    {
        OnPropertyChanged(nameof(CanReview));
        OnPropertyChanged(nameof(CanCollect));
        OnPropertyChanged(nameof(CanPrint));
        ReviewCommand.NotifyCanExecuteChanged();
        CollectCommand.NotifyCanExecuteChanged();
        PrintCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Null when no user is signed in or the session user has no AppUserId.
    /// </summary>
    private Guid? CurrentUserId() => _session.User?.AppUserId;
}

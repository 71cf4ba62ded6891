using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Import;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Purchasing;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The form behind invoice receiving: pick a supplier, fill the header, find the item on each
/// line by typing its name or scanning its barcode — which fills the item's current sale price — and
/// type in each line's batch, expiry, quantity and per-unit cost, then post the delivery.</summary>
/// <remarks>"New item" creates a skeleton card with no prices, inactive, and selects it, so the line
/// goes in exactly like any other. The item cannot be sold until the owner prices and activates it.</remarks>
public sealed partial class ReceivingViewModel : ObservableObject
{
    private const int SearchLimit = 20;

    private readonly IReceivingGateway _gateway;
    private readonly IPosCatalogue _catalogue;
    private readonly PermissionChecker _permissions;
    private readonly PosSession _session;
    private readonly ILogger<ReceivingViewModel> _logger;

    [ObservableProperty]
    private SupplierChoice? _selectedSupplier;
    [ObservableProperty]
    private ItemCard? _selectedItem;
    /// <summary>The rule a new item must meet; <see cref="CreateItemAsync"/> shows it when the entry
    /// falls short of it.</summary>
    public const string NewItemRuleAr =
        "اكتب اسم الصنف في مربّع البحث، ووحدةَ القياس، وعددَ الوحدات في العلبة (١ فأكثر).";

    /// <summary>The notice for a skeleton: the card it creates has no prices and is inactive until the
    /// owner prices and activates it.</summary>
    public const string NewItemNoticeAr =
        "«صنف جديد» يُنشئ بطاقةً بلا أسعار وغيرَ فعّالة: تُستلَم البضاعةُ وتُسجَّل، " +
        "ولا تظهر في البيع حتّى يضع المالكُ السعرَ ويفعّلها من كارت الصنف.";

    /// <summary>
    /// True after the likely-duplicate warning has been shown; the next post then skips the
    /// preview.
    /// </summary>
    private bool _duplicateWarned;
    private readonly IInvoiceScanGateway? _invoiceScans;
    /// <summary>
    /// The scanned line whose pack quantity and cost still wait for a card, or null. It is cleared
    /// by a successful conversion or by ClearLineEntry.
    /// </summary>
    private ScannedInvoiceLine? _lineAwaitingItsCard;

    [ObservableProperty]
    private string _supplierInvoiceNo = string.Empty;
    [ObservableProperty]
    private string _invoiceDateText = string.Empty;
    [ObservableProperty]
    private string _itemQuery = string.Empty;
    /// <summary>The base-unit code the skeleton is created with.</summary>
    [ObservableProperty]
    private string _newItemBaseUnitCode = "tablet";
    [ObservableProperty]
    private string _newItemUnitsPerPackText = "1";
    // The sound-alike check's notices; advisory only.
    [ObservableProperty]
    private string _lasaWarningAr = string.Empty;
    [ObservableProperty]
    private string _didYouMeanAr = string.Empty;
    [ObservableProperty]
    private string _soundAlikeNoticeAr = string.Empty;
    [ObservableProperty]
    private string _batchNo = string.Empty;
    [ObservableProperty]
    private string _expiryText = string.Empty;
    [ObservableProperty]
    private string _qtyText = string.Empty;
    [ObservableProperty]
    private string _bonusQtyText = "0";
    [ObservableProperty]
    private string _unitCostText = string.Empty;
    [ObservableProperty]
    private string _salePriceText = string.Empty;
    [ObservableProperty]
    private string _lineDiscountText = "0";
    [ObservableProperty]
    private string _locationCodeEntry = string.Empty;
    [ObservableProperty]
    private string _invoiceDiscountText = "0";
    [ObservableProperty]
    private string _otherChargesText = "0";
    [ObservableProperty]
    private string _notes = string.Empty;
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;
    [ObservableProperty]
    private string _summaryAr = string.Empty;

    public ObservableCollection<SupplierChoice> Suppliers { get; } = [];
    public ObservableCollection<ItemCard> Matches { get; } = [];
    public ObservableCollection<KeyedReceivingLine> Lines { get; } = [];
    /// <summary>The lines still to be typed in from the scanned invoice, first line first. Empty when
    /// the invoice was keyed by hand.</summary>
    public ObservableCollection<ScannedInvoiceLine> ScannedQueue { get; } = [];
    [ObservableProperty]
    private string _scanNoticeAr = string.Empty;
    [ObservableProperty]
    private string _scanConversionNoticeAr = string.Empty;

    public ReceivingViewModel(
        IReceivingGateway gateway,
        IPosCatalogue catalogue,
        PermissionChecker permissions,
        PosSession session,
        ILogger<ReceivingViewModel> logger,
        IInvoiceScanGateway? invoiceScans = null)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _catalogue = catalogue;
        _permissions = permissions;
        _session = session;
        _logger = logger;
        _invoiceScans = invoiceScans;
    }

    /// <summary>Creates a skeleton card from the name in the search box, the base unit and the units per
    /// pack, and selects it so the line goes in like any other.</summary>
    [RelayCommand]
    public async Task CreateItemAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        var nameAr = ItemQuery.Trim();
        if (nameAr.Length == 0
            || NewItemBaseUnitCode.Trim().Length == 0
            || !int.TryParse(NewItemUnitsPerPackText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var unitsPerPack)
            || unitsPerPack < 1)
        {
            ErrorMessageAr = NewItemRuleAr;
            return;
        }

        // The entry is checked before the session, so a bad entry reports the rule even when
        // nobody is signed in.
        if (_session.User is null)
        {
            ErrorMessageAr = "سجّل الدخول أوّلًا.";
            return;
        }

        var createdBy = _session.RequireActingAppUserId();
        try
        {
            var card = await _gateway.CreateSkeletonItemAsync(
                nameAr,
                NewItemBaseUnitCode.Trim(),
                unitsPerPack,
                string.Empty,
                createdBy,
                cancellationToken).ConfigureAwait(true);
            // The card already exists at this point, so the owner is sent to the item screen
            // instead of creating it again here.
            if (card is null)
            {
                ErrorMessageAr = "أُنشئ الصنف ولم تُقرأ بطاقتُه. ابحث عنه من كارت الصنف.";
                return;
            }

            // Setting the selection fires OnSelectedItemChanged. That fills the sale price and,
            // for a pending scanned line, converts its packs with the new card's units per pack.
            Matches.Clear();
            SelectedItem = card;
            SummaryAr = $"أُنشئ الصنف «{nameAr}» بلا سعر. أكمل سطر الاستلام.";
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "إنشاء صنف أثناء الاستلام يحتاج صلاحية استلام البضاعة.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "receiving.skeleton_item_failed");
            ErrorMessageAr = "تعذّر إنشاء الصنف. قد يكون الاسم أو الباركود مستعملًا أصلًا.";
        }
    }

    /// <summary>Opens a picker for an invoice photograph and returns its path, or null when the owner
    /// cancelled. Set by the view; null in a test.</summary>
    public Func<string?>? PickInvoiceImage { get; set; }

    /// <summary>Photographs an invoice with the scanner and returns the saved path; the file is deleted
    /// once read. Set by the view; null in a test.</summary>
    public Func<string?>? CaptureInvoiceImage { get; set; }

    /// <summary>True when this installation may scan an invoice — some vision backend is wired and at
    /// least one capture route exists.</summary>
    public bool CanScanInvoice => _invoiceScans is not null
                                  && (PickInvoiceImage is not null || CaptureInvoiceImage is not null);

    public bool CanPhotographInvoice => _invoiceScans is not null && CaptureInvoiceImage is not null;

    /// <summary>Reads an invoice photograph into an editable queue — never into postings. Pick mode takes
    /// an already-saved file; Photograph mode drives a scanner, whose captured file is deleted once read.</summary>
    [RelayCommand]
    public async Task ScanInvoiceAsync(CancellationToken cancellationToken = default) =>
        await ReadInvoiceAsync(PickInvoiceImage, deleteAfter: false, cancellationToken);

    [RelayCommand]
    public async Task PhotographInvoiceAsync(CancellationToken cancellationToken = default) =>
        await ReadInvoiceAsync(CaptureInvoiceImage, deleteAfter: true, cancellationToken);

    private async Task ReadInvoiceAsync(Func<string?>? source, bool deleteAfter, CancellationToken cancellationToken)
    {
        ErrorMessageAr = string.Empty;
        if (_invoiceScans is null || source is null)
        {
            return;
        }

        // The picker or scanner runs synchronously before any await. A null or empty path means
        // the round was abandoned.
        var path = source();
        if (path is null or { Length: 0 })
        {
            return; // the owner cancelled the picker or the scanner round
        }

        ScannedAttempt? attempt;
        try
        {
            attempt = await _invoiceScans.ScanAsync(path, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorMessageAr = "تعذّرت قراءة الصورة. تأكّد من الملف وأعد المحاولة.";
            _logger.LogError(exception, "An invoice image could not be read");
            return;
        }
        finally
        {
            // Only a scanner capture is deleted, whether the read succeeded, failed or was
            // cancelled. A picked file belongs to the owner and is left in place.
            if (deleteAfter)
            {
                Forget(path);
            }
        }

        if (attempt is null)
        {
            // The old queue is cleared so lines from an earlier scan are not keyed against this
            // invoice.
            ScannedQueue.Clear();
            ScanNoticeAr = "لم يُقرأ من الصورة جدول. صوّر الورقة مسطّحةً وبإضاءةٍ متساوية، " +
                           "أو أدخل القائمة يدويًّا.";
            return;
        }

        LoadScannedInvoice(attempt.Reading, attempt.ReaderNameAr);
    }

    private void Forget(string path)
    {
        try
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The read already happened; a file the OS still holds is not a reason to fail the scan.
            _logger.LogWarning(exception, "A captured invoice photograph could not be deleted");
        }
    }

    /// <summary>Asks for an approver when the permission needs one, or returns null to cancel the delivery.
    /// Set by the view; null in a test, where any approval is cancelled.</summary>
    public Func<Task<(Guid Id, string Name)?>>? ApprovalPrompt { get; set; }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The screen's own entry clears the flag, so a reopened form warns afresh.
        _duplicateWarned = false; // this is the screen's own entry — a fresh form warns afresh
        ErrorMessageAr = string.Empty;
        var suppliers = await _gateway.ReadSuppliersAsync().ConfigureAwait(true);
        Suppliers.Clear();
        foreach (var supplier in suppliers)
        {
            Suppliers.Add(supplier);
        }

        // With no active supplier, no delivery can be posted, since PostCoreAsync requires one.
        if (Suppliers.Count == 0)
        {
            ErrorMessageAr = "لا يوجد مورّد فعّال. أضف المورّد أولًا قبل إدخال الفاتورة.";
        }
    }

    [RelayCommand]
    private async Task FindItemAsync()
    {
        ErrorMessageAr = string.Empty;
        LasaWarningAr = string.Empty;
        DidYouMeanAr = string.Empty;
        SoundAlikeNoticeAr = string.Empty;
        // Results and selection are cleared first so a search that finds nothing leaves no stale
        // card selected. A pending scanned line survives, because a null selection returns early.
        Matches.Clear();
        SelectedItem = null;

        if (string.IsNullOrWhiteSpace(ItemQuery))
        {
            return;
        }

        var query = ItemQuery.Trim();
        // A scanned barcode names one item exactly; selecting it fills the item's current sale price.
        // The sound-alike check below is for typed names only.
        var match = await _catalogue.FindByBarcodeAsync(query).ConfigureAwait(true);
        if (match is not null)
        {
            Matches.Add(match);
            SelectedItem = match;
            return;
        }

        // A typed name goes through the catalogue's ranked search, with its sound-alike notices.
        var outcome = await _catalogue.SearchRankedAsync(query, SearchLimit).ConfigureAwait(true);
        foreach (var row in outcome.Items)
        {
            Matches.Add(row.Card);
        }

        LasaWarningAr = outcome.Lasa.Ambiguity;
        DidYouMeanAr = outcome.Lasa.DidYouMean;
        SoundAlikeNoticeAr = outcome.Lasa.SoundAlike;

        // An empty result points the owner to "new item", the only way to receive goods with no
        // card.
        if (Matches.Count == 0)
        {
            ErrorMessageAr = "لا يوجد صنف بهذا الاسم أو الباركود. اضغط «صنف جديد» لإنشاء " +
                             "بطاقةٍ بلا سعر وإكمال الاستلام.";
        }
    }

    /// <summary>Fills the line queue from a scanned invoice reading and brings the first line into the
    /// form for the owner to confirm. Public so the wiring is tested without an OCR host.</summary>
    public void LoadScannedInvoice(ScannedInvoiceReading reading, string readerNameAr)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ScannedQueue.Clear();
        // The problem is checked before the lines, so a failed reading never shows as an empty
        // invoice.
        if (reading.Problem != ScannedReadingProblem.None)
        {
            // The owner must not be told the invoice had no items because the reading failed.
            ScanNoticeAr = "تعذّرت قراءة القائمة من الصورة. أدخلها يدويًّا.";
            return;
        }

        foreach (var line in reading.Lines)
        {
            ScannedQueue.Add(line);
        }

        ScanNoticeAr = DescribeScan(reading, readerNameAr);
        TakeNextScannedLine();
    }

    /// <summary>The notice the owner reads before keying a list in — who read it, and every doubt the
    /// reader left, named.</summary>
    internal static string DescribeScan(ScannedInvoiceReading reading, string readerNameAr)
    {
        ArgumentNullException.ThrowIfNull(reading);

        var parts = new List<string> { readerNameAr };
        // A known count of missing lines takes precedence; the unnumbered-list notice appears only
        // when there is none.
        if (reading.LineCount.Missing is { } missing and > 0)
        {
            parts.Add($"⚠ القائمة فيها {reading.LineCount.HighestPrintedNumber} سطرًا ولم يُقرأ إلّا " +
                $"{reading.LineCount.LinesRead} — {missing} سطرًا مفقود، أدخلها بيدك");
        }
        else if (!reading.LineCount.WasChecked)
        {
            parts.Add("عدد الأسطر غير مُتحقَّق منه — القائمة لا ترقّم أسطرها");
        }

        if (reading.QuantitySettledBy == QuantitySettledBy.Unsettled)
        {
            parts.Add("⚠ الكمّيّة والسعر قد يكونا معكوسين — القائمة لا تسمّي عموديهما");
        }

        var unclosed = reading.Lines.Count(line => !line.ArithmeticCloses);
        if (unclosed > 0)
        {
            parts.Add($"⚠ {unclosed} سطرًا لا يُغلق حسابيًّا — راجعها على الورقة");
        }

        parts.Add("الكلفة وسعر البيع تُدخَلان بيدك");
        return string.Join(" · ", parts);
    }

    [RelayCommand]
    public void TakeNextScannedLine()
    {
        if (ScannedQueue.Count == 0)
        {
            return;
        }

        // A taken line leaves the queue at once. If the owner moves on without adding it, it is
        // not offered again.
        var line = ScannedQueue[0];
        ScannedQueue.RemoveAt(0);

        ItemQuery = line.RawItemText;
        // Clearing the selection here fires OnSelectedItemChanged with null, which returns at
        // once. It runs before the pending line is set, so the previous card never converts this
        // line.
        SelectedItem = null;
        BatchNo = line.BatchNo;
        // The scan gives a year and month only. TryParseExpiry later turns the yyyy-MM text into
        // the last day of that month.
        ExpiryText = line.TryExpiryDate(out var year, out var month)
            ? $"{year:0000}-{month:00}"
            : string.Empty; // no readable expiry on the line
        // The scanned quantity and cost cannot be keyed yet, because packs become base units only
        // once a card supplies UnitsPerPack. OnSelectedItemChanged finishes the job when a card is
        // chosen.
        _lineAwaitingItsCard = line; // the quantity waits for the card — see OnSelectedItemChanged
        QtyText = string.Empty;
        BonusQtyText = "0";
        UnitCostText = string.Empty;
        SalePriceText = string.Empty;
        LineDiscountText = "0";
    }

    /// <summary>Validates the line entry into a ReceivingLine and adds it; clears the entry for the
    /// next line. Requires a selected item, a parseable expiry, a positive quantity, and a parseable
    /// bonus quantity, per-unit cost in fils, sale price and line discount; refuses a batch already
    /// entered on an earlier line.</summary>
    [RelayCommand]
    private void AddLine()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;
        var item = SelectedItem;
        if (item is null)
        {
            ErrorMessageAr = "اختر الصنف أولًا.";
            return;
        }

        if (!TryParseExpiry(ExpiryText, out var expiryDate))
        {
            ErrorMessageAr = "أدخل تاريخ الصلاحية بالشكل سنة-شهر-يوم، أو سنة-شهر.";
            return;
        }

        // Zero is refused for the received quantity, while the bonus quantity below may be zero.
        if (!TryParseCount(QtyText, out var qty) || qty < 1)
        {
            ErrorMessageAr = "أدخل الكمية المستلمة بالوحدات، ولا تقلّ عن واحد.";
            return;
        }

        if (!TryParseCount(BonusQtyText, out var bonusQty))
        {
            ErrorMessageAr = "أدخل كمية المجّان بالوحدات، أو صفرًا.";
            return;
        }

        if (!UnitCostEntry.TryParseMilli(UnitCostText, out var unitCostMilli))
        {
            ErrorMessageAr = "أدخل كلفة الوحدة بالفلس (100 فلس تُكتب 100).";
            return;
        }

        if (!MoneyEntry.TryParseWholeDinars(SalePriceText, out var salePrice))
        {
            ErrorMessageAr = "أدخل سعر البيع بالدينار.";
            return;
        }

        if (!MoneyEntry.TryParseWholeDinars(LineDiscountText, out var lineDiscount))
        {
            ErrorMessageAr = "أدخل خصم السطر بالدينار، أو صفرًا.";
            return;
        }

        var batchNo = BatchNo.Trim();
        // A line is a duplicate only when item, batch and expiry all match. Batch text is compared
        // ordinally, so batches differing only in letter case count as distinct.
        foreach (var existing in Lines)
        {
            if (existing.Line.ItemId == item.ItemId
                && string.Equals(existing.Line.BatchNo, batchNo, StringComparison.Ordinal)
                && string.Equals(existing.Line.ExpiryDate, expiryDate, StringComparison.Ordinal))
            {
                ErrorMessageAr = "هذه الدفعة مُدخلة في سطر سابق من الفاتورة نفسها. ادمج الكميّتين في سطر واحد.";
                return;
            }
        }

        Lines.Add(new KeyedReceivingLine(
            item.NameAr,
            new ReceivingLine(
                item.ItemId,
                batchNo,
                expiryDate,
                0L,
                item.UnitsPerPack,
                qty,
                bonusQty,
                unitCostMilli,
                lineDiscount,
                salePrice,
                item.PackSalePriceMilli,
                LocationCodeEntry.Trim())));
        ClearLineEntry();
    }

    [RelayCommand]
    private void RemoveLine(KeyedReceivingLine? line)
    {
        if (line is null)
        {
            return;
        }

        Lines.Remove(line);
        ErrorMessageAr = string.Empty;
    }

    // A second tap while the first delivery is still posting must not post it again.
    private int _postGate;

    /// <summary>Runs the delivery behind a single-flight gate.</summary>
    [RelayCommand]
    private async Task PostAsync()
    {
        // CompareExchange hands back the gate's old value, so only the tap that moves it from 0 to
        // 1 gets through. Every later tap sees 1 and returns until the finally block below resets
        // it.
        if (Interlocked.CompareExchange(ref _postGate, 1, 0) != 0)
        {
            return; // an earlier tap is still posting — this second one never reaches the database
        }

        try
        {
            await PostCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            // The reset sits in finally so the gate reopens on every way out. That includes an
            // early validation return, a caught failure, cancellation, and the
            // InvalidOperationException thrown when nobody is signed in.
            Interlocked.Exchange(ref _postGate, 0);
        }
    }

    private async Task PostCoreAsync()
    {
        ErrorMessageAr = string.Empty;
        SummaryAr = string.Empty;

        // Unlike CreateItemAsync, a missing user throws here instead of showing a message. The
        // exception leaves PostAsync after the gate has been reset.
        var user = _session.User
                   ?? throw new InvalidOperationException("No user is signed in; a delivery attributed to nobody is not permitted.");
        // The delivery is recorded under the acting user.
        var recordedBy = _session.RequireActingAppUserId();
        // Permission is settled before the form is validated, so an approval may be asked for
        // before a missing supplier or line is reported. Without an ApprovalPrompt, any permission
        // that needs approval is refused.
        var permission = await _permissions.RequireAsync(
            user, PosPermission.ReceiveGoods, ApprovalPrompt ?? CancelledPrompt).ConfigureAwait(true);
        if (!permission.Granted)
        {
            ErrorMessageAr = string.IsNullOrEmpty(permission.MessageAr)
                ? "استلام البضاعة يحتاج صلاحية صيدلاني."
                : permission.MessageAr;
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
            ErrorMessageAr = "أضف سطرًا واحدًا على الأقل قبل الترحيل.";
            return;
        }

        // The invoice date goes through the expiry parser, so a yyyy-MM entry is also accepted and
        // becomes the last day of that month.
        if (!TryParseExpiry(InvoiceDateText, out var invoiceDate))
        {
            ErrorMessageAr = "أدخل تاريخ الفاتورة بالشكل سنة-شهر-يوم.";
            return;
        }

        if (!MoneyEntry.TryParseWholeDinars(InvoiceDiscountText, out var invoiceDiscount))
        {
            ErrorMessageAr = "أدخل خصم الفاتورة بالدينار، أو صفرًا.";
            return;
        }

        if (!MoneyEntry.TryParseWholeDinars(OtherChargesText, out var otherCharges))
        {
            ErrorMessageAr = "أدخل المصاريف الإضافية بالدينار، أو صفرًا.";
            return;
        }

        // The lines go in their on-screen order.
        var lines = new List<ReceivingLine>(Lines.Count);
        foreach (var line in Lines)
        {
            lines.Add(line.Line);
        }

        var request = new ReceivingRequest(
            supplier.SupplierId,
            SupplierInvoiceNo.Trim(),
            invoiceDate,
            DueDate: null,
            invoiceDiscount,
            otherCharges,
            recordedBy,
            Notes,
            lines);

        // A delivery that looks like one already posted today warns once; the next tap posts it.
        if (!_duplicateWarned)
        {
            // The check runs on the complete request, so it covers the same supplier, line count
            // and total that would be posted.
            var likely = await _gateway.PreviewLikelyDuplicateAsync(request).ConfigureAwait(true);
            if (likely is not null)
            {
                // Once set, the preview is skipped for every later tap until a successful post or
                // LoadAsync clears the flag. Edits made to the form in between do not bring the
                // warning back.
                _duplicateWarned = true;
                ErrorMessageAr =
                    $"تحذير: رحّلتَ اليومَ فاتورةً من هذا المورّد بنفس عدد الأسطر ({likely.LineCount}) " +
                    $"ونفس المجموع — رقمها عندنا {likely.InvoiceNumber}. ورقةٌ بلا رقمٍ لا يمنعها " +
                    "النظام من الترحيل مرّتين، والمرحَّلة لا تُحذف. راجعها، ثمّ اضغط «ترحيل " +
                    "الفاتورة» مرّةً أخرى إن كانت تسليمةً أخرى.";
                return; // the form survives the warning — the pharmacist's next tap is the posting
            }
        }

        ReceivingResult result;
        try
        {
            result = await _gateway.ReceiveAsync(request).ConfigureAwait(true);
        }
        catch (DuplicateSupplierInvoiceException exception)
        {
            // The form survives this failure: the invoice number is worth fixing in place.
            ErrorMessageAr = exception.ArabicMessage;
            return;
        }
        catch (DuplicateBatchLineException exception)
        {
            ErrorMessageAr = exception.ArabicMessage;
            return;
        }
        catch (FractionalMoneyInputException exception)
        {
            ErrorMessageAr = exception.ArabicMessage;
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The form survives this failure — the lines already typed are worth keeping.
            ErrorMessageAr = "تعذّر ترحيل الفاتورة. لم يُحفَظ منها شيء، والسطور ما زالت كما أدخلتها.";
            _logger.LogError(exception, "The delivery from supplier {SupplierId} could not be posted", supplier.SupplierId);
            return;
        }

        // Only the lines and the supplier invoice number are cleared. The supplier, invoice date,
        // discount, charges and notes stay for the next delivery.
        Lines.Clear();
        SupplierInvoiceNo = string.Empty;
        // A fresh delivery gets its own duplicate check, so the flag clears only after a post has
        // gone through.
        _duplicateWarned = false;
        var totalText = $"{MoneyText.FormatWholeDinars(Money.FromMilli(result.TotalMinor))} د.ع";
        SummaryAr = $"رُحّلت الفاتورة {result.InvoiceNumber} — {result.BatchIds.Count} دفعة — الإجمالي {totalText}.";
    }

    private void ClearLineEntry()
    {
        // This drops the pending scanned line so a later card selection cannot overwrite a freshly
        // keyed line. The selected item, sale price and location are left as they are.
        _lineAwaitingItsCard = null;
        BatchNo = string.Empty;
        ExpiryText = string.Empty;
        QtyText = string.Empty;
        BonusQtyText = "0";
        UnitCostText = string.Empty;
        LineDiscountText = "0";
    }

    private static Task<(Guid Id, string Name)?> CancelledPrompt() =>
        Task.FromResult<(Guid, string)?>(null);

    // Selecting a card fills its sale price; a scanned line waiting for its card has its packs turned
    // into base units once the card says how many units a pack holds.
    partial void OnSelectedItemChanged(ItemCard? value)
    {
        if (value is null)
        {
            return;
        }

        // Every selection overwrites whatever sale price was typed with the card's default price.
        SalePriceText = MoneyText.FormatWholeDinars(Money.FromMilli(value.DefaultSalePriceMilli));
        var line = _lineAwaitingItsCard;
        if (line is null)
        {
            return;
        }

        var conversion = ScannedPackConversion.For(line, value.UnitsPerPack);
        if (conversion is null)
        {
            // A pack size printed in the item text that disagrees with the card gets its own
            // warning. Any other failed conversion gets the generic notice.
            ScanConversionNoticeAr = ScannedPackSize.TryRead(line.RawItemText, out var printedPerPack)
                                     && printedPerPack != value.UnitsPerPack
                ? $"⚠ القائمة تقول {printedPerPack} بالعبوة وبطاقةُ الصنف تقول {value.UnitsPerPack} — أدخل الكمّيّة والكلفة بيدك بعد أن تتأكّد"
                : "أدخل الكمّيّة والكلفة بيدك — تعذّر تحويل العبوة إلى وحدات";
            return;
        }

        QtyText = conversion.QtyBase.ToString(CultureInfo.InvariantCulture);
        BonusQtyText = conversion.BonusQtyBase.ToString(CultureInfo.InvariantCulture);
        UnitCostText = conversion.UnitCostMilli.ToString(CultureInfo.InvariantCulture);
        // For example, 3 packs on a card of 10 units per pack reads "3 عبوة × 10 = 30 وحدة".
        ScanConversionNoticeAr =
            $"{line.Qty} عبوة × {value.UnitsPerPack} = {conversion.QtyBase} وحدة · " +
            $"{line.UnitPriceDinars} د.ع للعبوة = {conversion.UnitCostMilli} فلس للوحدة";
        // The pending line is dropped only after a successful conversion. On failure it stays
        // pending, so choosing a different card tries the conversion again with that card's pack
        // size.
        _lineAwaitingItsCard = null;
    }

    /// <summary>Turns a yyyy-MM-dd or yyyy-MM entry into the canonical yyyy-MM-dd — the last day of the
    /// month for a monthly expiry.</summary>
    internal static bool TryParseExpiry(string text, out string expiryDate)
    {
        expiryDate = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        // The day form is tried before the month form. The exact format refuses an unpadded month
        // or day and any time part. DateTimeStyles.None allows no surrounding spaces, which is why
        // the text is trimmed first.
        if (DateTime.TryParseExact(
                trimmed,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var day))
        {
            expiryDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        if (DateTime.TryParseExact(
                trimmed,
                "yyyy-MM",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var month))
        {
            // Last day of that month: the stock stays usable through the whole month it names.
            expiryDate = new DateTime(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month), 0, 0, 0, DateTimeKind.Unspecified)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }

    /// <summary>Whole non-negative number, Arabic-Indic digits tolerated.</summary>
    private static bool TryParseCount(string? text, out long count)
    {
        count = 0;
        // NumberStyles.None refuses signs, spaces and group separators, so a negative count never
        // parses. An empty string or a value past long.MaxValue also fails.
        return ArabicDigits.TryFold(text, out var ascii)
               && long.TryParse(ascii, NumberStyles.None, CultureInfo.InvariantCulture, out count);
    }

}

/*
 * View model behind the sale screen: it keeps the basket lines and turns scans, searches and
 * prompts into basket changes. After every change it bumps a version counter, reprices through the
 * preview service and restarts a debounced draft save. A preview result is applied only while the
 * version is unchanged, so a slow answer cannot overwrite a newer basket. A poisoned flag blocks
 * edits and draft writes until a saved copy is restored or a new invoice starts. Completing a sale
 * runs a fresh reprice, shortage sign-off, the payment prompt, an open-cash-session check and then
 * the completion service, and only one commit runs at a time.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Scanning;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Search;
using AlsaNor.Desktop.Diagnostics;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// حالة شاشة البيع: السلّة والمسح والكمّيّات والخصومات والتسعير الحيّ عبر محرّك التسعير،
/// والمسوَّدات المعلّقة والمحفوظة تلقائيًّا، وإتمام البيع وإعادة طباعة الفاتورة الأخيرة.
/// </summary>
public sealed partial class PosSaleViewModel : ObservableObject, IDisposable
{
    private readonly IPosCatalogue _catalogue;
    private readonly IPosPricePreview _preview;
    private readonly IPosDraftStore _drafts;
    private readonly IOpenCashSessionReader _cashSessions;
    private readonly INearestLiveBatchReader _liveBatches;
    private readonly IPosCustomerDirectory _customers;
    private readonly SaleCompletionService _completion;
    private readonly PosSession _session;
    /// <summary>
    /// Takes a delay and a callback and returns a handle whose Dispose cancels the pending call.
    /// The constructor falls back to UiTimeouts.Schedule when none is passed.
    /// </summary>
    private readonly Func<TimeSpan, Action, IDisposable> _scheduleSave;

    /// <summary>
    /// The last preview accepted for the current basket version. It is null when the basket is
    /// empty, pricing failed or the basket was reset, and the total and rounding text properties
    /// read it.
    /// </summary>
    private DryRunTotals? _lastPreview;
    /// <summary>
    /// Bumped on every mutation, reset and restore. RepriceAsync captures it before awaiting the
    /// preview and drops its result if the value has moved.
    /// </summary>
    private long _basketVersion;
    /// <summary>
    /// Handle of the scheduled debounced save; disposing it cancels that save before it fires.
    /// </summary>
    private IDisposable? _pendingDraftSave;
    /// <summary>
    /// True while a stored Draft-state row under DraftId belongs to this basket and must be deleted
    /// if the basket is emptied or abandoned. A held save or a committed sale leaves it false, so
    /// that row survives StartNewInvoiceAsync.
    /// </summary>
    private bool _ownsAnActiveDraftRow;
    /// <summary>
    /// Holds 0 or 1. CompleteSaleAsync switches it with Interlocked to keep a second commit from
    /// starting.
    /// </summary>
    private int _commitGate;
    private bool _disposed;

    /// <summary>أمدُّ تأجيلٍ بين آخر تعديلٍ في السلّة وحفظ نسخة الفاتورة المؤقّتة.</summary>
    public static readonly TimeSpan DraftSaveDebounce = TimeSpan.FromMilliseconds(300);

    /// <summary>المدّةُ القصوى التي يُنتظَر فيها حفظُ المسوَّدة عند الخروج الطارئ.</summary>
    public static readonly TimeSpan CrashSaveBudget = TimeSpan.FromSeconds(3);

    public PosSaleViewModel(
        IPosCatalogue catalogue,
        IPosPricePreview preview,
        IPosDraftStore drafts,
        IOpenCashSessionReader cashSessions,
        INearestLiveBatchReader liveBatches,
        IPosCustomerDirectory customers,
        SaleCompletionService completion,
        PosSession session,
        Func<TimeSpan, Action, IDisposable>? scheduleSave = null)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(drafts);
        ArgumentNullException.ThrowIfNull(cashSessions);
        ArgumentNullException.ThrowIfNull(liveBatches);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(completion);
        ArgumentNullException.ThrowIfNull(session);
        _catalogue = catalogue;
        _preview = preview;
        _drafts = drafts;
        _cashSessions = cashSessions;
        _liveBatches = liveBatches;
        _customers = customers;
        _completion = completion;
        _session = session;
        _scheduleSave = scheduleSave ?? AlsaNor.App.UiTimeouts.Schedule;
        // Every new view model starts on its own fresh draft key; ResetBasket and cross-cashier
        // restores replace it again.
        DraftId = Ids.NewId();
        // تبديل الكاشير في منتصف الفاتورة يصفّر السلّة لمن حضر.
        _session.CashierSwapped += OnCashierSwapped;
    }

    /// <summary>مفتاح المسوَّدة الجارية.</summary>
    public Guid DraftId { get; private set; }

    /// <summary>
    /// يُطلب به توقيعُ فرق الأصناف الناقصة قبل الدفع، مع أقرب دفعةٍ حيّة لكلّ صنفٍ بلا تخصيص.
    /// يُعاد <see langword="null"/> عند الإلغاء.
    /// </summary>
    public Func<
        IReadOnlyList<DryRunLine>,
        IReadOnlyDictionary<Guid, Guid>,
        Task<IReadOnlyList<SaleShortageAdjustment>?>>? ShortagePrompt { get; set; }

    /// <summary>شاشة الدفع؛ يُعاد <see langword="null"/> عند الإلغاء.</summary>
    public Func<DryRunTotals, Task<IReadOnlyList<SaleDraftPayment>?>>? PaymentPrompt { get; set; }

    /// <summary>يطلب الموافقة على فتح الدرج بلا بيع ويفتحه؛ يُعاد <see langword="false"/> إن رُفضت.</summary>
    public Func<Task<bool>>? OpenDrawerPrompt { get; set; }

    /// <summary>
    /// Read straight from the completion service. CompleteSaleCoreAsync raises the change
    /// notification itself after a commit.
    /// </summary>
    public Guid? LastSaleId => _completion.LastSaleId;

    /// <summary>
    /// Computed from the gate, so CompleteSaleAsync raises its change notification by hand on entry
    /// and in the finally block.
    /// </summary>
    public bool IsCommitting => Volatile.Read(ref _commitGate) != 0;

    /// <summary>
    /// Order matters: RepriceAsync pairs preview lines with basket lines by index, and
    /// AddOrIncrement merges into the first matching line.
    /// </summary>
    public ObservableCollection<PosBasketLine> Lines { get; } = new();

    [ObservableProperty]
    private PosBasketLine? _selectedLine;

    [ObservableProperty]
    private string _scanText = string.Empty;

    [ObservableProperty]
    private string _statusMessageAr = string.Empty;

    /// <summary>تحذير LASA من آخر بحثٍ مرتَّب. انظر <see cref="SearchRankedAsync"/>.</summary>
    [ObservableProperty]
    private string _lasaWarningAr = string.Empty;

    /// <summary>اقتراح «هل تقصد» من آخر بحثٍ مرتَّب.</summary>
    [ObservableProperty]
    private string _didYouMeanAr = string.Empty;

    /// <summary>إشعار: لفظُ البحث قريبٌ صوتيًّا من اسمٍ موجود.</summary>
    [ObservableProperty]
    private string _soundAlikeNoticeAr = string.Empty;

    /// <summary>آخر نصٍّ بُحث به؛ يستعمله تعلّم الاسم المشهور حين يختار البائع نتيجةً منه.</summary>
    private string _lastSearchText = string.Empty;

    [ObservableProperty]
    private Guid? _customerId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomerHeaderAr))]
    [NotifyPropertyChangedFor(nameof(AllergyWarningAr))]
    private CustomerListing? _customer;

    /// <summary>
    /// Set by MarkPoisoned and cleared only by RestoreAsync and ResetBasket. While it is set,
    /// RefuseWhilePoisoned turns away edits and SaveDraftAsync writes nothing.
    /// </summary>
    [ObservableProperty]
    private bool _isPoisoned;

    /// <summary>
    /// Mirrors a preview whose IsComplete is false. CompleteSaleCoreAsync then requires a signed
    /// shortage adjustment before payment.
    /// </summary>
    [ObservableProperty]
    private bool _hasShortage;

    /// <summary>إجمالي الفاتورة قبل التقريب النقديّ؛ <see langword="null"/> حين تعذّر التسعير.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private long? _totalMinor;

    /// <summary>
    /// Shows the cash total after rounding, while TotalMinor holds the figure before rounding. Both
    /// are passed to Money.FromMilli.
    /// </summary>
    public string TotalText => _lastPreview is null
        ? "—"
        : MoneyText.FormatWholeDinars(Money.FromMilli(_lastPreview.CashTotalMinor));

    /// <summary>المستحقّ نقدًا كما حسبه محرّك التسعير.</summary>
    [ObservableProperty]
    private long _cashDueMinor;

    public string PreRoundingText => _lastPreview is null
        ? "—"
        : MoneyText.FormatWholeDinars(Money.FromMilli(_lastPreview.Totals.TotalMinor));

    /// <summary>
    /// Cash total minus the pre-rounding total, always shown with a leading plus. For example, a
    /// total of 1,250 with a cash total of 1,500 shows "+" followed by the formatted 250.
    /// </summary>
    public string RoundingText => _lastPreview is null
        ? "—"
        : "+" + MoneyText.FormatWholeDinars(Money.FromMilli(
            _lastPreview.CashTotalMinor - _lastPreview.Totals.TotalMinor));

    public string RoundingStepText => _lastPreview is null
        ? string.Empty
        : "لأعلى، بخطوة " + MoneyText.FormatWholeDinars(Money.FromMilli(_lastPreview.CashRoundingStepMinor));

    /// <summary>
    /// False with no preview, or when the cash rounding left the total unchanged.
    /// </summary>
    public bool HasRounding => _lastPreview is not null
        && _lastPreview.CashTotalMinor != _lastPreview.Totals.TotalMinor;

    /// <summary>رأسُ البيع: اسم الزبون ورصيدُ حسابه.</summary>
    public string CustomerHeaderAr
    {
        // Rebuilt whenever Customer changes, through the NotifyPropertyChangedFor attributes on
        // that field.
        get
        {
            var customer = Customer;
            return customer is null
                ? "بلا زبون"
                : $"{customer.FullName} · {CustomerBalanceText.For(customer.BalanceMinor)}";
        }
    }

    /// <summary>لافتةُ حساسيّة الزبون المختار، أو فارغة.</summary>
    public string AllergyWarningAr
    {
        get
        {
            var customer = Customer;
            // Only a non-empty allergy note produces the banner; a null or empty note leaves it
            // blank.
            return customer is { AllergiesNote.Length: > 0 } found
                ? "حساسيّة هذا الزبون: " + found.AllergiesNote
                : string.Empty;
        }
    }

    /// <summary>زبونٌ معروضٌ لغير المعرّف الجديد لا يبقى.</summary>
    partial void OnCustomerIdChanged(Guid? value)
    {
        // AttachCustomerAsync sets CustomerId before loading the listing, so a listing for the
        // previous customer is dropped here before the new one arrives. A listing whose id already
        // matches is kept.
        if (Customer is { } current && current.CustomerId != value)
        {
            Customer = null;
        }
    }

    /// <summary>يختار زبونًا للفاتورة؛ يُعاد <see langword="null"/> عند الإلغاء.</summary>
    public Func<Guid?, Task<CustomerPick?>>? CustomerPrompt { get; set; }

    /// <summary>
    /// The current id goes to the prompt. After attaching, the basket is repriced and the save
    /// restarted, because the customer is part of both the preview draft and the saved payload.
    /// </summary>
    public async Task ChooseCustomerAsync(CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (CustomerPrompt is null)
        {
            StatusMessageAr = "اختيار العميل غير متاح على هذا الجهاز.";
            return;
        }

        var picked = await CustomerPrompt(CustomerId).ConfigureAwait(true);
        if (picked is null)
        {
            return;
        }

        await AttachCustomerAsync(picked.CustomerId, cancellationToken).ConfigureAwait(true);
        await AfterMutationAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>يُرفق الزبونَ بالمسوَّدة فحسب؛ تسعيرُ الفاتورة المعتادُ يليه على المستدعي.</summary>
    private async Task AttachCustomerAsync(Guid? customerId, CancellationToken cancellationToken)
    {
        CustomerId = customerId;
        if (customerId is not { } id)
        {
            Customer = null;
            return;
        }

        try
        {
            // On a read failure CustomerId stays set while Customer is null, so the draft still
            // carries the id even though no balance is shown. Cancellation is not caught and
            // propagates.
            Customer = await _customers.ReadAsync(id, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Customer = null;
            StatusMessageAr = "تعذّرت قراءة حساب الزبون، فلا يظهر دينه هنا.";
        }
    }

    /// <summary>
    /// يضيف الصنف الممسوح بالـGTIN ثم بالباركود، ويحفظ على السطر رقمَ الدفعة وتاريخ الصلاحية المقروءين من رمز GS1.
    /// </summary>
    public async Task HandleScanAsync(ScannedCode code, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        if (RefuseWhilePoisoned())
        {
            return;
        }

        // The GTIN lookup comes first and falls back to the raw barcode when it finds nothing. A
        // code with no GTIN is looked up by raw barcode only.
        var item = code.Gtin is { } gtin
            ? await _catalogue.FindByGtinAsync(gtin, cancellationToken).ConfigureAwait(true)
              ?? await _catalogue.FindByBarcodeAsync(code.Raw, cancellationToken).ConfigureAwait(true)
            : await _catalogue.FindByBarcodeAsync(code.Raw, cancellationToken).ConfigureAwait(true);

        if (item is null)
        {
            StatusMessageAr = "الباركود " + code.Raw + " غير معروف. ابحث بالاسم (F2) أو أضف الصنف.";
            return;
        }

        // May return an existing line whose quantity grows by one. The lot and expiry below then
        // overwrite what an earlier scan stored on it.
        var line = AddOrIncrement(item, 1);
        // Lot and expiry are kept only when a GTIN was parsed. RepriceAsync later compares them
        // with the allocated batch.
        if (code.Gtin is not null && !string.IsNullOrEmpty(code.Lot))
        {
            line.ScannedLot = code.Lot;
        }

        if (code.Gtin is not null && !string.IsNullOrEmpty(code.ExpiryDate))
        {
            line.ScannedExpiry = code.ExpiryDate;
        }

        StatusMessageAr = string.Empty;
        await AfterMutationAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task AddItemAsync(Guid itemId, long qtyBase, CancellationToken cancellationToken = default)
    {
        // Checked before the poison test, so a quantity below 1 throws even on a poisoned basket.
        ArgumentOutOfRangeException.ThrowIfLessThan(qtyBase, 1L);
        if (RefuseWhilePoisoned())
        {
            return;
        }

        var item = await _catalogue.ReadAsync(itemId, cancellationToken).ConfigureAwait(true);
        if (item is null)
        {
            StatusMessageAr = "الصنف غير موجود.";
            return;
        }

        AddOrIncrement(item, qtyBase);
        StatusMessageAr = string.Empty;
        // يتعلّم من الاسم الذي بُحث به حين اختير منه هذا الصنف.
        await LearnFromChoiceAsync(itemId, cancellationToken).ConfigureAwait(true);
        await AfterMutationAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Plain search: unlike SearchRankedAsync, it leaves the warnings and the remembered search
    /// text untouched.
    /// </summary>
    public Task<IReadOnlyList<ItemCard>> SearchAsync(string query, CancellationToken cancellationToken = default) =>
        _catalogue.SearchAsync(query, SearchLimit, cancellationToken);

    /// <summary>يفتح نافذة البحث بالاسم ويعطيها دالّة البحث المرتَّب؛ يُعاد الصنف المختار أو <see langword="null"/>.</summary>
    public Func<Func<string, Task<ItemSearchOutcome>>, Task<Guid?>>? ItemSearchPrompt { get; set; }

    public async Task SearchByNameAsync(CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (ItemSearchPrompt is null)
        {
            StatusMessageAr = "البحث بالاسم غير متاح على هذا الجهاز.";
            return;
        }

        // Each query typed in the dialog goes through SearchRankedAsync, which refreshes the
        // warnings and remembers the text. The picked item is added with quantity 1, and that add
        // records the last text as its name.
        var picked = await ItemSearchPrompt(query => SearchRankedAsync(query, cancellationToken)).ConfigureAwait(true);
        if (picked is not { } itemId)
        {
            return;
        }

        await AddItemAsync(itemId, 1, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>بحثٌ مرتَّب يحفظ النصّ للتعلّم ويعرض تنبيهات LASA.</summary>
    public async Task<ItemSearchOutcome> SearchRankedAsync(string query, CancellationToken cancellationToken = default)
    {
        // The text is remembered only after the search returns, so a failed search leaves the
        // earlier text in place.
        var outcome = await _catalogue.SearchRankedAsync(query, SearchLimit, cancellationToken).ConfigureAwait(true);
        _lastSearchText = query;
        LasaWarningAr = outcome.Lasa.Ambiguity;
        DidYouMeanAr = outcome.Lasa.DidYouMean;
        SoundAlikeNoticeAr = outcome.Lasa.SoundAlike;
        return outcome;
    }

    /// <summary>يعالج النصّ المكتوب أو الممسوح في خانة المسح ثم يفرغها.</summary>
    public async Task SubmitScanTextAsync(CancellationToken cancellationToken = default)
    {
        // Whitespace-only input is ignored. The box is emptied before handling, so a scan that is
        // not found still leaves it clear.
        var raw = ScanText.Trim();
        if (raw.Length == 0)
        {
            return;
        }

        ScanText = string.Empty;
        await HandleScanAsync(Gs1Parser.Parse(raw), cancellationToken).ConfigureAwait(true);
    }

    public Task RemoveSelectedLineAsync(CancellationToken cancellationToken = default)
    {
        // A poisoned basket or no selection returns a completed task, with no repricing and no
        // save.
        if (RefuseWhilePoisoned() || SelectedLine is not { } line)
        {
            return Task.CompletedTask;
        }

        Lines.Remove(line);
        SelectedLine = null;
        return AfterMutationAsync(cancellationToken);
    }

    public Task ChangeSelectedQuantityAsync(long delta, CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned() || SelectedLine is not { } line)
        {
            return Task.CompletedTask;
        }

        // إنقاصُ الكمّيّة يُسقط خصم السطر المعتمَد؛ انظر DropApprovedDiscountOnReduction.
        var newQty = checked(line.QtyBase + delta);
        if (newQty < 1)
        {
            Lines.Remove(line);
            SelectedLine = null;
        }
        else
        {
            // Must run before the assignment, because it compares the new quantity with the line's
            // current one.
            DropApprovedDiscountOnReduction(line, newQty);
            line.QtyBase = newQty;
        }

        return AfterMutationAsync(cancellationToken);
    }

    /// <summary>يطلب كمّيّةً جديدة للسطر المختار؛ يُعاد <see langword="null"/> عند الإلغاء.</summary>
    public Func<PosBasketLine, Task<long?>>? QuantityPrompt { get; set; }

    /// <summary>
    /// يضع كمّيّة السطر المختار بالرقم. الصفر يحذف السطر، والسالب يُرفض، وإنقاصُ الكمّيّة يُسقط خصم السطر المعتمَد.
    /// </summary>
    public async Task EditSelectedQuantityAsync(CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (SelectedLine is not { } line)
        {
            StatusMessageAr = "اختر سطرًا من السلة أولًا.";
            return;
        }

        if (QuantityPrompt is null)
        {
            StatusMessageAr = "تعديل الكمية بالرقم غير متاح على هذا الجهاز.";
            return;
        }

        // A null result means the seller cancelled, and nothing changes.
        if (await QuantityPrompt(line).ConfigureAwait(true) is not { } requested)
        {
            return;
        }

        if (requested < 0)
        {
            StatusMessageAr = "الكمية لا تكون سالبة. لإرجاع بضاعة استعمل مرتجع المبيعات (F9).";
            return;
        }

        // Zero removes the line outright, the same as reducing below 1 with the step buttons.
        if (requested == 0)
        {
            Lines.Remove(line);
            SelectedLine = null;
        }
        else
        {
            // Only a strictly smaller quantity drops the discount. For example, 5 to 4 with a
            // discount clears it, while 5 to 5 or 5 to 6 keeps it.
            DropApprovedDiscountOnReduction(line, requested);
            line.QtyBase = requested;
        }

        await AfterMutationAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>يفتح نموذج خصم السطر؛ يُعاد <see langword="null"/> عند الإلغاء.</summary>
    public Func<PosBasketLine, Task<ApprovedLineDiscount?>>? LineDiscountPrompt { get; set; }

    public async Task DiscountSelectedLineAsync(CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (SelectedLine is not { } line)
        {
            StatusMessageAr = "اختر سطرًا من السلة أولًا.";
            return;
        }

        if (LineDiscountPrompt is null)
        {
            StatusMessageAr = "خصم السطر غير متاح على هذا الجهاز.";
            return;
        }

        var discount = await LineDiscountPrompt(line).ConfigureAwait(true);
        if (discount is null)
        {
            return;
        }

        // Only the approved amount is stored on the line; the preview draft and the saved payload
        // carry it from there.
        line.LineDiscountMinor = discount.AmountMinor;
        await AfterMutationAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// إنقاصُ الكمّيّة تحت خصمٍ معتمَد يُسقط الخصم، فيلزم طلبُه واعتمادُه من جديد إن كان ما يزال مطلوبًا.
    /// </summary>
    private void DropApprovedDiscountOnReduction(PosBasketLine line, long newQtyBase)
    {
        // Returns early when the quantity does not shrink or no discount is set. Otherwise it
        // zeroes the discount and tells the seller to request it again.
        if (newQtyBase >= line.QtyBase || line.LineDiscountMinor == 0)
        {
            return;
        }

        line.LineDiscountMinor = 0;
        StatusMessageAr = "قلّلتَ الكمّيّة، فسقط خصم السطر المعتمَد. أعِد طلبه (F4) إن كان ما يزال مطلوبًا.";
    }

    /// <summary>
    /// يضع قيمة خصم الفاتورة بلا اعتماد، فيُمحى معتمِدُ الخصم السابق. الطريقة المعتمَدة
    /// هي <see cref="DiscountInvoiceAsync"/>.
    /// </summary>
    public Task ApplyInvoiceDiscountAsync(long discountMinor, CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return Task.CompletedTask;
        }

        // Clearing the approver means the stored amount no longer counts as approved in the draft
        // or the commit.
        InvoiceDiscountMinor = discountMinor;
        InvoiceDiscountApprovedByUserId = null;
        return AfterMutationAsync(cancellationToken);
    }

    /// <summary>يفتح نموذج خصم الفاتورة مهيّأً بالخصم القائم؛ يُعاد <see langword="null"/> عند الإلغاء.</summary>
    public Func<long, Task<ApprovedInvoiceDiscount?>>? InvoiceDiscountPrompt { get; set; }

    /// <summary>
    /// من اعتمد خصم الفاتورة القائم، أو <c>null</c> حين لا يوجد خصمٌ معتمَد. يُحفظ في المسوَّدة ويُستعاد منها.
    /// </summary>
    public Guid? InvoiceDiscountApprovedByUserId { get; private set; }

    public async Task DiscountInvoiceAsync(CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (InvoiceDiscountPrompt is null)
        {
            StatusMessageAr = "خصم الفاتورة غير متاح على هذا الجهاز.";
            return;
        }

        // The prompt opens on the current amount. Cancelling keeps both the amount and its
        // approver unchanged.
        var discount = await InvoiceDiscountPrompt(InvoiceDiscountMinor).ConfigureAwait(true);
        if (discount is null)
        {
            return;
        }

        InvoiceDiscountMinor = discount.AmountMinor;
        // The approver travels into the saved payload and the commit draft alongside the amount.
        InvoiceDiscountApprovedByUserId = discount.ApprovedByUserId;
        await AfterMutationAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>يطلب موافقةً وسبب تغيير الدفعة لسطر الصنف المختار.</summary>
    public Func<PosBasketLine, Task<Guid?>>? BatchOverridePrompt { get; set; }

    public async Task OverrideBatchForSelectedLineAsync(CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (BatchOverridePrompt is null || SelectedLine is not { } line)
        {
            return;
        }

        var batchId = await BatchOverridePrompt(line).ConfigureAwait(true);
        if (batchId is null)
        {
            return;
        }

        // AddOrIncrement never merges into a line with a forced batch, so later scans of the same
        // item start a separate line.
        line.ForcedBatchId = batchId;
        await AfterMutationAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// يعيد احتساب إجمالي الفاتورة عبر محرّك التسعير. لا تحسب الواجهة السعر بنفسها، وتُهمَل
    /// نتيجةٌ وصلت بعد تعديلٍ أحدث للسلّة.
    /// </summary>
    public async Task RepriceAsync(CancellationToken cancellationToken = default)
    {
        // Captured before any await so that a newer mutation made meanwhile can be detected once
        // the preview returns.
        var version = _basketVersion;
        var draft = BuildDraftForPreview();
        // An empty basket skips the service and zeroes every figure and warning. TotalMinor
        // becomes 0 here, not null.
        if (draft.Lines.Count == 0)
        {
            _lastPreview = null;
            TotalMinor = 0;
            // These computed properties read _lastPreview, which raises no notifications of its
            // own, so each one is raised explicitly.
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(PreRoundingText));
            OnPropertyChanged(nameof(RoundingText));
            OnPropertyChanged(nameof(RoundingStepText));
            OnPropertyChanged(nameof(HasRounding));
            CashDueMinor = 0;
            HasShortage = false;
            ReceiptWarningAr = null;
            BelowCostWarningAr = string.Empty;
            ClinicalCoverageAr = string.Empty;
            return;
        }

        DryRunTotals preview;
        try
        {
            // Only FractionalMoneyInputException is handled here; any other failure propagates to
            // the caller of RepriceAsync.
            preview = await _preview.PreviewAsync(draft, cancellationToken).ConfigureAwait(true);
        }
        catch (FractionalMoneyInputException exception)
        {
            // مبلغٌ بكسرٍ غير مقبول لا يُسعَّر بصمت؛ يُعرض سببه في سطر الحالة.
            if (version == _basketVersion)
            {
                // Null marks pricing that could not be done, unlike 0 for an empty basket. With no
                // preview, CompleteSaleCoreAsync stops before payment.
                TotalMinor = null;
                CashDueMinor = 0;
                StatusMessageAr = exception.ArabicMessage;
                _lastPreview = null;
            }

            return;
        }

        // A stale result is dropped without touching any state; the newer mutation runs its own
        // reprice.
        if (version != _basketVersion)
        {
            return;
        }

        _lastPreview = preview;
        TotalMinor = preview.Totals.TotalMinor;
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(PreRoundingText));
        OnPropertyChanged(nameof(RoundingText));
        OnPropertyChanged(nameof(RoundingStepText));
        OnPropertyChanged(nameof(HasRounding));
        CashDueMinor = preview.CashDueMinor;
        HasShortage = preview.IsComplete == false;

        // طابقْ أسطر المعاينة بأسطر السلّة بالترتيب — كلاهما بالترتيب ذاته.
        for (var i = 0; i < preview.Lines.Count && i < Lines.Count; i++)
        {
            var previewed = preview.Lines[i];
            Lines[i].PreviewGrossMilli = previewed.GrossAmountMilli;
            // The first allocated part is taken as the batch the system will pick; with no parts
            // there is nothing to compare.
            var suggestedBatch = previewed.Allocation.Parts.Count > 0 ? previewed.Allocation.Parts[0].BatchNo : null;

            // موضع الصنف على الرفّ من أوّل دفعةٍ مخصَّصة.
            Lines[i].PickLocationAr = previewed.Allocation.Parts.Count > 0
                && previewed.Allocation.Parts[0].LocationCode is { Length: > 0 } location
                    ? location
                    : null;

            // A mismatch is reported only when both the scanned lot and the suggested batch are
            // non-empty and differ by ordinal comparison.
            var scannedMismatch = Lines[i].ScannedLot is { Length: > 0 } scanned
                && suggestedBatch is { Length: > 0 } suggested
                && !string.Equals(scanned, suggested, StringComparison.Ordinal)
                    ? $"العلبة التي مسحتها من دفعة {scanned} بينما النظام سيخصم من {suggested}."
                    : null;
            // التنبيهات تظهر معًا: تنبيهٌ لا يحجب آخر.
            Lines[i].BatchWarningAr = JoinWarnings(
                JoinWarnings(ClinicalTextAr(previewed), ExpiryMismatchTextAr(Lines[i], previewed)),
                JoinWarnings(scannedMismatch, JoinWarnings(NearExpiryTextAr(previewed.NearExpiry), BelowCostTextAr(previewed))));
        }

        // These three banners are informational; none of them blocks completing the sale.
        ReceiptWarningAr = DescribeUnprintableReceipt(preview);
        BelowCostWarningAr = preview.IsBelowCost ? "تنبيه: بهذا الخصم تُباع الفاتورة تحت الكلفة." : string.Empty;
        ClinicalCoverageAr = DescribeClinicalCoverage(preview.Clinical);
    }

    /// <summary>خلاصةُ الفحص الإكلينيكيّ للأصناف: عددُ المراقَب وما يحتاج وصفة، أو فارغة إن لم يُفحص شيء.</summary>
    private static string DescribeClinicalCoverage(ClinicalScreening screening)
    {
        // A null screening or one with zero items screened gives an empty banner.
        if (screening is not { ItemsScreened: > 0 } found)
        {
            return string.Empty;
        }

        // Four cases. For example, Controlled 2 with NeedPrescription 0 reports only the
        // controlled count, while both at 0 uses the "neither" text.
        var counts = found.Controlled == 0 && found.NeedPrescription == 0
            ? "لا مراقَب ولا ما يحتاج وصفة"
            : found.Controlled == 0
                ? $"{found.NeedPrescription} يحتاج وصفة"
                : found.NeedPrescription == 0
                    ? $"{found.Controlled} مراقَب"
                    : $"{found.Controlled} مراقَب · {found.NeedPrescription} يحتاج وصفة";

        // Invariant formatting keeps the digits independent of the current culture.
        return FormattableString.Invariant($"فُحص {found.ItemsScreened} من {found.ItemsScreened} صنفًا: {counts}. {ScreeningCaveatAr}");
    }

    /// <summary>قيدُ الفحص: «لا» تعني «لم يُوسم»، لا انتفاء الخاصّة.</summary>
    public const string ScreeningCaveatAr = "الفحص من وسم بطاقة الصنف — وما لم يُوسم يُقرأ «لا».";

    /// <summary>تنبيه قرب انتهاء صلاحية الدفعة المخصَّصة، أو <see langword="null"/>.</summary>
    private static string? NearExpiryTextAr(NearExpiryWarning? warning)
    {
        // A DaysAway of 0 gives the expires-today text, any other warning gives a day count
        // formatted invariantly, and null gives no warning.
        return warning switch
        {
            { DaysAway: 0 } soon => $"صلاحية الدفعة {soon.BatchNo} تنتهي اليوم ({soon.ExpiryDate}).",
            { } soon => $"صلاحية الدفعة {soon.BatchNo} تنتهي خلال {soon.DaysAway.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"يوم ({soon.ExpiryDate}).",
            _ => null,
        };
    }

    private static string? BelowCostTextAr(DryRunLine previewed) =>
        previewed.IsBelowCost ? "هذا السطر يُباع الآن تحت الكلفة." : null;

    private static string? ClinicalTextAr(DryRunLine previewed) =>
        (previewed.IsControlled, previewed.RequiresPrescription) switch
        {
            (true, true) => "دواء مراقَب، ويحتاج وصفة.",
            (true, false) => "دواء مراقَب.",
            (false, true) => "يحتاج وصفة طبيب.",
            _ => null,
        };

    /// <summary>
    /// تنبيهٌ حين يختلف تاريخ الصلاحية الممسوح من العلبة عن تاريخ الدفعة التي سيخصم منها النظام.
    /// </summary>
    private static string? ExpiryMismatchTextAr(PosBasketLine line, DryRunLine previewed)
    {
        // Needs both a scanned expiry and at least one allocation part. The dates are compared as
        // raw strings, ordinally.
        if (line.ScannedExpiry is not { Length: > 0 } scanned || previewed.Allocation.Parts.Count == 0)
        {
            return null;
        }

        var actual = previewed.Allocation.Parts[0].ExpiryDate;
        return actual.Length > 0 && !string.Equals(scanned, actual, StringComparison.Ordinal)
            ? $"تاريخُ العلبة {scanned} بينما دفعةُ النظام تنتهي {actual}."
            : null;
    }

    /// <summary>يضمّ تنبيهين بمسافة، متجاوزًا الغائب منهما.</summary>
    private static string? JoinWarnings(string? first, string? second) =>
        first is null ? second : second is null ? first : first + " " + second;

    /// <summary>
    /// تنبيهٌ حين لا تتطابق الأرقام التي ستُطبع على الإيصال مع الإجمالي المحسوب، وإلا <see langword="null"/>.
    /// </summary>
    private static string? DescribeUnprintableReceipt(DryRunTotals preview)
    {
        // Hands every line gross, the subtotal, the combined line and invoice discounts (checked
        // addition), the rounding adjustment and the total to
        // ReceiptArithmetic.PrintedFiguresAgree. A warning appears only when they disagree.
        var lineTotals = preview.Lines.Select(l => Money.FromMilli(l.GrossAmountMilli)).ToArray();
        var printable = ReceiptArithmetic.PrintedFiguresAgree(
            lineTotals,
            Money.FromMilli(preview.Totals.SubtotalMinor),
            Money.FromMilli(checked(preview.Totals.LineDiscountsMinor + preview.Totals.InvoiceDiscountMinor)),
            Money.FromMilli(preview.Totals.RoundingAdjustmentMinor),
            Money.FromMilli(preview.Totals.TotalMinor));

        return printable
            ? null
            : "هذه الفاتورة ستُحتسب بالكامل لكن لا يمكن طباعة إيصالها: الأرقام المطبوعة لا تتطابق. " +
              "أبلغ المالك (إعداد الخانات العشرية للعملة) قبل استلام النقود.";
    }

    /// <summary>
    /// يزيد كمّيّة أوّل سطرٍ لنفس الصنف بلا دفعةٍ مفروضة، أو يضيف سطرًا جديدًا، ويجعله السطر المختار.
    /// </summary>
    private PosBasketLine AddOrIncrement(ItemCard item, long qtyBase)
    {
        // Merges into the first line for the same item that has no forced batch. Lines with a
        // forced batch are passed over, so added quantity never lands under an overridden batch.
        foreach (var existing in Lines)
        {
            if (existing.ItemId != item.ItemId)
            {
                continue;
            }

            if (existing.ForcedBatchId is null)
            {
                // Checked addition throws on overflow instead of wrapping the quantity.
                existing.QtyBase = checked(existing.QtyBase + qtyBase);
                SelectedLine = existing;
                return existing;
            }
        }

        // Reached when no mergeable line exists; the new line goes to the end and becomes the
        // selection.
        var line = new PosBasketLine(item, qtyBase);
        Lines.Add(line);
        SelectedLine = line;
        return line;
    }

    /// <summary>الحدُّ الأعلى لعدد نتائج البحث المعروضة.</summary>
    public const int SearchLimit = 20;

    private async Task AfterMutationAsync(CancellationToken cancellationToken)
    {
        // Bump first so any in-flight preview becomes stale, then reprice, then restart the save.
        // The draft is written only after DraftSaveDebounce of quiet following the last change.
        _basketVersion++;
        await RepriceAsync(cancellationToken).ConfigureAwait(true);
        RestartDraftSaveDebounce();
    }

    /// <summary>تعذَّر الاحتساب تعذُّرًا نظاميًّا؛ السلّة لم تعد موضوعَ ثقة حتى تعاد قراءةُ المسوَّدة.</summary>
    public void MarkPoisoned()
    {
        // لا تُكتب نسخةٌ من سلّةٍ معطّلة.
        CancelPendingDraftSave();
        IsPoisoned = true;
        StatusMessageAr = "تعذّر إكمال هذه الفاتورة بأمان. اضغط [استعادة] لإعادة تحميل آخر نسخة محفوظة، أو [إلغاء].";
    }

    /// <summary>
    /// حفظٌ متزامن للمسوَّدة الجارية عند الخروج الطارئ وحده، بمهلة <see cref="CrashSaveBudget"/>.
    /// لا يكتب سلّةً معطّلة؛ تبقى آخر نسخةٍ سليمة إن وُجدت.
    /// </summary>
    public DraftRescue SaveDraftBlockingForCrashOnly()
    {
        // Nothing is saved after Dispose or for an empty basket.
        if (_disposed || Lines.Count == 0)
        {
            return DraftRescue.NothingInFlight;
        }

        CancelPendingDraftSave();
        if (IsPoisoned)
        {
            // No write happens for a poisoned basket. The result only says whether an earlier
            // clean row under DraftId still exists.
            return _ownsAnActiveDraftRow ? DraftRescue.LastCleanCopyKept : DraftRescue.NothingInFlight;
        }

        Guid ownerId;
        try
        {
            // An InvalidOperationException from this call is treated as no signed-in user, so
            // nothing is saved.
            ownerId = _session.RequireActingAppUserId();
        }
        catch (InvalidOperationException)
        {
            // لا مستخدمَ مسجَّلٌ تُنسب إليه المسوَّدة.
            return DraftRescue.NothingInFlight;
        }

        // تجري الكتابة على خيطٍ من المجمّع وتُنتظر هنا حتى تنتهي أو تنقضي المهلة.
        var payload = new SaleDraftPayload(
            BuildPayloadLines(), InvoiceDiscountMinor, CustomerId, InvoiceDiscountApprovedByUserId).ToJson();
        var draftId = DraftId;
        var customerId = CustomerId;
        var lineCount = Lines.Count;
        try
        {
            using (var budget = new CancellationTokenSource(CrashSaveBudget))
            {
                // SaveAsync runs on a pool thread while this thread blocks on GetResult. If the
                // budget token fires after CrashSaveBudget, the resulting exception is reported as
                // Failed.
                Task.Run(() => _drafts.SaveAsync(
                    draftId, ownerId, customerId, SaleDraftState.Draft, string.Empty,
                    payload, lineCount, budget.Token))
                    .GetAwaiter().GetResult();
            }

            // The row now belongs to this basket, so a later reset or empty save will delete it.
            _ownsAnActiveDraftRow = true;
            return DraftRescue.Saved;
        }
        catch (Exception)
        {
            return DraftRescue.Failed;
        }
    }

    /// <summary>
    /// يكوّن فاتورة الإتمام بالدفعات والتسويات، بعد التحقّق من ورديّةٍ مفتوحة للكاشير؛ يُعاد
    /// <see langword="null"/> مع رسالةٍ إن تعذّر.
    /// </summary>
    public async Task<SaleDraft?> BuildCommitDraftAsync(
        IReadOnlyList<SaleDraftPayment> payments,
        IReadOnlyList<SaleShortageAdjustment> adjustments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(adjustments);
        // A poisoned or empty basket gets a status message and null.
        if (IsPoisoned)
        {
            StatusMessageAr = "الفاتورة معطّلة ولا يمكن إتمامها. اضغط [استعادة] أو [إلغاء].";
            return null;
        }

        if (Lines.Count == 0)
        {
            StatusMessageAr = "الفاتورة فارغة.";
            return null;
        }

        var actingUserId = _session.RequireActingAppUserId();
        // With no open cash session for the acting user, the session's cached CashSessionId is
        // cleared and the commit is refused.
        if (await _cashSessions.FindOpenAsync(actingUserId, cancellationToken).ConfigureAwait(true) is not { } cashSessionId)
        {
            _session.CashSessionId = null;
            StatusMessageAr = "لا توجد ورديّة مفتوحة. افتح الورديّة قبل إتمام البيع.";
            return null;
        }

        // The found session id is cached on the shared session before the draft that carries it is
        // built.
        _session.CashSessionId = cashSessionId;
        return new SaleDraft(
            actingUserId,
            cashSessionId,
            CustomerId,
            PrescriptionId,
            BuildDraftLines(),
            payments,
            InvoiceDiscountMinor,
            adjustments,
            string.Empty,
            InvoiceDiscountApprovedByUserId);
    }

    /// <summary>يُتمّ البيع مرّةً واحدة في كلّ وقت؛ ضغطةٌ ثانية أثناء الإتمام لا تفعل شيئًا.</summary>
    [RelayCommand]
    private async Task CompleteSaleAsync()
    {
        // Only the caller that flips the gate from 0 to 1 proceeds; any concurrent press returns
        // at once.
        if (Interlocked.CompareExchange(ref _commitGate, 1, 0) != 0)
        {
            return;
        }

        OnPropertyChanged(nameof(IsCommitting));
        try
        {
            await CompleteSaleCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            // Reset in finally, so a failed commit does not leave the button locked.
            Interlocked.Exchange(ref _commitGate, 0);
            OnPropertyChanged(nameof(IsCommitting));
        }
    }

    private async Task CompleteSaleCoreAsync()
    {
        // The commit path runs with no cancellation.
        var cancellationToken = CancellationToken.None;
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (Lines.Count == 0)
        {
            StatusMessageAr = "الفاتورة فارغة.";
            return;
        }

        // A fresh reprice guarantees that payment sees current totals. If it yields no preview,
        // for example on a fractional amount, the commit stops here.
        await RepriceAsync(cancellationToken).ConfigureAwait(true);
        if (_lastPreview is not { } preview)
        {
            return;
        }

        IReadOnlyList<SaleShortageAdjustment> adjustments = Array.Empty<SaleShortageAdjustment>();
        if (HasShortage)
        {
            if (ShortagePrompt is not { } shortagePrompt)
            {
                StatusMessageAr = "توجد أصناف ناقصة ولا يمكن توقيع الفرق من هذه الشاشة. راجع الفاتورة.";
                return;
            }

            // Only lines with nothing allocated get a nearest live batch, which the shortage
            // prompt receives alongside the lines.
            var liveBatches = await ResolveLiveBatchesAsync(preview, cancellationToken).ConfigureAwait(true);
            var signed = await shortagePrompt(preview.Lines, liveBatches).ConfigureAwait(true);
            if (signed is null)
            {
                // Cancelling the shortage sign-off or the payment leaves the basket as it is.
                return;
            }

            adjustments = signed;
        }

        if (PaymentPrompt is not { } paymentPrompt)
        {
            StatusMessageAr = "شاشة الدفع غير متاحة، فلا يمكن إتمام البيع.";
            return;
        }

        var payments = await paymentPrompt(preview).ConfigureAwait(true);
        if (payments is null)
        {
            return;
        }

        // Cancelled before committing so the debounced save cannot rewrite the draft row during or
        // after the commit.
        CancelPendingDraftSave();
        var draft = await BuildCommitDraftAsync(payments, adjustments, cancellationToken).ConfigureAwait(true);
        if (draft is null)
        {
            return;
        }

        var outcome = await _completion.CompleteAsync(draft, DraftId, cancellationToken).ConfigureAwait(true);
        if (!outcome.Committed)
        {
            StatusMessageAr = outcome.MessageAr;
            return;
        }

        // المسوَّدة صارت فاتورة؛ لا تُحذف نسختها كأنّها ملغاة.
        _ownsAnActiveDraftRow = false;
        await StartNewInvoiceAsync(cancellationToken).ConfigureAwait(true);
        // Set after StartNewInvoiceAsync, because ResetBasket inside it clears the status line.
        StatusMessageAr = outcome.MessageAr;
        OnPropertyChanged(nameof(LastSaleId));
    }

    [RelayCommand]
    private async Task ReprintLastReceiptAsync(CancellationToken cancellationToken)
    {
        if (_completion.LastSaleId is not { } saleId)
        {
            StatusMessageAr = "لا توجد فاتورة سابقة لإعادة طباعتها على هذا الجهاز.";
            return;
        }

        // Throws if no acting user is signed in. A false return from the reprint is shown as a
        // sale that could not be found.
        var userId = _session.RequireActingAppUserId();
        var printed = await _completion.ReprintAsync(saleId, userId, cancellationToken).ConfigureAwait(true);
        StatusMessageAr = printed ? "أُرسلت الفاتورة إلى الطابعة." : "تعذّر العثور على الفاتورة الأخيرة لإعادة طباعتها.";
    }

    /// <summary>أقرب دفعةٍ حيّة لكلّ صنفٍ ناقصٍ لم يُخصَّص له شيء.</summary>
    private async Task<IReadOnlyDictionary<Guid, Guid>> ResolveLiveBatchesAsync(DryRunTotals preview, CancellationToken cancellationToken)
    {
        var found = new Dictionary<Guid, Guid>();
        foreach (var line in preview.Lines)
        {
            // Skips lines that are complete, lines that have any allocated part, and item ids
            // already looked up, so each item is queried once. Items with no live batch are left
            // out of the map.
            if (line.Allocation.IsComplete || line.Allocation.Parts.Count > 0 || found.ContainsKey(line.ItemId))
            {
                continue;
            }

            if (await _liveBatches.FindNearestLiveBatchAsync(line.ItemId, cancellationToken).ConfigureAwait(true) is { } batchId)
            {
                found[line.ItemId] = batchId;
            }
        }

        return found;
    }

    public void Dispose()
    {
        // Repeat calls do nothing. Disposing unsubscribes from the cashier swap and cancels the
        // pending save, but leaves any stored draft row in place.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _session.CashierSwapped -= OnCashierSwapped;
        CancelPendingDraftSave();
    }

    private bool RefuseWhilePoisoned()
    {
        if (!IsPoisoned)
        {
            return false;
        }

        // Writes the status message as a side effect, so every refused action explains itself.
        StatusMessageAr = "الفاتورة معطّلة — اضغط [استعادة] أو [إلغاء].";
        return true;
    }

    /// <summary>
    /// Draft used only for previewing: Guid.Empty stands for a missing user and the cash session,
    /// with no payments or adjustments. The commit draft is built separately in
    /// BuildCommitDraftAsync.
    /// </summary>
    private SaleDraft BuildDraftForPreview() => new(
        _session.User?.AppUserId ?? Guid.Empty,
        Guid.Empty,
        CustomerId,
        PrescriptionId,
        BuildDraftLines(),
        Array.Empty<SaleDraftPayment>(),
        InvoiceDiscountMinor,
        Array.Empty<SaleShortageAdjustment>(),
        string.Empty,
        null);

    private List<SaleDraftLine> BuildDraftLines()
    {
        var lines = new List<SaleDraftLine>(Lines.Count);
        foreach (var line in Lines)
        {
            lines.Add(new SaleDraftLine(line.ItemId, line.QtyBase, line.LineDiscountMinor, line.ForcedBatchId));
        }

        return lines;
    }

    /// <summary>
    /// Unlike BuildDraftLines, it keeps ScannedLot, so a restored line can still warn about a lot
    /// mismatch.
    /// </summary>
    private List<SaleDraftPayloadLine> BuildPayloadLines()
    {
        var lines = new List<SaleDraftPayloadLine>(Lines.Count);
        foreach (var line in Lines)
        {
            lines.Add(new SaleDraftPayloadLine(line.ItemId, line.QtyBase, line.LineDiscountMinor, line.ForcedBatchId, line.ScannedLot));
        }

        return lines;
    }

    [ObservableProperty]
    private string _clinicalCoverageAr = string.Empty;

    [ObservableProperty]
    private string _belowCostWarningAr = string.Empty;

    [ObservableProperty]
    private long _invoiceDiscountMinor;

    /// <summary>تنبيهٌ يظهر ولا يُعطّل الفاتورة.</summary>
    [ObservableProperty]
    private string? _receiptWarningAr;

    // ---------- مسوَّدات: تعليق واسترجاع ----------

    /// <summary>
    /// يحفظ المسوَّدة الجارية بحالتها وتسميتها. لا يكتب سلّةً معطّلة، ويحذف نسخة سلّةٍ أُفرغت.
    /// </summary>
    public async Task SaveDraftAsync(
        SaleDraftState state = SaleDraftState.Draft,
        string label = "",
        CancellationToken cancellationToken = default)
    {
        // Any pending debounced save is dropped first, since this call writes the current state
        // itself.
        ArgumentNullException.ThrowIfNull(label);
        CancelPendingDraftSave();
        if (IsPoisoned)
        {
            return;
        }

        if (Lines.Count == 0)
        {
            // An emptied basket deletes only a row it owns; a held row is never owned and is left
            // alone.
            if (_ownsAnActiveDraftRow)
            {
                await _drafts.DeleteAsync(DraftId, cancellationToken).ConfigureAwait(true);
                _ownsAnActiveDraftRow = false;
            }

            return;
        }

        // Throws if no acting user is signed in. The debounced caller catches that and shows a
        // status message.
        var ownerId = _session.RequireActingAppUserId();
        var payload = new SaleDraftPayload(BuildPayloadLines(), InvoiceDiscountMinor, CustomerId, InvoiceDiscountApprovedByUserId);
        await _drafts.SaveAsync(DraftId, ownerId, CustomerId, state, label, payload.ToJson(), Lines.Count, cancellationToken)
            .ConfigureAwait(true);
        // Only a Draft-state save claims the row. A Held save leaves the flag false, so the
        // StartNewInvoiceAsync that follows keeps the held row.
        _ownsAnActiveDraftRow = state == SaleDraftState.Draft;
    }

    /// <summary>تسمية التعليق (مَن/رقم الطاولة)؛ يُعاد <c>null</c> عند الإلغاء.</summary>
    public Func<Task<string?>>? HoldLabelPrompt { get; set; }

    /// <summary>اختيار فاتورةٍ معلّقة لاستعادتها. يعاد <c>null</c> عند الإلغاء.</summary>
    public Func<IReadOnlyList<SaleDraftSummary>, Task<Guid?>>? HeldInvoicePrompt { get; set; }

    /// <summary>يفتح شاشة مرتجع المبيعات.</summary>
    public Func<Task>? SaleReturnPrompt { get; set; }

    public async Task ShowSaleReturnAsync()
    {
        if (SaleReturnPrompt is not { } prompt)
        {
            StatusMessageAr = "مرتجع المبيعات غير متاح على هذا الجهاز.";
            return;
        }

        await prompt().ConfigureAwait(true);
    }

    public async Task HoldInvoiceAsync(CancellationToken cancellationToken = default)
    {
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (Lines.Count == 0)
        {
            StatusMessageAr = "لا توجد فاتورة لتعليقها.";
            return;
        }

        if (HoldLabelPrompt is not { } prompt)
        {
            StatusMessageAr = "تعليق الفاتورة غير متاح على هذا الجهاز.";
            return;
        }

        // Null cancels; an empty label is accepted and the invoice is held unnamed.
        var label = await prompt().ConfigureAwait(true);
        if (label is null)
        {
            return;
        }

        await HoldAsync(label, cancellationToken).ConfigureAwait(true);
        StatusMessageAr = "عُلّقت الفاتورة. اضغط F8 لاسترجاعها.";
    }

    /// <summary>يعلّق الفاتورة تحت تسميةٍ (مَن/رقم الطاولة) ويبدأ فاتورةً جديدة.</summary>
    public async Task HoldAsync(string label, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(label);
        if (RefuseWhilePoisoned())
        {
            return;
        }

        if (Lines.Count == 0)
        {
            StatusMessageAr = "لا توجد فاتورة لتعليقها.";
            return;
        }

        // The held save leaves the flag false, so StartNewInvoiceAsync keeps the held row and
        // switches the basket to a new DraftId.
        await SaveDraftAsync(SaleDraftState.Held, label, cancellationToken).ConfigureAwait(true);
        await StartNewInvoiceAsync(cancellationToken).ConfigureAwait(true);
    }

    public Task<IReadOnlyList<SaleDraftSummary>> ListHeldAsync(CancellationToken cancellationToken = default) =>
        _drafts.ListHeldAsync(cancellationToken);

    /// <summary>
    /// يسترجع مسوّدةً محفوظة إلى سلّةٍ فارغة أو فوق مسوّدتها نفسها. مسوّدةُ كاشيرٍ آخر تُنقل إلى
    /// مفتاحٍ جديد باسم الكاشير الحاليّ وتُحذف نسختها القديمة.
    /// </summary>
    public async Task RestoreAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        // Restoring is allowed into an empty basket, or over the same draft id, which is how
        // RecallLastSavedAsync recovers a poisoned basket.
        if (Lines.Count > 0 && draftId != DraftId)
        {
            StatusMessageAr = "علّق الفاتورة الحالية (F7) أو ألغِها قبل استعادة فاتورة أخرى.";
            return;
        }

        var stored = await _drafts.ReadAsync(draftId, cancellationToken).ConfigureAwait(true);
        if (stored is null)
        {
            StatusMessageAr = "الفاتورة المحفوظة لم تعد موجودة.";
            return;
        }

        var actingUserId = _session.RequireActingAppUserId();
        // The payload is parsed before the basket is cleared, so a parse failure leaves the
        // current basket untouched.
        var payload = SaleDraftPayload.FromJson(stored.PayloadJson);

        CancelPendingDraftSave();
        // The notice of the hold (or of any earlier step) no longer describes the basket shown.
        StatusMessageAr = string.Empty;
        Lines.Clear();
        SelectedLine = null;
        // Items that can no longer be read are skipped with a status message, and the remaining
        // lines are still restored.
        foreach (var line in payload.Lines)
        {
            var item = await _catalogue.ReadAsync(line.ItemId, cancellationToken).ConfigureAwait(true);
            if (item is null)
            {
                StatusMessageAr = "تعذّر استعادة أحد الأصناف — رُبّما حُذف. راجع الفاتورة قبل الإتمام.";
                continue;
            }

            Lines.Add(new PosBasketLine(item, line.QtyBase)
            {
                LineDiscountMinor = line.LineDiscountMinor,
                ForcedBatchId = line.ForcedBatchId,
                ScannedLot = line.ScannedLot,
            });
        }

        InvoiceDiscountMinor = payload.InvoiceDiscountMinor;
        InvoiceDiscountApprovedByUserId = payload.InvoiceDiscountApprovedByUserId;
        await AttachCustomerAsync(payload.CustomerId, cancellationToken).ConfigureAwait(true);
        // Restoring clears the poison. The version bump makes any preview still in flight stale.
        IsPoisoned = false;
        _basketVersion++;

        // Another cashier's row is deleted and the basket moves to a new key. It is not owned
        // until the save below writes it.
        if (stored.AppUserId != actingUserId)
        {
            await _drafts.DeleteAsync(draftId, cancellationToken).ConfigureAwait(true);
            DraftId = Ids.NewId();
            _ownsAnActiveDraftRow = false;
        }
        else
        {
            DraftId = draftId;
            // النسخة المحفوظة تحت هذا المفتاح صارت للسلّة الجارية، فتُحذف عند إلغائها.
            _ownsAnActiveDraftRow = true;
        }

        // Reprice first, then save as Draft. If no line could be restored, that save deletes an
        // owned row instead of writing one.
        await RepriceAsync(cancellationToken).ConfigureAwait(true);
        await SaveDraftAsync(SaleDraftState.Draft, string.Empty, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>يفتح درج النقد بلا بيع بعد الموافقة، ويُبلغ بالنتيجة.</summary>
    public async Task OpenDrawerWithoutSaleAsync()
    {
        if (OpenDrawerPrompt is not { } prompt)
        {
            StatusMessageAr = "فتح الدرج من هذه الشاشة غير متاح على هذا الجهاز.";
            return;
        }

        try
        {
            // The prompt both approves and opens; any failure other than cancellation becomes a
            // status message.
            StatusMessageAr = await prompt().ConfigureAwait(true)
                ? "فُتح الدرج وسُجّلت العملية."
                : "لم تُقبل الموافقة، فلم يُفتح الدرج.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusMessageAr = "تعذّر فتح الدرج من البرنامج. افتحه بالمفتاح وأبلغ المالك.";
        }
    }

    public async Task RecallLastSavedAsync(CancellationToken cancellationToken = default)
    {
        // سلّةٌ معطّلة تُعاد من آخر نسخةٍ محفوظة لها.
        if (IsPoisoned)
        {
            // The basket is non-empty here, but RestoreAsync accepts it because the key is its own
            // DraftId.
            await RestoreAsync(DraftId, cancellationToken).ConfigureAwait(true);
            return;
        }

        if (Lines.Count > 0)
        {
            StatusMessageAr = "علّق الفاتورة الحالية أو ألغِها (Esc) قبل استعادة فاتورة أخرى.";
            return;
        }

        var userId = _session.RequireActingAppUserId();
        // This user's own active draft wins; held invoices are offered only when there is none.
        var last = await _drafts.FindActiveForAsync(userId, cancellationToken).ConfigureAwait(true);
        if (last is not null)
        {
            await RestoreAsync(last.DraftId, cancellationToken).ConfigureAwait(true);
            return;
        }

        // لا فاتورة نشطة محفوظة — تُعرَض المعلّقة للاختيار.
        if (HeldInvoicePrompt is not { } pickOne)
        {
            StatusMessageAr = "لا توجد فاتورة محفوظة لاستعادتها.";
            return;
        }

        var held = await _drafts.ListHeldAsync(cancellationToken).ConfigureAwait(true);
        if (held.Count == 0)
        {
            StatusMessageAr = "لا توجد فاتورة محفوظة لاستعادتها.";
            return;
        }

        if (await pickOne(held).ConfigureAwait(true) is { } picked)
        {
            await RestoreAsync(picked, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// يبدأ فاتورةً جديدة نظيفة بعد حذف النسخة المؤقّتة للفاتورة الجارية إن وُجدت؛ فشلُ الحذف
    /// يُبلَّغ ولا يمنع التصفير.
    /// </summary>
    public async Task StartNewInvoiceAsync(CancellationToken cancellationToken = default)
    {
        // Only a failed delete is reported, and the reset still happens. Cancellation propagates
        // before the reset.
        string? failureAr = null;
        try
        {
            await DropParkedDraftAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failureAr = "تعذّر حذف النسخة المؤقّتة للفاتورة الملغاة. قد لا تُحفظ الفاتورة التالية.";
        }

        ResetBasket();
        if (failureAr is not null)
        {
            // Set after ResetBasket, which clears the status line.
            StatusMessageAr = failureAr;
        }

        await RepriceAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>يحذف النسخة المؤقّتة للفاتورة الجارية إن كانت محفوظة.</summary>
    private Task DropParkedDraftAsync(CancellationToken cancellationToken)
    {
        CancelPendingDraftSave();
        if (!_ownsAnActiveDraftRow)
        {
            return Task.CompletedTask;
        }

        // The flag is cleared before the delete, so it stays false even if the delete fails.
        _ownsAnActiveDraftRow = false;
        return _drafts.DeleteAsync(DraftId, cancellationToken);
    }

    /// <summary>
    /// Resetting does not delete the stored row. Callers that must delete it call
    /// DropParkedDraftAsync first, while DraftId still holds the old key. Clearing CustomerId also
    /// drops Customer through OnCustomerIdChanged.
    /// </summary>
    private void ResetBasket()
    {
        CancelPendingDraftSave();
        Lines.Clear();
        SelectedLine = null;
        PrescriptionId = null;
        InvoiceDiscountMinor = 0;
        InvoiceDiscountApprovedByUserId = null;
        CustomerId = null;
        IsPoisoned = false;
        HasShortage = false;
        ReceiptWarningAr = null;
        BelowCostWarningAr = string.Empty;
        ClinicalCoverageAr = string.Empty;
        StatusMessageAr = string.Empty;
        DraftId = Ids.NewId();
        _ownsAnActiveDraftRow = false;
        _basketVersion++;
        _lastPreview = null;
    }

    private void OnCashierSwapped(object? sender, SignedInUser whoCameBack)
    {
        // المسوَّدة للكاشير الذي كتبها: تُحذف نسختها المؤقّتة وتُصفَّر السلّة لمن حضر.
        DropParkedDraftQuietlyAsync();
        // The drop is not awaited. It reaches DeleteAsync with the old DraftId synchronously,
        // before ResetBasket replaces the key.
        ResetBasket();
    }

    private async Task DropParkedDraftQuietlyAsync()
    {
        try
        {
            // Every failure is swallowed here, so a failed delete never stops the reset.
            await DropParkedDraftAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // إعادةُ ضبط السلّة لشخصٍ جديد هي الأمر الأهم وقت التبديل.
        }
    }

    private void RestartDraftSaveDebounce()
    {
        CancelPendingDraftSave();
        // Each change replaces the earlier timer, so only the last change within DraftSaveDebounce
        // leads to a write.
        _pendingDraftSave = _scheduleSave(DraftSaveDebounce, OnDraftSaveDue);
    }

    private void CancelPendingDraftSave()
    {
        _pendingDraftSave?.Dispose();
        _pendingDraftSave = null;
    }

    private void OnDraftSaveDue()
    {
        // The handle is cleared first, since the timer has already fired and there is nothing left
        // to cancel.
        _pendingDraftSave = null;
        // Fire-and-forget; SaveDraftQuietlyAsync reports its own failures.
        _ = SaveDraftQuietlyAsync();
    }

    /// <summary>حفظٌ مؤجَّل لا يُنتظر؛ يُبلَّغ فشله في سطر الحالة.</summary>
    private async Task SaveDraftQuietlyAsync()
    {
        try
        {
            // Saves with the default Draft state and an empty label. Cancellation is not caught
            // here.
            await SaveDraftAsync().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            StatusMessageAr = "تعذّر حفظ نسخة الفاتورة المؤقّتة. الفاتورة سليمة على الشاشة، لكن لن تُستعاد بعد انقطاع الكهرباء.";
        }
    }
}

using System.Collections.Concurrent;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Settings;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.Theme;
using AlsaNor.Hardware.Printing;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// «الإعدادات» — الطابعة (الاسم، العرض، فتح الدرج) وجهاز المسح (مفتاح الإنهاء) والرقم السرّي.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private const string PaperWidthKey = "printer.paper_width_mm";
    private const string PrinterNameKey = "printer.name";
    private const string DrawerOnPrintKey = "printer.open_drawer_on_print";
    private const string ScannerSuffixKey = "scanner.suffix_key";

    // عتبات التنبيهات (P2) — أرقام تلتقطها مرّةً عند فتح الشاشة كلّ تحليلٍ وشاشة.
    private const string NearExpiryKey = "sale.near_expiry_warn_days";
    private const string DayCutoffKey = "business.day_cutoff_minutes";
    private const string PriceJumpKey = "import.price_jump_warn_percent";
    private const string MarginKey = "pricing.default_margin_percent";

    // المظهر — المُلتقَط مرّةً عند الفتح له أيضًا: تغيّره لا يُمسك النافذة المفتوحة،
    // وسيحسمه المحرّك بنفسه لاحقًا باللحظة من وقت الوصل نفسه.
    private const string ThemeKey = "ui.theme";

    // سقف الخصم على السطر (P3) والفاتورة — إعدادان ثابتان بلا مسارٍ جديدٍ: يُقطَعان
    // عند الإقفال بمنارة الحسم ويُطبَّقان عليهما. الفارغ معنى «بلا حدّ».
    private const string DiscountCeilingKey = "sale.max_discount_percent";
    private const string InvoiceDiscountCeilingKey = "sale.max_invoice_discount_percent";

    private readonly ISettingsGateway _gateway;
    private readonly PosSession _session;
    private readonly PermissionChecker _permissions;
    private readonly ILogger<SettingsViewModel> _logger;

    public SettingsViewModel(
        ISettingsGateway gateway,
        PosSession session,
        PermissionChecker permissions,
        ILogger<SettingsViewModel> logger)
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

    /// <summary>الخيارات — عرض ورق الحراريّة مقاسًا بالمليمتر.</summary>
    public static readonly int[] PaperWidths = { 58, 80 };

    /// <summary>
    /// «جديد» — المظهر القاتم من الوصل الحراريّ نفسه (F013 — بماسح المنتجات حسمتها الشاشة
    /// لحظة البيع بتفضيل الواجهة المحليّ على اسم الجهاز).
    /// </summary>
    [ObservableProperty]
    private bool _useDarkTheme;

    /// <summary>
    /// الرسالة تحت زرّ الحفظ: ليُعاد فتح النوافذ الحيّة،
    /// لا ما يرسمه محرّك التصميم المُقاصّ.
    /// </summary>
    public const string ThemeNoteAr =
        "يتغيّر المظهر فور الحفظ.";

    [ObservableProperty]
    private string _themeMessageAr = string.Empty;

    /// <summary>
    /// نوع الماسح وما يحتاجه: بعضُ الأجهزة لا يُرسل مفتاح الإنهاء فيتجمّع الباركود
    /// في الخانة ولا يعمل بيع المسح إطلاقًا.
    /// </summary>
    public static readonly ScannerSuffixChoice[] ScannerSuffixes =
    {
        new("Enter", "Enter — الافتراضيّ"),
        new("Tab", "Tab"),
        new("Space", "مسافة"),
    };

    /// <summary>نصّ الملاحظة تحت العرض — يقول للصيدليّ ماذا سيفعل تغييرُه فعلاً.</summary>
    public string PrinterWidthNoteAr =>
        string.Create(CultureInfo.InvariantCulture, $"الطابعة الحالية تطبع بعرض {_gateway.PrinterDotsPerLine} نقطة. تغيير العرض يسري بعد إعادة تشغيل البرنامج.");

    /// <summary>
    /// اختصار تشغيل الجولة التعريفيّة — الحدث بدل ربطٍ مباشرٍ بالنافذة: النموذج لا يعرف
    /// شاشته، ومن ينصت (التطبيق) يستعمل نافذةً واحدةً مشتركةً.
    /// </summary>
    public event EventHandler? TourRequested;

    /// <summary>
    /// The view model only raises the event; whoever listens decides which window runs the tour.
    /// </summary>
    [RelayCommand]
    private void StartTour() => TourRequested?.Invoke(this, EventArgs.Empty);

    // معلومات الرأس — حقولٌ حرّةٌ بإرادة الصيدليّ: بعضها يطبع على كلّ وصلٍ (F006 — الهاتف
    // وسطر الشكر)، والباقي للواجهة فحسب.
    [ObservableProperty]
    private string _pharmacyNameAr = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    [ObservableProperty]
    private string _footerThanks = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    // --- حقول التفضيلات وجوابها (ملاحظة/خطأ لكلٍّ من القسمين: خطأ التفضيلات لا يحجب الرقم السرّي)

    [ObservableProperty]
    private string _printerNameAr = string.Empty;

    [ObservableProperty]
    private int _paperWidthMm = 80;

    [ObservableProperty]
    private bool _openDrawerOnPrint = true;

    [ObservableProperty]
    private string _scannerSuffix = ScannerSuffixes[0].Code;

    /// <summary>
    /// العتبات كنصوصٍ تحت محرّري النصّ — الفارغ معناه «القيمة الافتراضيّة الظاهرة
    /// فوق الحقل» لا صفر: الصفر قرارٌ هو «بلا تنبيه» أصلاً.
    /// </summary>
    [ObservableProperty]
    private string _nearExpiryWarnDays = string.Empty;

    [ObservableProperty]
    private string _dayCutoffMinutes = string.Empty;

    [ObservableProperty]
    private string _priceJumpWarnPercent = string.Empty;

    [ObservableProperty]
    private string _defaultMarginPercent = string.Empty;

    /// <summary>
    /// النسبةُ القصوى للخصم على السطر مقاسةً من سعره (P3): «0» = «بلا حدّ» — ضماناً لسلوك
    /// النشر القائم على كلّ وصلٍ كانت بيعته تُقبل.
    /// </summary>
    [ObservableProperty]
    private string _maxLineDiscountPercent = string.Empty;

    /// <summary>النسبة القصوى للخصم على إجمالي الفاتورة: «0» = «بلا حدّ».</summary>
    [ObservableProperty]
    private string _maxInvoiceDiscountPercent = string.Empty;

    /// <summary>المصروف الكبير الذي يطلب موافقة المالك — بالدينار الصحيح.</summary>
    [ObservableProperty]
    private string _largeExpenseDinars = string.Empty;

    /// <summary>
    /// القطع رقمٌ فوق رقمٍ لا رقمٌ على عدٍّ: الحساب الحتميّ نفسه (P0-3) يعمل على
    /// المعطى، والعدّ داخل الدورة لا يُقبل: يجب أن يعرف الحساب بلديغة كم يوصل خفضه
    /// قبل أن يُعرَض حتّى.
    /// </summary>
    [ObservableProperty]
    private string _stockCountShortageUnits = string.Empty;

    [ObservableProperty]
    private string _priceCutPercent = string.Empty;

    /// <summary>«جديد» — مسار نسخةٍ ثانية.</summary>
    [ObservableProperty]
    private string _secondaryBackupPath = string.Empty;

    [ObservableProperty]
    private string _identityMessageAr = string.Empty;

    [ObservableProperty]
    private string _printerMessageAr = string.Empty;

    // --- الرقم السرّي

    [ObservableProperty]
    private string _currentPin = string.Empty;

    [ObservableProperty]
    private string _newPin = string.Empty;

    [ObservableProperty]
    private string _confirmPin = string.Empty;

    [ObservableProperty]
    private string _pinMessageAr = string.Empty;

    [ObservableProperty]
    private string _thresholdMessageAr = string.Empty;

    [ObservableProperty]
    private string _approvalMessageAr = string.Empty;

    [ObservableProperty]
    private string _backupMessageAr = string.Empty;

    /// <summary>
    /// يعرض المالك هويّته واتصال طابعته — «الصلاحيات» للصلاحيّة.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // جدار الحماية متقدّمةٌ (P0-4): لا يُفتح زماناً لغير المالك.
        if (await RequireOwnerAsync(m => IdentityMessageAr = m).ConfigureAwait(true) is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            PharmacyIdentity identity = await _gateway.ReadIdentityAsync(cancellationToken).ConfigureAwait(true);
            PharmacyNameAr = identity.PharmacyNameAr;
            Phone = identity.Phone;
            Address = identity.Address;
            FooterThanks = identity.FooterThanks;

            IReadOnlyDictionary<string, string> settings = await _gateway.ReadSettingsAsync(cancellationToken).ConfigureAwait(true);
            PrinterNameAr = settings.TryGetValue(PrinterNameKey, out string? printerName) ? printerName : string.Empty;
            // Only a stored width that parses with no sign or spaces and appears in PaperWidths is
            // used; anything else falls back to 80.
            PaperWidthMm = settings.TryGetValue(PaperWidthKey, out string? paper)
                           && int.TryParse(paper, NumberStyles.None, CultureInfo.InvariantCulture, out int mm)
                           && Array.IndexOf(PaperWidths, mm) >= 0
                ? mm
                : 80;

            // افتراضيّ «مفعَّل» حين الغياب وحين القيمة غير المعروفة — أهمّ اختبارٍ على
            // عتادٍ حقيقيّ أن يدفع البيع النقدي درجه عن غير قصد (القرار الشفّاف).
            OpenDrawerOnPrint = !settings.TryGetValue(DrawerOnPrintKey, out string? drawer)
                                || !string.Equals(drawer, "false", StringComparison.OrdinalIgnoreCase);

            // الإنهاء مُعلَّمٌ بوصفٍ مقروء لا برمزه: الماسح الذي يُرسل Tab مثلًا كان
            // سيُسجَّل غريبًا وليس «مسافة» — صياغةٌ أدقّ من الرمز الخام.
            ScannerSuffix = settings.TryGetValue(ScannerSuffixKey, out string? suffix)
                            && Array.Exists(ScannerSuffixes, c => string.Equals(c.Code, suffix, StringComparison.OrdinalIgnoreCase))
                ? ScannerSuffixes.First(c => string.Equals(c.Code, suffix, StringComparison.OrdinalIgnoreCase)).Code
                : ScannerSuffixes[0].Code;

            // العتبات: النصوصُ كما هي في الكيان — التصحيحُ لذائقةٍ وحقنُ الطباعة
            // للسياسة، فخزنُ النصّ الخام أصدقُ من اجترارٍ مُصحَّفٍ لا يعود للكيان.
            NearExpiryWarnDays = settings.TryGetValue(NearExpiryKey, out string? nearExpiry) ? nearExpiry : string.Empty;
            // A missing price-jump key shows "100" and a missing margin key shows "25", while
            // near-expiry and day-cutoff show empty, which SaveThresholdsAsync then rejects until
            // a number is entered.
            PriceJumpWarnPercent = settings.TryGetValue(PriceJumpKey, out string? priceJump) ? priceJump : "100";
            DefaultMarginPercent = settings.TryGetValue(MarginKey, out string? margin) ? margin : "25";
            DayCutoffMinutes = settings.TryGetValue(DayCutoffKey, out string? dayCutoff) ? dayCutoff : string.Empty;

            // الفارغ/الخاطئ ولغة الصفر-لا-حدّ واحدٌ في الحالتين: الشاشة تُظهر رقماً
            // دائماً ولا تُجبر الفارغ شيئًا.
            int lineCeiling = LineDiscountPolicy.ParseCeilingPercent(settings.GetValueOrDefault(DiscountCeilingKey));
            // A parsed ceiling of 0 is shown as an empty field, so the screen and
            // SaveThresholdsAsync agree that empty and 0 both mean "no limit".
            MaxLineDiscountPercent = lineCeiling == 0 ? string.Empty : lineCeiling.ToString(CultureInfo.InvariantCulture);
            int invoiceCeiling = InvoiceDiscountPolicy.ParseCeilingPercent(settings.GetValueOrDefault(InvoiceDiscountCeilingKey));
            MaxInvoiceDiscountPercent = invoiceCeiling == 0 ? string.Empty : invoiceCeiling.ToString(CultureInfo.InvariantCulture);
            // The amount is stored in thousandths and shown in whole dinars by integer division,
            // so a stored 12500 shows as 12; saving it back then writes 12000.
            LargeExpenseDinars = settings.TryGetValue("approval.large_expense_amount", out string? largeExpense)
                                 && long.TryParse(largeExpense, NumberStyles.None, CultureInfo.InvariantCulture, out long largeExpenseMilli)
                ? (largeExpenseMilli / 1000L).ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            // Approval values show the stored number in its canonical form, or an empty field when
            // missing or not a non-negative whole number; an empty field then fails validation on
            // save.
            StockCountShortageUnits = StoredNumberOrEmpty(settings, "approval.stock_count_shortage_units");
            PriceCutPercent = StoredNumberOrEmpty(settings, "approval.price_cut_percent");
            SecondaryBackupPath = settings.TryGetValue("backup.secondary_path", out string? secondary) ? secondary : string.Empty;

            // هكذا لا مسار «غير معروف» مرئيٍّ للصيدليّ: الناقص والفاسد والـauto كلّ واحدٍ منها
            // يظهر عاديًّا هبوطٌ إلى الفاتح الذي هو سلوك هذا البرنامج منذ أوّله. «auto» كانت
            // ستُحفظ لو صدف أن تولّى المالك الحفظ: سلوكٌ لا يملكه المالك ولا يصفه.
            UseDarkTheme = CareThemeSetting.Parse(settings.GetValueOrDefault(ThemeKey))
                           is CareThemeMode.Dark;
            // Messages are cleared only after a full read succeeds, so a failed reload leaves the
            // earlier status lines beside the read error.
            IdentityMessageAr = string.Empty;
            PrinterMessageAr = string.Empty;
            ThemeMessageAr = string.Empty;
            ThresholdMessageAr = string.Empty;
            ApprovalMessageAr = string.Empty;
            BackupMessageAr = string.Empty;
            // PrinterWidthNoteAr is computed from the gateway, not stored, so its change must be
            // raised by hand after a reload.
            OnPropertyChanged(nameof(PrinterWidthNoteAr));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«الإعدادات» could not be read");
            IdentityMessageAr = "تعذّر قراءة الإعدادات.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// يحفظ الهويّات الأربع مرّةً واحدةً. تحقّقها الرسائل العربيّة نفسها قبل الكتابة.
    /// </summary>
    [RelayCommand]
    public async Task SaveIdentityAsync(CancellationToken cancellationToken = default)
    {
        // جدار الحماية متقدّمةٌ (P0-4): لا يُفتح زماناً لغير المالك.
        if (await RequireOwnerAsync(m => IdentityMessageAr = m).ConfigureAwait(true) is not { } actingUser)
        {
            return;
        }

        // Validation runs before IsBusy is set and before any write, so a rejected identity leaves
        // the stored one as it was.
        var identity = new PharmacyIdentity(PharmacyNameAr, Phone, Address, FooterThanks);
        string? complaint = identity.ValidateAr();
        if (complaint is not null)
        {
            IdentityMessageAr = complaint;
            return;
        }

        IsBusy = true;
        try
        {
            await _gateway.SaveIdentityAsync(identity, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);

            // جديد (مُوحَّد بملاحظة المراجعتين): السطر الفارغ لا ينكتب فتقول الرسالة ما يحدث
            // كما هو لا ما يُظنّ أنّه حدث.
            IdentityMessageAr = string.IsNullOrWhiteSpace(FooterThanks)
                ? "حُفظت هوية الصيدلية. لن تُطبع سطر شكر على الوصل."
                : "حُفظت هوية الصيدلية. تظهر على الوصل التالي.";
        }
        catch (UnauthorizedAccessException)
        {
            IdentityMessageAr = "الإعدادات للمالك فقط.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«هوية الصيدلية» could not be saved");
            IdentityMessageAr = "تعذّر حفظ هوية الصيدلية.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// F013 — يحفظ المظهر وحده كعمليّةٍ معزولة: لا الطابعة ولا الماسح ولا الهوّيّات
    /// الأربع تُلمس. حفظُ «التفضيلات» كلّها كان سيفعل كلّ هذا ويقول المالك «تعذّر حفظ
    /// التفضيلات» معرِّضًا لذلك إعداداتٍ هو لا يكاد يراها تحت <c>device.*</c>.
    /// </summary>
    [RelayCommand]
    public async Task SaveThemeAsync(CancellationToken cancellationToken = default)
    {
        // جدار الحماية متقدّمةٌ (P0-4): لا يُفتح زماناً لغير المالك.
        if (await RequireOwnerAsync(m => ThemeMessageAr = m).ConfigureAwait(true) is not { } actingUser)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var pairs = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [ThemeKey] = CareThemeSetting.ToSettingValue(UseDarkTheme ? CareThemeMode.Dark : CareThemeMode.Light),
            };
            await _gateway.SaveSettingsAsync(pairs, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);
            ThemeMessageAr = "حُفظ المظهر. يتغيّر المظهر فور الحفظ.";
        }
        catch (UnauthorizedAccessException)
        {
            ThemeMessageAr = "الإعدادات للمالك فقط.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«المظهر» could not be saved");
            ThemeMessageAr = "تعذّر حفظ المظهر.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>يحفظ اسم الطابعة الثابت وعرض الورق وخيار فتح الدرج وإنهاء رمز الباركود.</summary>
    [RelayCommand]
    public async Task SavePrinterAsync(CancellationToken cancellationToken = default)
    {
        // جدار الحماية متقدّمةٌ (P0-4): لا يُفتح زماناً لغير المالك.
        if (await RequireOwnerAsync(m => PrinterMessageAr = m).ConfigureAwait(true) is not { } actingUser)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The printer name is trimmed before saving; the other three values come from fixed
            // choices and are written as they are.
            var pairs = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [PaperWidthKey] = PaperWidthMm.ToString(CultureInfo.InvariantCulture),
                [PrinterNameKey] = PrinterNameAr.Trim(),
                [DrawerOnPrintKey] = OpenDrawerOnPrint ? "true" : "false",
                [ScannerSuffixKey] = ScannerSuffix,
            };
            await _gateway.SaveSettingsAsync(pairs, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);

            PrinterMessageAr = "حُفظت الإعدادات. فتح الدرج يسري من البيعة القادمة، وعرضُ الورق ومفتاحُ إنهاء المسح بعد إعادة تشغيل البرنامج.";
        }
        catch (UnauthorizedAccessException)
        {
            PrinterMessageAr = "الإعدادات للمالك فقط.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«إعدادات الطابعة» could not be saved");
            PrinterMessageAr = "تعذّر حفظ إعدادات الطابعة.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>يرسل سطر اختبار إلى الطابعة — الفشل مسموعٌ بنصّ جهاز الطباعة نفسه.</summary>
    [RelayCommand]
    public async Task TestPrintAsync(CancellationToken cancellationToken = default)
    {
        // جدار الحماية متقدّمةٌ (P0-4): لا يُفتح زماناً لغير المالك.
        if (await RequireOwnerAsync(m => PrinterMessageAr = m).ConfigureAwait(true) is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _gateway.TestPrintAsync(cancellationToken).ConfigureAwait(true);
            PrinterMessageAr = "أُرسل الاختبار إلى الطابعة.";
        }
        catch (PrinterNotConfiguredException ex)
        {
            PrinterMessageAr = ex.ArabicMessage;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The test print failed");
            PrinterMessageAr = "فشل الاختبار. تأكّد من توصيل الطابعة وتشغيلها ووجود ورق فيها.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>يغيّر الرقم السرّي بعد التحقّق من الرقم الحالي. لا يسجل خروجاً ولا يعيد توثيقاً.</summary>
    [RelayCommand]
    public async Task ChangePinAsync(CancellationToken cancellationToken = default)
    {
        // Changing one's own PIN needs only a signed-in user, not ManageSettings, so this path
        // skips RequireOwnerAsync.
        SignedInUser? actingUser = _session.User;
        if (actingUser is null)
        {
            PinMessageAr = "سجّل الدخول أولاً.";
            return;
        }

        // المُفرد جديدٌ وبه وحده (ملاحظة A4). الشكلُ نفسه عند إنشاء الحساب والعمليّات،
        // وسابعَ المُعرِّفات ما كان ليكسره. حالُ كلّ من خالفةٍ أبسطُ هكذا: الجواب واحدٌ
        // على المتوهّج الحرّ وعلى اعتراض محرّك الترامي.
        if (string.IsNullOrEmpty(CurrentPin))
        {
            PinMessageAr = "أدخل الرمز الحالي.";
            return;
        }

        // The confirmation is compared first, so a mistyped confirmation is reported before any
        // rule about the PIN's shape.
        if (!string.Equals(NewPin, ConfirmPin, StringComparison.Ordinal))
        {
            PinMessageAr = "الرمز الجديد وتأكيده غير متطابقين.";
            return;
        }

        string? complaint = ShapeComplaintFor(NewPin);
        if (complaint is not null)
        {
            PinMessageAr = complaint;
            return;
        }

        // The comparison with the current PIN comes after the shape check and before any gateway
        // call, so an unchanged PIN never reaches the store.
        if (string.Equals(NewPin, CurrentPin, StringComparison.Ordinal))
        {
            PinMessageAr = "الرمز الجديد نفس الحالي.";
            return;
        }

        IsBusy = true;
        try
        {
            // The current PIN is verified by the gateway before the new one is set; a failed check
            // shows the gateway's own message and changes nothing.
            PinVerifyResult verify = await _gateway.VerifyPinAsync(actingUser.AppUserId, CurrentPin, cancellationToken).ConfigureAwait(true);
            if (verify.Outcome is not PinVerifyOutcome.Ok)
            {
                PinMessageAr = verify.MessageAr;
                return;
            }

            // The user is both target and actor, so the change is recorded as made by the user
            // themself.
            await _gateway.SetPinAsync(actingUser.AppUserId, NewPin, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);

            // All three PIN fields are cleared only after a successful change; on failure they
            // stay filled for another try.
            CurrentPin = string.Empty;
            NewPin = string.Empty;
            ConfirmPin = string.Empty;
            PinMessageAr = "تم تغيير الرمز السري.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the user name is logged, never the PIN text.
            _logger.LogError(ex, "The PIN change failed for {UserName}", actingUser.Username);
            PinMessageAr = "تعذّر تغيير الرمز السري.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// حفظُ العتبات كلّها دفعةً واحدةً: تنبيها مدّة الصلاحيّة وطفرة السعر والهامش و
    /// بدايةُ اليوم المحاسبيّ ومدوّر التقريب والسقفان (سطر وفاتورة). كلُّ حقلٍ يتحقّق
    /// على حدوده قبل الكتابة: القيمة الخاطئة لا تُحفظ نصف.
    /// </summary>
    [RelayCommand]
    public async Task SaveThresholdsAsync(CancellationToken cancellationToken = default)
    {
        // جدار الحماية متقدّمةٌ (P0-4): لا يُفتح زماناً لغير المالك.
        if (await RequireOwnerAsync(m => ThresholdMessageAr = m).ConfigureAwait(true) is not { } actingUser)
        {
            return;
        }

        // The fields are checked in order and the first bad one stops the save, so the six
        // threshold keys are written together or not at all.
        if (!TryParseBounded(NearExpiryWarnDays, 0, 3650, out string nearExpiryNormalised))
        {
            ThresholdMessageAr = "تنبيه قرب الانتهاء: عدد أيام من ٠ إلى ٣٦٥٠.";
            return;
        }

        if (!TryParseBounded(DayCutoffMinutes, 0, 1439, out string dayCutoffNormalised))
        {
            ThresholdMessageAr = "بداية اليوم المحاسبي: دقائق من ٠ إلى ١٤٣٩.";
            return;
        }

        if (!TryParseBounded(PriceJumpWarnPercent, 0, 10_000, out string priceJumpNormalised))
        {
            ThresholdMessageAr = "تنبيه قفزة السعر: نسبة مئوية من ٠ إلى ١٠٠٠٠ (٠ = إيقاف التنبيه).";
            return;
        }

        if (!TryParseBounded(DefaultMarginPercent, 0, 900, out string marginNormalised))
        {
            ThresholdMessageAr = "الهامش الثابت: نسبة مئوية من ٠ إلى ٩٠٠.";
            return;
        }

        // الفارغ معناه «بلا حدّ» وليس شيئًا آخر: المحرّر يُظهر الخزن الفعليّ من فتح
        // التحليلات، ففارغٌ كان سيُقرأ افتراضيًّا والمالك يظنّه مفعَّلًا.
        string maxLineNormalised = "0";
        // Trim is applied before the emptiness test, so a field holding only spaces also means "no
        // limit".
        if (MaxLineDiscountPercent.Trim().Length > 0 &&
            !TryParseBounded(MaxLineDiscountPercent, 0, 100, out maxLineNormalised))
        {
            ThresholdMessageAr = "أقصى خصم على السطر: نسبة مئوية من ٠ إلى ١٠٠ (اتركه فارغًا لبلا حدّ).";
            return;
        }

        string maxInvoiceNormalised = "0";
        if (MaxInvoiceDiscountPercent.Trim().Length > 0 &&
            !TryParseBounded(MaxInvoiceDiscountPercent, 0, 100, out maxInvoiceNormalised))
        {
            ThresholdMessageAr = "أقصى خصم على الفاتورة: نسبة مئوية من ٠ إلى ١٠٠ (اتركه فارغًا لبلا حدّ).";
            return;
        }

        IsBusy = true;
        try
        {
            var pairs = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [NearExpiryKey] = nearExpiryNormalised,
                [DayCutoffKey] = dayCutoffNormalised,
                [PriceJumpKey] = priceJumpNormalised,
                [MarginKey] = marginNormalised,
                [DiscountCeilingKey] = maxLineNormalised,
                [InvoiceDiscountCeilingKey] = maxInvoiceNormalised,
            };
            await _gateway.SaveSettingsAsync(pairs, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);

            ThresholdMessageAr = "حُفظت العتبات. التنبيه ينبّه ولا يمنع البيع.";
        }
        catch (UnauthorizedAccessException)
        {
            ThresholdMessageAr = "الإعدادات للمالك فقط.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«إعدادات العتبات» could not be saved");
            ThresholdMessageAr = "تعذّر حفظ العتبات.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// يحفظ مصفوفة موافقات المالك (ماذا يطلب إذنًا وحتّى أين): المبلغُ الكبيرُ الذي يتطلّب
    /// موافقةً على المصروف، ونقصُ الجرد، وخفضُ السعر. المبلغ يُدخل بالدينار فيُخزَّن
    /// بالألف وحدة. جدار الحماية متقدّمةٌ (P0-4): لا تُغيَّر إلا من حساب المالك.
    /// </summary>
    [RelayCommand]
    public async Task SaveApprovalMatrixAsync(CancellationToken cancellationToken = default)
    {
        if (await RequireOwnerAsync(m => ApprovalMessageAr = m).ConfigureAwait(true) is not { } actingUser)
        {
            return;
        }

        // The entered whole dinars become the stored thousandths here; 0 passes and is reported
        // below as "every expense needs approval".
        if (!MoneyEntry.TryParseWholeDinars(LargeExpenseDinars, out long largeExpenseMilli))
        {
            ApprovalMessageAr = "المصروف الكبير: مبلغ بالدينار — عدد صحيح من ٠ فأكثر. ٠ يعني موافقة على كل مصروف.";
            return;
        }

        string shortageNormalised;
        if (!TryParseBounded(StockCountShortageUnits, 0, 1_000_000, out shortageNormalised))
        {
            ApprovalMessageAr = "نقص الجرد: عدد وحدات صحيح من ٠ إلى ١٬٠٠٠٬٠٠٠. ٠ يعني موافقة على أي نقص.";
            return;
        }

        string priceCutNormalised;
        if (!TryParseBounded(PriceCutPercent, 0, 100, out priceCutNormalised))
        {
            ApprovalMessageAr = "خفض السعر: نسبة مئوية صحيحة من ٠ إلى ١٠٠. ٠ يعني موافقة على أي خفض.";
            return;
        }

        IsBusy = true;
        try
        {
            var pairs = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["approval.large_expense_amount"] = largeExpenseMilli.ToString(CultureInfo.InvariantCulture),
                ["approval.stock_count_shortage_units"] = shortageNormalised,
                ["approval.price_cut_percent"] = priceCutNormalised,
            };
            await _gateway.SaveSettingsAsync(pairs, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);

            // A zero amount gets its own message because it puts every expense behind approval.
            ApprovalMessageAr = largeExpenseMilli == 0
                ? "حُفظت المصفوفة. كل مصروف يطلب موافقة."
                : "حُفظت المصفوفة.";
        }
        catch (UnauthorizedAccessException)
        {
            ApprovalMessageAr = "الإعدادات للمالك فقط.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«مصفوفة موافقات المالك» could not be saved");
            ApprovalMessageAr = "تعذّر حفظ المصفوفة.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// وجهة النسخ الثانية (مضاعفة عمى المخزون — النطاق 7.1). القرص نفسه ليس موضعًا
    /// ثانيًا، والموقع يدخل معلامات اليومية. اترك الحقل فارغًا متى شئت.
    /// </summary>
    [RelayCommand]
    public async Task SaveBackupDestinationAsync(CancellationToken cancellationToken = default)
    {
        if (await RequireOwnerAsync(m => BackupMessageAr = m).ConfigureAwait(true) is not { } actingUser)
        {
            return;
        }

        // The path is trimmed, and an empty one is saved as is to clear the second destination.
        string path = (SecondaryBackupPath ?? string.Empty).Trim();
        IsBusy = true;
        try
        {
            var pairs = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["backup.secondary_path"] = path,
            };
            await _gateway.SaveSettingsAsync(pairs, actingUser.AppUserId, cancellationToken).ConfigureAwait(true);
            // The field is set to the trimmed path only after a successful save, so the screen
            // shows what was stored.
            SecondaryBackupPath = path;
            BackupMessageAr = path.Length == 0
                ? "لا توجد وجهة ثانية الآن. النسخة على نفس القرص لا تنجو من عطبه."
                : "حُفظت وجهة النسخ. تُنسخ إليها كل نسخة جديدة متى كانت متاحة.";
        }
        catch (UnauthorizedAccessException)
        {
            BackupMessageAr = "الإعدادات للمالك فقط.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "«وجهة النسخ الاحتياطي» could not be saved");
            BackupMessageAr = "تعذّر حفظ وجهة النسخ.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// الشكل المقروء للرقم السرّي: من ٤ إلى ١٢ خانة، أرقامًا إنجليزية (ملاحظة A4 — مُفرَد:
    /// يعمل على المتوهّج الحرّ وعلى اعتراض محرّك الترامي معًا، بلا تكرارٍ له).
    /// </summary>
    internal static string? ShapeComplaintFor(string pin)
    {
        // Length is checked first, so a PIN that is too long is rejected before its characters are
        // scanned.
        if (pin.Length is < 4 or > 12)
        {
            return "الرقم السرّي: من ٤ إلى ١٢ خانة، أرقامًا إنجليزية فقط.";
        }

        foreach (char c in pin)
        {
            // char.IsAsciiDigit accepts only 0 to 9, so Arabic-Indic and other Unicode digits fail
            // here.
            if (!char.IsAsciiDigit(c))
            {
                return "الرقم السرّي: من ٤ إلى ١٢ خانة، أرقامًا إنجليزية فقط.";
            }
        }

        return null;
    }

    /// <summary>
    /// نصُّ إعدادٍ رقميٍّ مخزونٍ أو خاليًا عند الغياب: الشاشة تظهر للمالك ما هو محفوظٌ لا
    /// قيمةً افتراضيّةً عرفيّةً هو لا يراها في أيّ مكان.
    /// </summary>
    private static string StoredNumberOrEmpty(IReadOnlyDictionary<string, string> settings, string key) =>
        settings.TryGetValue(key, out string? raw) && long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out long value)
            ? value.ToString(CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// الصيغة الموحدة للحقول الرقمية المحصورة: أرقام إنجليزية فقط — رفض العربية
    /// والمحارف المخفية — وإرجاع الشكل القانوني المضغوط للحفظ.
    /// </summary>
    private static bool TryParseBounded(string? text, int min, int max, out string normalised)
    {
        normalised = string.Empty;
        // NumberStyles.None rejects signs, inner spaces, separators and non-ASCII digits; only the
        // outer spaces removed by Trim are allowed. A value past int range fails to parse and is
        // rejected like one out of bounds.
        if (!int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            || value < min || value > max)
        {
            return false;
        }

        // The saved text is the parsed value re-formatted, so "007" is stored as "7".
        normalised = value.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// جدار الحماية هنا متقدّمةٌ لا سطحيّة (P0-4): هذه «الإعدادات» قمّةُ النطاق كلّه —
    /// الطابعة ورمز الباركود والسقوف والمصفوفة والنسخةُ الثانية وهويّةُ الصيدليّة.
    /// الواجهةُ وحدها لا تُغلق بابًا.
    /// </summary>
    /// <returns>حسابُ المالك المُتحقَّق منه، أو <c>null</c> مع رسالةٍ عربيّةٍ للصيدليّ.</returns>
    private async Task<SignedInUser?> RequireOwnerAsync(Action<string> report)
    {
        if (_session.User is not { } actingUser)
        {
            report("سجّل الدخول أولاً.");
            return null;
        }

        // The check runs again on every command, not once when the screen opens, so a session that
        // changes user between opening the screen and saving is judged as the current user.
        PermissionGrant decision = await _permissions.RequireAsync(
            actingUser,
            PosPermission.ChangeSettings,
            requireApprovalPin: false,
            CancelledPrompt).ConfigureAwait(true);
        if (!decision.Granted)
        {
            report("الإعدادات للمالك فقط.");
            return null;
        }

        return actingUser;
    }

    /// <summary>
    /// A prompt that always yields null: when the permission check would ask another user to
    /// authorise, no one is asked, so only a user who already holds ManageSettings gets through.
    /// </summary>
    private static Task<(Guid UserId, string PinDigits)?> CancelledPrompt() =>
        Task.FromResult<(Guid UserId, string PinDigits)?>(null);
}

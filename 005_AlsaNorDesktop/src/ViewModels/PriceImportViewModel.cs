/*
 * Drives the screen that imports price lists and works with the bundled drug catalogue, exposing
 * async relay commands whose results land in observable properties and collections. A price list
 * is read from a picked file, or a margin plan is computed, into an ImportPlan that fills
 * PreviewRows and is held in _plan until ConfirmImportAsync hands it, with the signed-in user's
 * id, to the import gateway and then drops it. On the catalogue side, LoadAsync counts entries and
 * reads the default margin, SearchCatalogueAsync fills CatalogueResults, PullAsync sends the
 * selected row to the catalogue gateway, and LoadBundledCatalogueAsync feeds every shipped list
 * into it. Every command first clears ErrorMessageAr, holds IsBusy true inside try/finally, and
 * lets cancellation propagate while logging and reporting other failures.
 */
namespace AlsaNor.Desktop.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Import;
using AlsaNor.Desktop.Session;
using AlsaNor.Data.Catalogue;
using AlsaNor.Data.Import;

/// <summary>
/// يستورد قائمة الأسعار: اقرأ ← طابق ← عرضٌ للتغييرات قبل الحفظ.
/// ويبحث في الكتالوج الدوائي المدمّج ويسحب منه صنفًا إلى المخزون.
/// </summary>
public sealed partial class PriceImportViewModel : ObservableObject
{
    public const string CatalogueEmptyNoticeAr =
        "الكتالوج الدوائي المدمّج فارغ: قوائم الأدوية مرفقةٌ مع البرنامج ولم تُحمَّل بعد. اضغط «حمِّل القوائم المرفقة» مرّةً واحدة. "
        + "التحميل يملأ البحث فقط — لا يُنشئ صنفًا في المخزون ولا يضع سعرًا.";

    public const string NoBundledListsAr =
        "لا توجد قوائم مرفقة مع هذه النسخة: مجلّد «Catalogue» بجانب البرنامج فارغ أو غير موجود. "
        + "ضَع ملفّات القوائم (\u200E.csv\u200E) فيه ثمّ أعد المحاولة.";

    public const string UnreadableListPrefixAr = "لم تُقرأ: ";

    public const string NoMatchAr = "لا نتائج لهذا البحث في الكتالوج.";

    /// <summary>إشارة الجرد: قائمة أسعار لا تعدّ المخزون.</summary>
    public const string QuantityNoticeAr =
        "الاستيراد يحدّث الأسعار فقط. الكميات لا تتغيّر من قائمة أسعار: الداخل للمخزون يمرّ "
        + "بوصل استلام، والتصحيح يمرّ بجلسة جرد (ت-٥) — كلاهما يكتب حركة مخزون تفسّر الرقم.";

    /// <summary>إشارة الأصناف الجديدة: بذرة لا اختراع.</summary>
    public const string StubNoticeAr =
        "الأسطر «الجديدة» تُنشئ بطاقاتِ بذرة: قطعة × ١، بلا اسمٍ علميّ ولا شركةٍ ولا باركود ولا شكلٍ دوائيّ — "
        + "قائمةُ الأسعار لا تعرف هذه، واختراعُها أسوأ. أكمِلها من «المخزون ← بطاقة الصنف».";

    public const string NothingPickedAr = "اختر ملف قائمة الأسعار (\u200E.xlsx\u200E أو CSV) للمعاينة.";

    public const string PullNeedsOwnerAr =
        "سحبُ دواءٍ إلى المخزون من صلاحية المالك — يُنشئ صنفًا جديدًا. سجّل دخول المالك.";

    private readonly IDrugCatalogueGateway _catalogue;
    private readonly IPriceImportGateway _import;
    private readonly IImportFileSource _files;
    private readonly IBundledCatalogueSource _bundled;
    private readonly PosSession _session;
    private readonly ISettingsGateway _settings;
    private readonly ILogger<PriceImportViewModel> _logger;
    /// <summary>
    /// The plan built by the last preview or margin run, and the only input ConfirmImportAsync
    /// accepts; it is reset to null whenever a new preview starts and after a successful confirm,
    /// so one plan cannot be applied twice.
    /// </summary>
    private ImportPlan? _plan;
    /// <summary>
    /// Full path of the file behind _plan; only its file name is passed on confirm.
    /// </summary>
    private string _pickedPath = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>
    /// Starts true and is refreshed only by LoadAsync, so until that runs the search treats the
    /// catalogue as empty and never shows the no-match message.
    /// </summary>
    [ObservableProperty]
    private bool _isCatalogueEmpty = true;

    /// <summary>سطر اللقطة تحت العنوان: «١٢٣ دواء في الكتالوج».</summary>
    [ObservableProperty]
    private string _catalogueSummaryAr = string.Empty;

    [ObservableProperty]
    private string _catalogueQuery = string.Empty;

    /// <summary>السطر الظاهر في اللائحة — يقرؤه «سحب إلى المخزون».</summary>
    [ObservableProperty]
    private CatalogueRow? _selectedCatalogueRow;

    [ObservableProperty]
    private bool _canConfirm;

    [ObservableProperty]
    private string _pullResultAr = string.Empty;

    /// <summary>الوحدة الأساس اللازمة للسحب: اختيارٌ لا تخمين.</summary>
    [ObservableProperty]
    private string _pullBaseUnitCode = "tablet";

    [ObservableProperty]
    private string _pullUnitsPerPackText = "1";

    /// <summary>
    /// Fallback margin text of 25, also used by LoadAsync when the stored setting is missing or
    /// blank.
    /// </summary>
    [ObservableProperty]
    private string _marginPercentText = 25.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    private string _importFileAr = NothingPickedAr;

    [ObservableProperty]
    private string _previewSummaryAr = string.Empty;

    [ObservableProperty]
    private string _sourceLabel = string.Empty;

    [ObservableProperty]
    private string _importResultAr = string.Empty;

    /// <summary>نتائج البحث في الكتالوج المدمّج.</summary>
    public ObservableCollection<CatalogueRow> CatalogueResults { get; } = new();

    public ObservableCollection<ImportPreviewRow> PreviewRows { get; } = new();

    public PriceImportViewModel(
        IDrugCatalogueGateway catalogue,
        IPriceImportGateway import,
        IImportFileSource files,
        IBundledCatalogueSource bundled,
        PosSession session,
        ISettingsGateway settings,
        ILogger<PriceImportViewModel> logger)
    {
        // Each dependency is checked up front so a wiring mistake throws ArgumentNullException
        // here rather than inside a command.
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(import);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(bundled);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logger);
        _catalogue = catalogue;
        _import = import;
        _files = files;
        _bundled = bundled;
        _session = session;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Reuses the item card's base-unit list, so a pulled item gets a unit code from the same set
    /// that card offers.
    /// </summary>
    public static IReadOnlyList<CodeChoice<string>> BaseUnits => ItemCardViewModel.BaseUnitChoices;

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the observable properties
            // below are set from the context that started the command; the same holds for every
            // await in this class.
            long count = await _catalogue.CountAsync(cancellationToken).ConfigureAwait(true);
            IsCatalogueEmpty = count == 0;
            CatalogueSummaryAr = count != 0
                ? string.Create(CultureInfo.InvariantCulture, $"{count} دواء في الكتالوج.")
                : string.Empty;

            IReadOnlyDictionary<string, string> settings =
                await _settings.ReadSettingsAsync(cancellationToken).ConfigureAwait(true);
            // Missing or whitespace-only settings fall back to "25"; otherwise the value is
            // trimmed, e.g. " 30 " becomes "30". It is not range-checked here; PlanMarginAsync
            // does that.
            MarginPercentText = !settings.TryGetValue("pricing.default_margin_percent", out string? margin)
                || string.IsNullOrWhiteSpace(margin)
                    ? 25.ToString(CultureInfo.InvariantCulture)
                    : margin.Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the settings read fails after the count succeeded, the catalogue flags already
            // set remain and only the error text is added.
            _logger.LogError(ex, "catalogue.count_failed: the drug catalogue count did not load.");
            ErrorMessageAr = "تعذّر قراءة الكتالوج.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SearchCatalogueAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        PullResultAr = string.Empty;
        IsBusy = true;
        try
        {
            IReadOnlyList<CatalogueEntry> entries =
                await _catalogue.SearchAsync(CatalogueQuery, cancellationToken).ConfigureAwait(true);
            CatalogueResults.Clear();
            foreach (CatalogueEntry entry in entries)
            {
                CatalogueResults.Add(new CatalogueRow(entry));
            }
            // With an empty catalogue no message is set here, so no-match is only reported when
            // there was something to search.
            if (!IsCatalogueEmpty && CatalogueResults.Count == 0)
            {
                ErrorMessageAr = NoMatchAr;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "catalogue.search_failed: the drug catalogue search did not run.");
            ErrorMessageAr = "تعذّر البحث في الكتالوج.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task PullAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        PullResultAr = string.Empty;
        // Checks run in order selection, sign-in, then pack size, and the first failure is the
        // only message shown.
        CatalogueRow? row = SelectedCatalogueRow;
        if (row is null)
        {
            ErrorMessageAr = "اختر دواءً من الكتالوج أولًا.";
            return;
        }
        // Stops both when nobody is signed in and when the user has no AppUserId.
        if (_session.User?.AppUserId is not { } userId)
        {
            ErrorMessageAr = "سجّل الدخول أولًا.";
            return;
        }
        // NumberStyles.Integer rejects decimals, so "12" gives 12 while "2.5", "abc", "0" and "-3"
        // all hit the message below.
        if (!int.TryParse(PullUnitsPerPackText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int unitsPerPack)
            || unitsPerPack < 1)
        {
            ErrorMessageAr = "عدد الوحدات في العلبة يجب أن يكون رقمًا صحيحًا لا يقلّ عن ١.";
            return;
        }

        IsBusy = true;
        string result;
        try
        {
            // Only the entry id, the chosen base unit and the pack size come from the screen; the
            // other CataloguePull arguments are fixed literals, and the success text tells the
            // user no price was set.
            await _catalogue.PullAsync(
                row.Entry.Id,
                new CataloguePull(PullBaseUnitCode, unitsPerPack, null, 0L, 0L, ""),
                userId,
                cancellationToken).ConfigureAwait(true);
            result = string.Create(
                CultureInfo.InvariantCulture,
                $"أُضيف «{row.NameAr}» إلى المخزون بلا سعر — حدّده من كارت الصنف.");
        }
        catch (UnauthorizedAccessException ex)
        {
            // Refusal is logged at information level, unlike other failures, and mapped to the
            // owner-permission notice.
            _logger.LogInformation(ex, "catalogue.pull_refused: the actor may not create an item.");
            ErrorMessageAr = PullNeedsOwnerAr;
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "catalogue.pull_failed: the catalogue row was not pulled.");
            ErrorMessageAr = "تعذّر سحب الدواء إلى المخزون.";
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // The search reruns so the list reflects the pull; the result text is set afterwards
        // because SearchCatalogueAsync clears PullResultAr at its start.
        await SearchCatalogueAsync(cancellationToken).ConfigureAwait(true);
        PullResultAr = result;
    }

    [RelayCommand]
    public async Task LoadBundledCatalogueAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        PullResultAr = string.Empty;
        if (_session.User?.AppUserId is not { } userId)
        {
            ErrorMessageAr = "سجّل الدخول أولًا.";
            return;
        }
        // The sign-in check comes first, then an empty set of shipped file names stops before any
        // busy state.
        IReadOnlyList<string> fileNames = _bundled.FileNames();
        if (fileNames.Count == 0)
        {
            ErrorMessageAr = NoBundledListsAr;
            return;
        }

        IsBusy = true;
        int inserted = 0;
        int replaced = 0;
        int nameless = 0;
        var unreadable = new List<string>();
        try
        {
            foreach (string fileName in fileNames)
            {
                ImportSheet sheet = DelimitedSheetReader.Read(_bundled.ReadText(fileName));
                CatalogueColumns columns = CatalogueColumnMap.For(sheet.Header);
                // A file whose header yields no usable column map, or that has no data rows, is
                // listed as unreadable and skipped while the remaining files still load.
                if (!columns.IsUsable || sheet.Rows.Count == 0)
                {
                    unreadable.Add(fileName);
                    continue;
                }
                // The file name without extension is passed as the list's label, e.g. "a.csv"
                // becomes "a"; counts from all files are summed below.
                CatalogueLoadOutcome outcome = await _catalogue.LoadCatalogueAsync(
                    sheet,
                    columns,
                    Path.GetFileNameWithoutExtension(fileName),
                    userId,
                    cancellationToken).ConfigureAwait(true);
                inserted += outcome.Inserted;
                replaced += outcome.Replaced;
                nameless += outcome.SkippedNoName;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "catalogue.bundled_load_failed: the shipped drug lists did not load.");
            ErrorMessageAr = "تعذّر تحميل القوائم المرفقة.";
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // LoadAsync does not touch PullResultAr, so the summary survives the refresh that updates
        // the count and empty flag.
        PullResultAr = Summarise(inserted, replaced, nameless, unreadable);
        await LoadAsync(cancellationToken).ConfigureAwait(true);
    }

    private static string Summarise(int inserted, int replaced, int nameless, IReadOnlyList<string> unreadable)
    {
        // Example: 120 inserted, 3 replaced, 2 nameless and unreadable "a.csv" and "b.csv" yields
        // the three counts joined by middle dots, then a dash, the unreadable prefix and the two
        // names joined by an Arabic comma.
        string summary = string.Create(
            CultureInfo.InvariantCulture,
            $"{inserted} دواءً جديدًا · {replaced} حُدِّثت · {nameless} صفًّا بلا اسم لم يُقرأ");
        return unreadable.Count != 0
            ? summary + " — " + UnreadableListPrefixAr + string.Join("، ", unreadable)
            : summary;
    }

    [RelayCommand]
    public async Task PreviewImportAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        ImportResultAr = string.Empty;
        PreviewSummaryAr = string.Empty;
        PreviewRows.Clear();
        _plan = null;
        CanConfirm = false;

        // State is cleared before the dialog, so cancelling it leaves no plan and confirm
        // disabled.
        string? path = _files.AskWhichFile();
        if (path is null)
        {
            return;
        }
        _pickedPath = path;
        ImportFileAr = Path.GetFileName(path);

        IsBusy = true;
        try
        {
            ImportSheet sheet = ReadSheet(path);
            ImportPlan plan = await _import.PreviewAsync(sheet, SourceLabel, cancellationToken).ConfigureAwait(true);
            foreach (ImportPlanLine line in plan.Lines)
            {
                PreviewRows.Add(new ImportPreviewRow(line));
            }
            PreviewSummaryAr = plan.SummaryAr;
            _plan = plan;
            // Confirm is enabled only if the plan would change at least one price or create at
            // least one item.
            CanConfirm = plan.PriceChangeCount > 0 || plan.NewCount > 0;
        }
        catch (NotSupportedException ex)
        {
            // These exception messages are shown to the user as they are; the refusal thrown by
            // ReadSheet for images and PDFs arrives here.
            ErrorMessageAr = ex.Message;
        }
        catch (ArgumentException ex)
        {
            ErrorMessageAr = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "import.preview_failed: the price list was not read.");
            ErrorMessageAr = "تعذّرت قراءة الملف.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task ConfirmImportAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        ImportResultAr = string.Empty;
        // Read once into a local so the gateway receives the plan that was checked here.
        ImportPlan? plan = _plan;
        if (plan is null)
        {
            ErrorMessageAr = "اعرض المعاينة أولًا.";
            return;
        }
        if (_session.User?.AppUserId is not { } userId)
        {
            ErrorMessageAr = "سجّل الدخول أولًا.";
            return;
        }

        IsBusy = true;
        try
        {
            ImportOutcome outcome = await _import.ConfirmAsync(
                plan,
                Path.GetFileName(_pickedPath),
                userId,
                cancellationToken).ConfigureAwait(true);
            // The stub-card reminder is appended only when new items were actually created.
            ImportResultAr = outcome.ItemsCreated == 0
                ? outcome.SummaryAr
                : outcome.SummaryAr + " الأصناف الجديدة بطاقات ناقصة — أكملها من «المخزون».";
            // On failure _plan and CanConfirm stay as they were, so the same plan can be retried.
            _plan = null;
            CanConfirm = false;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تغيير الأسعار يحتاج صلاحية.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "import.confirm_failed: the price list was not applied.");
            ErrorMessageAr = "تعذّر حفظ الاستيراد — لم يتغيّر أي سعر.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task PlanMarginAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        ImportResultAr = string.Empty;
        PreviewSummaryAr = string.Empty;
        PreviewRows.Clear();
        _plan = null;
        CanConfirm = false;

        // The range is inclusive: "0" and "900" pass, "-1" and "901" are rejected, and decimals
        // fail to parse.
        if (!int.TryParse(MarginPercentText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent)
            || percent < 0 || percent > 900)
        {
            ErrorMessageAr = "الهامش: نسبة مئوية من ٠ إلى ٩٠٠.";
            return;
        }
        // No file backs a margin plan, so the stored path is cleared before a later confirm reads
        // its file name.
        _pickedPath = string.Empty;

        IsBusy = true;
        try
        {
            ImportPlan plan = await _import.PlanMarginAsync(percent, cancellationToken).ConfigureAwait(true);
            foreach (ImportPlanLine line in plan.Lines)
            {
                PreviewRows.Add(new ImportPreviewRow(line));
            }
            ImportFileAr = plan.SourceLabel;
            PreviewSummaryAr = plan.SummaryAr;
            _plan = plan;
            // A margin plan only reprices existing items, so unlike a file preview only price
            // changes enable confirm.
            CanConfirm = plan.PriceChangeCount > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "import.margin_failed: the margin plan was not built.");
            ErrorMessageAr = "تعذّر حساب الهامش.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private ImportSheet ReadSheet(string path)
    {
        // Refused kinds throw before any file is opened; a workbook goes to the xlsx reader and
        // every other kind to the delimited reader.
        ImportFileKind kind = ImportFileKinds.Classify(path);
        if (kind == ImportFileKind.Refused)
        {
            throw new NotSupportedException(
                "قراءة الصور وملفات PDF غير مبنية في هذا الإصدار: الاستخراج الضوئي يحتاج نموذجًا ورخصةً ونسبة دقّة موثوقة، "
                + "ورقم السعر لا يُقرأ بالتخمين. المقبول: Excel (\u200E.xlsx\u200E) و CSV.");
        }
        using Stream stream = _files.Open(path);
        // The reader consumes the stream before returning; the using declaration disposes it when
        // the method exits.
        return kind == ImportFileKind.Workbook
            ? XlsxSheetReader.Read(stream)
            : DelimitedSheetReader.Read(stream);
    }
}

/*
 * Drives the active-ingredient register screen: searching and registering ingredients, searching
 * items, attaching an ingredient with an optional strength to the selected item, detaching
 * composition lines, retiring ingredients, and listing other items recorded with the same
 * ingredient. Each command first clears the error text, and the writes also clear the status text.
 * It then checks the selections it needs, calls the gateway, and after a successful write reads
 * the affected lists again so the screen shows what was stored. Writes carry the session's acting
 * user id. UnauthorizedAccessException becomes a permission message, and any other failure except
 * cancellation is logged and shown in Arabic. Changing the selected item starts a composition
 * read, and a version counter drops results from reads that a newer one has overtaken.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using AlsaNor.Core;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// تسجيلُ المادّة الفعّالة وربطُها بالصنف مع تركيزها، وقراءةُ تركيبة الصنف
/// والأصناف الأخرى التي تحمل المادّة نفسَها.
/// </summary>
public sealed partial class IngredientRegisterViewModel : ObservableObject
{
    /// <summary>
    /// نافذةُ النتائج: عشرون صنفًا على الأكثر في كلّ بحث.
    /// </summary>
    public const int SearchLimit = 20;

    private readonly IIngredientRegisterGateway _gateway;
    /// <summary>
    /// Supplies the acting user id that every write sends to the gateway.
    /// </summary>
    private readonly PosSession _session;
    private readonly ILogger<IngredientRegisterViewModel> _logger;

    // Raised by each composition read; a read that finishes after a newer one began drops its rows.
    private int _compositionReadVersion;

    /// <summary>
    /// Sent untrimmed as the register query on each LoadAsync.
    /// </summary>
    [ObservableProperty]
    private string _ingredientSearch = string.Empty;

    [ObservableProperty]
    private IngredientLine? _selectedIngredient;

    [ObservableProperty]
    private string _itemSearch = string.Empty;

    /// <summary>
    /// Setting this runs OnSelectedItemChanged, which empties the shared list and rereads the
    /// composition.
    /// </summary>
    [ObservableProperty]
    private ItemCard? _selectedItem;

    [ObservableProperty]
    private CompositionLine? _selectedComposition;

    [ObservableProperty]
    private string _newNameEn = string.Empty;

    [ObservableProperty]
    private string _newNameAr = string.Empty;

    /// <summary>
    /// Free text; blank means strength 0, otherwise it must pass StrengthScale.TryParse in
    /// AttachAsync.
    /// </summary>
    [ObservableProperty]
    private string _strengthText = string.Empty;

    /// <summary>
    /// Has no initializer; the constructor sets it, so it is non-null from construction.
    /// </summary>
    [ObservableProperty]
    private string _strengthUnit;

    [ObservableProperty]
    private bool _isPrimary = true;

    [ObservableProperty]
    private string _statusAr = string.Empty;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    public IngredientRegisterViewModel(IIngredientRegisterGateway gateway, PosSession session, ILogger<IngredientRegisterViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _logger = logger;
        // Defaults to the first unit, which requires StrengthScale.Units to have at least one
        // entry.
        _strengthUnit = StrengthScale.Units[0];
    }

    /// <summary>
    /// وحداتُ التركيز المتاحة للاختيار.
    /// </summary>
    public IReadOnlyList<string> Units { get; } = StrengthScale.Units;

    /// <summary>
    /// Replaced only after a successful register read; a failed read keeps the previous rows.
    /// </summary>
    public ObservableCollection<IngredientLine> Ingredients { get; } = new();

    public ObservableCollection<ItemCard> Items { get; } = new();

    public ObservableCollection<CompositionLine> Composition { get; } = new();

    /// <summary>
    /// Filled by FindSharesIngredientAsync and emptied whenever the selected item changes.
    /// </summary>
    public ObservableCollection<SharesIngredientLine> SharesIngredient { get; } = new();

    /// <summary>
    /// تنبيهٌ يُعرض مع الأصناف التي تحمل المادّة نفسَها: تطابقُ المادّة ليس حكمًا بالبديل.
    /// </summary>
    public static string SubstitutionCaveatAr =>
        "هذه أصنافٌ سُجّلت لها المادّةُ نفسُها. تطابقُ المادّة ليس حكمًا بالبديل: الشكلُ والتركيزُ وطريقةُ الإعطاء والسواغات تختلف، والقرارُ للصيدلانيّ.";

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Status text is left alone here, because the write commands set it after calling this
        // reload.
        ErrorMessageAr = string.Empty;
        try
        {
            var rows = await _gateway.ReadRegisterAsync(IngredientSearch, cancellationToken).ConfigureAwait(true);
            // Clearing only after the await lets a failed read leave the old list on screen.
            Ingredients.Clear();
            foreach (var row in rows)
            {
                Ingredients.Add(new IngredientLine(row));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The ingredient register could not be read.");
            ErrorMessageAr = "تعذّرت قراءة سجلّ المواد الفعّالة.";
        }
    }

    [RelayCommand]
    public async Task SearchItemsAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        // Cleared before the blank check, so an empty search empties the results and issues no
        // query.
        Items.Clear();

        // The null guard covers a binding that clears the field to null.
        var search = (ItemSearch ?? string.Empty).Trim();
        if (search.Length == 0)
        {
            return;
        }
        try
        {
            var rows = await _gateway.SearchItemsAsync(search, SearchLimit, cancellationToken).ConfigureAwait(true);
            foreach (var row in rows)
            {
                Items.Add(row);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The item search failed.");
            ErrorMessageAr = "تعذّر البحث عن الأصناف.";
        }
    }

    /// <summary>
    /// تسجيلُ مادّةٍ جديدة زرًّا منفصلًا لا إضافةٌ على التركيب. الاسم العلميّ إنجليزيٌّ لأنّه
    /// هويّةُ المادّة، والعربيُّ يُلحَقُ به حين يُكتب.
    /// </summary>
    [RelayCommand]
    public async Task RegisterIngredientAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;
        // Only the English name is required and trimmed; the Arabic name is sent as given, with
        // null turned into an empty string.
        var nameEn = (NewNameEn ?? string.Empty).Trim();
        if (nameEn.Length == 0)
        {
            ErrorMessageAr = "الاسم العلميّ (بالإنجليزيّة) مطلوب — وهو ما يميّز المادّة.";
            return;
        }

        try
        {
            // The new id is discarded because the reload below shows the new row.
            // RequireActingAppUserId sits inside the try, so anything it throws meets the same
            // catches.
            _ = await _gateway.CreateAsync(nameEn, NewNameAr ?? string.Empty, _session.RequireActingAppUserId(), cancellationToken).ConfigureAwait(true);
        }
        catch (DuplicateIngredientException ex)
        {
            // Duplicates are reported with the name carried by the exception and are not logged.
            // This catch must stay before the general one.
            ErrorMessageAr = "المادّة «" + ex.NameEn + "» مسجَّلةٌ بالفعل.";
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تسجيل مادّةٍ فعّالة يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The ingredient could not be registered.");
            ErrorMessageAr = "تعذّر تسجيل المادّة.";
            return;
        }

        // The inputs are cleared only after a successful create, so a failed attempt keeps what
        // was typed.
        NewNameEn = string.Empty;
        NewNameAr = string.Empty;

        // القراءةُ بعد الحفظ: ما كُتب هو المعروض.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        // LoadAsync sets ErrorMessageAr when it fails, so the success status appears only when the
        // reload left no error.
        if (ErrorMessageAr.Length == 0)
        {
            StatusAr = "سُجّلت المادّة «" + nameEn + "».";
        }
    }

    [RelayCommand]
    public async Task AttachAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;

        // The selections are copied into locals, so the status message names the item and
        // ingredient that were actually sent, even if the selection changes during the awaits.
        var item = SelectedItem;
        if (item is null)
        {
            ErrorMessageAr = "اختر الصنف أوّلًا.";
            return;
        }
        var ingredient = SelectedIngredient;
        if (ingredient is null)
        {
            ErrorMessageAr = "اختر المادّة الفعّالة.";
            return;
        }

        // التركيزُ اختياريّ، وإن كُتب فرقمٌ بثلاث خاناتٍ عشريّةٍ على الأكثر.
        long strengthE6 = 0;
        // Blank text leaves strengthE6 at 0. Non-blank text that TryParse rejects stops the
        // command before any write.
        var strengthRaw = (StrengthText ?? string.Empty).Trim();
        if (strengthRaw.Length > 0 && !StrengthScale.TryParse(strengthRaw, out strengthE6))
        {
            ErrorMessageAr = "التركيز يُكتب رقمًا، بثلاث خاناتٍ عشريّةٍ على الأكثر — مثل 500 أو 2.5.";
            return;
        }

        try
        {
            // StrengthUnit and IsPrimary are sent as they stand, even when no strength was typed.
            await _gateway.AttachAsync(item.ItemId, ingredient.IngredientId, strengthE6, StrengthUnit, IsPrimary, _session.RequireActingAppUserId(), cancellationToken).ConfigureAwait(true);
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تعديل تركيبة صنفٍ يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The ingredient could not be attached.");
            ErrorMessageAr = "تعذّر ربط المادّة بالصنف.";
            return;
        }

        // Only the strength text is reset; the unit and the primary flag stay for the next attach.
        StrengthText = string.Empty;
        // The composition is reread first, then the register, whose per-ingredient item counts the
        // attach may have changed.
        await RefreshCompositionAsync(cancellationToken).ConfigureAwait(true);
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length == 0)
        {
            StatusAr = "سُجّلت «" + ingredient.NameEn + "» في تركيبة «" + item.NameAr + "».";
        }
    }

    /// <summary>
    /// حذفُ سطرٍ من تركيبة الصنف، ثمّ قراءةُ التركيبة والسجلّ من جديد.
    /// </summary>
    [RelayCommand]
    public async Task DetachAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;
        var line = SelectedComposition;
        if (line is null)
        {
            ErrorMessageAr = "اختر السطر الذي يُحذف من التركيبة.";
            return;
        }

        try
        {
            // The bool result is discarded; the rereads that follow show whether the line is gone.
            _ = await _gateway.DetachAsync(line.ItemIngredientId, _session.RequireActingAppUserId(), cancellationToken).ConfigureAwait(true);
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تعديل تركيبة صنفٍ يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The ingredient could not be detached.");
            ErrorMessageAr = "تعذّر حذف المادّة من التركيبة.";
            return;
        }

        // The name comes from the captured line, which the composition reread does not affect.
        var name = line.NameEn;
        await RefreshCompositionAsync(cancellationToken).ConfigureAwait(true);
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length == 0)
        {
            StatusAr = "حُذفت «" + name + "» من التركيبة.";
        }
    }

    /// <summary>
    /// سحبُ مادّةٍ من السجلّ؛ يُرفض ما دامت المادّة مسجَّلةً في تركيبة صنف.
    /// </summary>
    [RelayCommand]
    public async Task RetireIngredientAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;
        var ingredient = SelectedIngredient;
        if (ingredient is null)
        {
            ErrorMessageAr = "اختر المادّة التي تُسحب.";
            return;
        }

        bool retired;
        try
        {
            retired = await _gateway.RetireAsync(ingredient.IngredientId, _session.RequireActingAppUserId(), cancellationToken).ConfigureAwait(true);
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "سحبُ مادّةٍ فعّالة يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The ingredient could not be retired.");
            ErrorMessageAr = "تعذّر سحب المادّة.";
            return;
        }

        // False means the store declined the retirement; the message blames remaining composition
        // lines, and nothing is reloaded.
        if (!retired)
        {
            ErrorMessageAr = "لا تُسحب مادّةٌ ما زالت مسجَّلةً في تركيبة صنف. احذفها من تركيبات الأصناف أوّلًا، وإلّا اختفت أسطرُها من بطاقاتها بلا أثر.";
            return;
        }

        var name = ingredient.NameEn;
        // Only the register is reread, because a successful retirement means no composition held
        // the ingredient.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length == 0)
        {
            StatusAr = "سُحبت المادّة «" + name + "».";
        }
    }

    [RelayCommand]
    public async Task RefreshCompositionAsync(CancellationToken cancellationToken = default)
    {
        // The composition is cleared, and the version raised, before the null check. Deselecting
        // an item therefore also voids any read still running.
        Composition.Clear();
        var version = ++_compositionReadVersion;
        var item = SelectedItem;
        if (item is null)
        {
            return;
        }

        try
        {
            var rows = await _gateway.ReadCompositionAsync(item.ItemId, cancellationToken).ConfigureAwait(true);
            // Example: a read for item A takes version 1, and the selection moves to B, whose read
            // takes version 2. When A's read finishes, 1 is not 2, so its rows are dropped.
            if (version != _compositionReadVersion)
            {
                return;
            }
            foreach (var row in rows)
            {
                Composition.Add(new CompositionLine(row));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The composition could not be read.");
            ErrorMessageAr = "تعذّرت قراءة تركيبة الصنف.";
        }
    }

    [RelayCommand]
    public async Task FindSharesIngredientAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        SharesIngredient.Clear();

        var line = SelectedComposition;
        if (line is null)
        {
            ErrorMessageAr = "اختر مادّةً من تركيبة الصنف.";
            return;
        }
        // With no selected item, Guid.Empty is passed as the item to exclude.
        var itemId = SelectedItem?.ItemId ?? Guid.Empty;

        try
        {
            var rows = await _gateway.ReadSharesAsync(line.IngredientId, itemId, cancellationToken).ConfigureAwait(true);
            foreach (var row in rows)
            {
                SharesIngredient.Add(new SharesIngredientLine(row));
            }
            // An empty result is reported as status, not as an error, and no rows are shown.
            if (SharesIngredient.Count == 0)
            {
                StatusAr = "لا صنفَ آخرَ سُجّلت له هذه المادّة. السجلُّ يُملأ يدويًّا، فالصمتُ هنا يعني «لم يُسجَّل» لا «لا يوجد».";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The shared-ingredient list could not be read.");
            ErrorMessageAr = "تعذّرت قراءة الأصناف التي تحمل المادّة نفسَها.";
        }
    }

    /// <summary>تغييرُ الصنف يفرّغ قائمة الأصناف المشاركة ويقرأ تركيبتَه من جديد.</summary>
    partial void OnSelectedItemChanged(ItemCard? value)
    {
        // The shared list belongs to a composition line of the previous item, so it is emptied.
        SharesIngredient.Clear();
        // Runs without awaiting and without a token. RefreshCompositionAsync handles its own
        // non-cancellation failures by logging them and setting the error text.
        _ = RefreshCompositionAsync();
    }
}

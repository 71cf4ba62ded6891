/*
 * Backs the branch's section register screen, filling two observable collections from the gateway:
 * registered sections, and codes found in stock that match no registered section. The user can
 * copy an unregistered code into the entry box, register a new section, or retire the selected
 * one. Each write passes the session's acting user id to the gateway, then reloads both lists
 * through LoadAsync. A success status is set only when that reload leaves ErrorMessageAr empty.
 * Failures become Arabic messages in ErrorMessageAr, while OperationCanceledException is left to
 * reach the caller.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The section register (تعريف الأقسام): the branch's named places, adopted from the read-only
/// unregistered list or typed fresh, registered and retired from this view.
/// </summary>
public sealed partial class SectionRegisterViewModel : ObservableObject
{
    private readonly ISectionRegisterGateway _gateway;
    private readonly PosSession _session;
    private readonly ILogger<SectionRegisterViewModel> _logger;

    /// <summary>The section kinds, for ComboBoxes.</summary>
    public IReadOnlyList<SectionKindChoice> Kinds { get; } =
    [
        new SectionKindChoice("Shelf", "رفّ"),
        new SectionKindChoice("Fridge", "ثلّاجة"),
        new SectionKindChoice("Controlled", "خزانة مراقَبة"),
        new SectionKindChoice("Quarantine", "حجْر — لا يُباع"),
    ];

    /// <summary>The branch's registered sections.</summary>
    public ObservableCollection<SectionRegisterLine> Sections { get; } = new();

    /// <summary>
    /// Section codes met in stock that match no registered section, each with its batch count.
    /// Read-only: a section is not registered from this list directly.
    /// </summary>
    public ObservableCollection<UnregisteredLine> Unregistered { get; } = new();

    /// <summary>
    /// Changing the code also raises a change for FoldedCodeAr, so the stored-form hint updates on
    /// every keystroke.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FoldedCodeAr))]
    private string _newCode = string.Empty;

    [ObservableProperty] private string _newNameAr = string.Empty;
    [ObservableProperty] private string _newNotes = string.Empty;
    [ObservableProperty] private SectionKindChoice _selectedKind;
    [ObservableProperty] private SectionRegisterLine? _selectedSection;
    [ObservableProperty] private UnregisteredLine? _selectedUnregistered;
    [ObservableProperty] private string _statusAr = string.Empty;
    [ObservableProperty] private string _errorMessageAr = string.Empty;

    /// <summary>
    /// What the code will be stored as — shown only when folding changes what was typed.
    /// </summary>
    public string FoldedCodeAr
    {
        get
        {
            // The hint is empty when the folded code is empty or equals the trimmed input, so
            // input whose folded form matches what was typed (apart from surrounding spaces) shows
            // no hint.
            var folded = SectionStore.Fold(NewCode ?? string.Empty);
            return folded.Length > 0 && !string.Equals(folded, (NewCode ?? string.Empty).Trim(), StringComparison.Ordinal)
                ? "سيُسجَّل هكذا: " + folded
                : string.Empty;
        }
    }

    public SectionRegisterViewModel(
        ISectionRegisterGateway gateway,
        PosSession session,
        ILogger<SectionRegisterViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _logger = logger;
        // Kinds is set by its initializer before this body runs, so the first kind, Shelf, is the
        // default and RegisterAsync always has a kind even if the user never picks one.
        _selectedKind = Kinds[0];
    }

    /// <summary>The display label of a stored kind value; unknown values are shown as they are.</summary>
    public static string KindLabel(string kind) => kind switch
    {
        "Shelf" => "رفّ",
        "Fridge" => "ثلّاجة",
        "Controlled" => "خزانة مراقَبة",
        "Quarantine" => "حجْر — لا يُباع",
        _ => kind,
    };

    /// <summary>
    /// Both reads finish before either collection is cleared, so a failed read keeps the lists
    /// already on screen; ConfigureAwait(true) resumes on the captured context that the bound
    /// collections are changed from.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        try
        {
            var sections = await _gateway.ReadSectionsAsync(cancellationToken).ConfigureAwait(true);
            var unregistered = await _gateway.ReadUnregisteredAsync(cancellationToken).ConfigureAwait(true);
            Sections.Clear();
            foreach (var section in sections)
            {
                Sections.Add(new SectionRegisterLine(section));
            }

            Unregistered.Clear();
            foreach (var location in unregistered)
            {
                Unregistered.Add(new UnregisteredLine(location));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is logged and shown as a message instead of propagating, which is
            // why callers check ErrorMessageAr after awaiting this.
            _logger.LogError(ex, "The section register could not be read.");
            ErrorMessageAr = "تعذّرت قراءة سجلّ الأقسام.";
        }
    }

    /// <summary>
    /// Copies the selected unregistered code into the code box.
    /// </summary>
    [RelayCommand]
    public void AdoptUnregistered()
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;
        if (SelectedUnregistered is null)
        {
            ErrorMessageAr = "اختر رمزًا من قائمة غير المسجَّلة.";
            return;
        }

        // Assigning through the generated property also refreshes FoldedCodeAr, so an adopted code
        // shows its hint just like a typed one.
        NewCode = SelectedUnregistered.LocationCode;
    }

    [RelayCommand]
    public async Task RegisterAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;
        // A null or blank code, or one that folds to nothing, is rejected here before the gateway
        // is called.
        if (SectionStore.Fold(NewCode ?? string.Empty).Length == 0)
        {
            ErrorMessageAr = "رمز القسم مطلوب.";
            return;
        }

        try
        {
            // The code is passed as typed, not folded; null name and notes are sent as empty
            // strings.
            await _gateway.CreateAsync(
                NewCode, NewNameAr ?? string.Empty, SelectedKind.Value,
                NewNotes ?? string.Empty, _session.RequireActingAppUserId(), cancellationToken).ConfigureAwait(true);
        }
        catch (DuplicateSectionException ex)
        {
            ErrorMessageAr = "الرمز «" + ex.Code + "» مسجَّلٌ في هذا الفرع.";
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تسجيل قسمٍ يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The section could not be registered.");
            ErrorMessageAr = "تعذّر تسجيل القسم.";
            return;
        }

        // The folded code is taken before the box is cleared, so the status names the same form
        // the hint showed.
        var registered = SectionStore.Fold(NewCode);
        NewCode = string.Empty;
        NewNameAr = string.Empty;
        NewNotes = string.Empty;
        // If the reload fails, its read error is shown and the success status is skipped, even
        // though the section was registered.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length == 0)
        {
            StatusAr = "سُجِّل القسم «" + registered + "».";
        }
    }

    [RelayCommand]
    public async Task RetireAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;
        // The selection is copied to a local because the reload replaces the rows in Sections.
        var selected = SelectedSection;
        if (selected is null)
        {
            ErrorMessageAr = "اختر القسم الذي يُسحب.";
            return;
        }

        bool changed;
        try
        {
            changed = await _gateway.RetireAsync(
                selected.SectionId, _session.RequireActingAppUserId(), cancellationToken).ConfigureAwait(true);
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "سحبُ قسمٍ يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The section could not be retired.");
            ErrorMessageAr = "تعذّر سحب القسم.";
            return;
        }

        // The code and batch count are read from the row before the reload, so they describe the
        // section as it was before retiring. For example, with 3 batches the message says 3
        // batches remain on it and now appear among the unregistered codes.
        var shelf = selected.LocationCode;
        var left = selected.Row.BatchCount;
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length > 0)
        {
            return;
        }

        // A false result from the gateway means nothing changed, which is reported as the section
        // already being retired rather than as an error.
        StatusAr = changed
            ? left == 0
                ? "سُحب القسم «" + shelf + "»."
                : "سُحب القسم «" + shelf + "». و" + left.ToString(System.Globalization.CultureInfo.InvariantCulture)
                  + " دفعةً ما زالت عليه فعليًّا، وقد ظهرت الآن في «رموزٌ غير مسجَّلة» — نقلُها فعلٌ يُؤدّى في المخزن، دفعةً دفعة."
            : "لم يتغيّر شيء: القسم مسحوبٌ أصلًا.";
    }
}

/// <summary>
/// One unregistered-section row: a section code met in stock that no registered section
/// matches, with the number of batches on it.
/// </summary>
public sealed record UnregisteredLine(UnregisteredLocation Location)
{
    /// <summary>The section code — what the code box gets when the line is adopted.</summary>
    public string LocationCode => Location.Code;

    /// <summary>
    /// The invariant culture keeps the count in Western digits whatever the UI culture is, so 12 is
    /// shown as "12 دفعة".
    /// </summary>
    public string StockAr => Location.BatchCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " دفعة";
}

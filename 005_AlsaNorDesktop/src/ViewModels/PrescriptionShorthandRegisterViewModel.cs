/*
 * Loads a branch's prescription shorthand rows through a registry gateway into an observable list
 * of display lines, and lets a clerk register a new code with its expansion or retire the selected
 * one. Each command clears its messages first and turns failures into Arabic error text rather
 * than throwing, except for cancellation. After a successful write it reloads the whole list
 * through LoadAsync and sets a status only if that reload left no error. Register and retire both
 * pass the session's acting user id, read at call time.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Prescriptions;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Display-ready Arabic projection of one shorthand — the view never binds to the
/// data row directly.</summary>
public sealed record ShorthandLine(ShorthandRow Row)
{
    /// <summary>
    /// Every property reads the wrapped row on access, so a line shows whatever that row holds.
    /// </summary>
    public Guid ShorthandId => Row.ShorthandId;
    public string ShorthandCode => Row.Code;
    public string ExpansionAr => Row.ExpansionAr;

    /// <summary>The suggested item — a puller confirms it against stock; nothing binds silently.</summary>
    public string ItemAr => Row.ItemNameAr.Length > 0 ? Row.ItemNameAr : "نصٌّ فقط";

    /// <summary>
    /// A null QtyBase shows a dash; otherwise the number is formatted with the invariant culture so
    /// its digits and separators don't follow the machine's locale.
    /// </summary>
    public string QtyAr => Row.QtyBase is { } qty
        ? string.Create(CultureInfo.InvariantCulture, $"{qty}")
        : "—";

    /// <summary>
    /// A zero use count gets its own never-used text instead of a count of zero.
    /// </summary>
    public string UseAr => Row.UseCount != 0
        ? string.Create(CultureInfo.InvariantCulture, $"استُعمل {Row.UseCount} مرّة")
        : "لم يُستعمل بعد";

    public string NotesAr => Row.Notes;
}

/// <summary>
/// The branch's doctor-written prescription shorthand, with a register guard enforced where it
/// is drawn rather than where it is explained.
///
/// The empty state is said HERE: a clerk faces a white grid on the first day of every branch,
/// and a grid with nobody saying a word looks broken, not new. The notice is state, not presentation.
/// </summary>
public sealed partial class ShorthandRegisterViewModel : ObservableObject
{
    /// <summary>
    /// Meant for IsEmpty, which is true only after a read that succeeded and returned no rows.
    /// </summary>
    public const string EmptyNoticeAr =
        "لا اختصاراتٍ بعد — وهذا هو الوضع الطبيعيّ في أوّل يوم. الاختصارُ كلمةٌ قصيرةٌ تكتبها أنت فتصير جملةً كاملةً في سطر الوصفة، وهي كلماتُك أنت لا كلماتُنا. اكتب أوّلَ اختصارٍ في الأسفل.";

    public const string ScopeNoticeAr =
        "الاختصارُ يكتب نصًّا في سطر الوصفة ولا يصرف شيئًا. والصنفُ المقترَح اقتراحٌ فقط — المراجعةُ تُطابق كلَّ سطرٍ بيدها، ولا تُوقَّع وصفةٌ فيها سطرٌ بلا دواءٍ محدَّد.";

    private readonly IShorthandRegistryGateway _gateway;
    private readonly PosSession _session;
    private readonly ILogger<ShorthandRegisterViewModel> _logger;

    public ShorthandRegisterViewModel(
        IShorthandRegistryGateway gateway,
        PosSession session,
        ILogger<ShorthandRegisterViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _logger = logger;
    }

    public ObservableCollection<ShorthandLine> Shorthands { get; } = new();

    /// <summary>
    /// Set only by a successful read, so a failed first read shows its error without the empty
    /// notice; once true it stays true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _hasLoaded;

    /// <summary>True once the register has read clean and holds nothing.</summary>
    public bool IsEmpty => HasLoaded && Shorthands.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FoldedCodeAr))]
    [NotifyPropertyChangedFor(nameof(CanRegister))]
    private string _newCode = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRegister))]
    private string _newExpansionAr = string.Empty;

    [ObservableProperty]
    private string _newNotes = string.Empty;

    /// <summary>
    /// The code must be non-empty after folding, not merely as typed, so text that Fold reduces to
    /// nothing is refused. A null field counts as empty.
    /// </summary>
    public bool CanRegister =>
        ShorthandStore.Fold(NewCode ?? string.Empty).Length > 0 &&
        !string.IsNullOrWhiteSpace(NewExpansionAr);

    /// <summary>The folded spelling when folding changes it, so the clerk sees what will actually
    /// be stored rather than a silent rewrite.</summary>
    public string FoldedCodeAr
    {
        get
        {
            var typed = NewCode ?? string.Empty;
            var folded = ShorthandStore.Fold(typed);
            // A preview appears only when folding changes more than surrounding spaces; for
            // example, if "  ab " folds to "ab", it matches the trimmed text and nothing is shown.
            return folded.Length > 0 && !string.Equals(folded, typed.Trim(), StringComparison.Ordinal)
                ? "سيُسجَّل هكذا: " + folded
                : string.Empty;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRetire))]
    private ShorthandLine? _selected;

    [ObservableProperty]
    private string _statusAr = string.Empty;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    public bool CanRetire => Selected is not null;

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        try
        {
            var rows = await _gateway.ReadAsync(cancellationToken).ConfigureAwait(true);
            // The list is cleared only after the read returns, so a failed read leaves the
            // previous rows on screen.
            Shorthands.Clear();
            foreach (var row in rows)
            {
                Shorthands.Add(new ShorthandLine(row));
            }
            HasLoaded = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The prescription shorthand register could not be read.");
            ErrorMessageAr = "تعذّرت قراءة سجلّ الاختصارات.";
        }
        finally
        {
            // IsEmpty also depends on the row count, which HasLoaded's own notification misses
            // when a reload changes the rows while HasLoaded is already true.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    public async Task RegisterAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;

        // The command is generated without a CanExecute, so this check is what actually blocks an
        // empty code or expansion.
        if (!CanRegister)
        {
            ErrorMessageAr = "الاختصارُ ونصُّه كلاهما مطلوب.";
            return;
        }

        // Acting identity is the live operator at call time.
        try
        {
            // Item and quantity are always null from this screen, so every shorthand created here
            // is text only. The code is passed as typed, not folded.
            await _gateway.CreateAsync(
                    NewCode, NewExpansionAr,
                    itemId: null, qtyBase: null, NewNotes ?? string.Empty,
                    _session.RequireActingAppUserId(), cancellationToken)
                .ConfigureAwait(true);
        }
        catch (DuplicateShorthandException duplicate)
        {
            ErrorMessageAr = "الاختصار «" + duplicate.Code + "» مسجَّلٌ في هذا الفرع.";
            return;
        }
        catch (ArgumentException argumentException)
        {
            // The exception's message is shown to the clerk as it stands.
            ErrorMessageAr = argumentException.Message;
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تسجيل اختصارٍ يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The shorthand could not be registered.");
            ErrorMessageAr = "تعذّر تسجيل الاختصار.";
            return;
        }

        // Folded before the fields are cleared, giving the same spelling that FoldedCodeAr
        // previewed, for the status line.
        var registered = ShorthandStore.Fold(NewCode);
        NewCode = string.Empty;
        NewExpansionAr = string.Empty;
        NewNotes = string.Empty;

        // The inputs are already cleared, so if this reload fails, its error replaces the success
        // status even though the create went through.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length == 0)
        {
            StatusAr = "سُجِّل الاختصار «" + registered + "».";
        }
    }

    [RelayCommand]
    public async Task RetireAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;

        if (Selected is not { } shorthand)
        {
            ErrorMessageAr = "اختر الاختصار الذي يُسحب.";
            return;
        }

        bool retired;
        try
        {
            retired = await _gateway.RetireAsync(
                    shorthand.ShorthandId, _session.RequireActingAppUserId(), cancellationToken)
                .ConfigureAwait(true);
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "سحبُ اختصارٍ يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The shorthand could not be retired.");
            ErrorMessageAr = "تعذّر سحب الاختصار.";
            return;
        }

        // Taken before the reload, which replaces every line object in the list.
        var code = shorthand.ShorthandCode;
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length > 0)
        {
            return;
        }

        // A false result from the gateway is reported as a retire that was already done, with
        // nothing changed.
        StatusAr = retired
            ? "سُحب الاختصار «" + code + "». والوصفاتُ المكتوبةُ به لم تتغيّر — نصُّها نُسخ يوم كُتب."
            : "لم يتغيّر شيء: الاختصار مسحوبٌ أصلًا.";
    }
}

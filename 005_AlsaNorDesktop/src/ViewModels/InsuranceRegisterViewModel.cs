using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One register line, indirected through the row it stands for rather than copied in.
/// </summary>
public sealed record InsurerLine(InsurerRow Row)
{
    /// <summary>The company's identifier.</summary>
    public Guid CompanyId => Row.CompanyId;

    /// <summary>The company's Arabic name.</summary>
    public string NameAr => Row.NameAr;

    /// <summary>The English name, or a dash when there is none.</summary>
    public string NameEn => Row.NameEn.Length > 0 ? Row.NameEn : "—";

    /// <summary>The company's contact, or a dash when none was given.</summary>
    public string ContactAr => Row.Contact.Length > 0 ? Row.Contact : "—";

    /// <summary>The company's claim period, in days, as written.</summary>
    public string TermsAr
        => string.Create(
            CultureInfo.InvariantCulture,
            $"خلال {Row.ClaimTermsDays} يومًا");

    /// <summary>Whether the company is still dealt with.</summary>
    public string StateAr => Row.IsActive ? "يُتعامل معها" : "توقّف التعامل";

    /// <summary>How many customers carry the company's card, or a note that none do yet.</summary>
    public string CustomersAr
        => Row.CustomerCount == 0 ? "لا أحد بعد" : string.Create(
            CultureInfo.InvariantCulture,
            $"{Row.CustomerCount} زبونًا");
}

/// <summary>
/// The owner's screen for the insurance company register.
///
/// <para>
/// It lists the registered companies, registers new ones, and stops or resumes dealings with the
/// selected one. <strong>The screen says the method is not yet a way to pay.</strong>
/// </para>
///
/// <para>
/// <strong>Stopping dealings does not touch anyone already carrying the card</strong>, and the
/// status line says so.
/// </para>
/// </summary>
public sealed partial class InsuranceRegisterViewModel : ObservableObject
{
    /// <summary>The default claim period for a new company, in days.</summary>
    /// <remarks>A convention, not a rule; the owner may write any other number.</remarks>
    public const long DefaultClaimTermsDays = 30;

    /// <summary>
    /// What this screen says about its scope: a record only, with payment by insurance refused at
    /// the sale screen.
    /// </summary>
    public const string ScopeNoticeAr =
        "هذا سجلٌّ للتوثيق فقط. الدفعُ عن طريق التأمين غير مدعومٍ في هذه النسخة — شاشةُ البيع "
        + "ترفضه صراحةً، ولا توجد مطالباتٌ ولا تسوياتٌ خلف هذه القائمة. ما تكتبه هنا: مع مَن نتعامل، "
        + "وكيف نتّصل بهم، وفي كم يومًا تُقدَّم المطالبة حين تُبنى.";

    /// <summary>
    /// Why the register line has no copayment rate, said where the field would have been.
    /// </summary>
    public const string CopayNoticeAr =
        "ولا يوجد حقلٌ لنسبة المشاركة عمدًا: التصميمُ لم يحسم بعد هل النسبةُ حصّةُ المريض أم "
        + "حصّةُ الشركة، وتخزينُ رقمٍ تحت معنًى غير محسومٍ أسوأُ من عدم تخزينه — يومَ يُقرأ، "
        + "نصفُ السجلّ سيكون تخمينًا. يُضاف الحقل يومَ يُحسم الاتّجاه.";
    private readonly IInsuranceRegistryGateway _gateway;
    private readonly PosSession _session;
    private readonly ILogger<InsuranceRegisterViewModel> _logger;

    /// <summary>The register, in the order the reader returns it.</summary>
    public ObservableCollection<InsurerLine> Insurers { get; } = new();

    /// <summary>Whether a read of the register has completed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _hasLoaded;

    /// <summary>The company a dealing-state change applies to.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanToggle), nameof(ToggleLabelAr))]
    private InsurerLine? _selected;

    /// <summary>The new company's Arabic name.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRegister))]
    private string _newNameAr = string.Empty;

    /// <summary>The new company's English name, or empty when it has none.</summary>
    [ObservableProperty]
    private string _newNameEn = string.Empty;

    /// <summary>The new company's contact, or empty when none was taken.</summary>
    [ObservableProperty]
    private string _newContact = string.Empty;

    /// <summary>
    /// The new company's claim period as the owner wrote it, in days.
    ///
    /// <para>
    /// Text while it is being typed: the screen keeps what was written and says why it cannot be
    /// filed. It is validated on submit, not character by character.
    /// </para>
    /// </summary>
    [ObservableProperty]
    private string _newTermsDays = DefaultClaimTermsDays.ToString(CultureInfo.InvariantCulture);

    /// <summary>The confirmation after a change that went through.</summary>
    [ObservableProperty]
    private string _statusAr = string.Empty;

    /// <summary>Why the last attempt failed, in the owner's language.</summary>
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>
    /// Binds the register view model to its gateway, the branch's sign-in, and a logger.
    /// </summary>
    public InsuranceRegisterViewModel(
        IInsuranceRegistryGateway gateway,
        PosSession session,
        ILogger<InsuranceRegisterViewModel> logger)
    {
        // Fails at construction rather than at the first command that needs the dependency.
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _session = session;
        _logger = logger;
    }

    /// <summary>Whether a load finished without finding a single company.</summary>
    /// <remarks>
    /// A first install is not an error: this says the register is empty and registering is how
    /// any company reaches it.
    /// </remarks>
    public bool IsEmpty => HasLoaded && Insurers.Count == 0;

    /// <summary>Whether a name has been entered.</summary>
    public bool CanRegister => !string.IsNullOrWhiteSpace(NewNameAr);

    /// <summary>Whether a company is selected to change.</summary>
    public bool CanToggle => Selected is not null;

    /// <summary>
    /// The caption of the dealing-state button, which has to say what pressing it will do, and
    /// needs the selection to know.
    /// </summary>
    public string ToggleLabelAr
        => Selected is { Row.IsActive: false } ? "استأنف التعامل" : "أوقف التعامل";

    /// <summary>
    /// Reads the register afresh.
    ///
    /// <para>
    /// Run on the view and again after a change.
    /// </para>
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Cleared on entry so a message from an earlier attempt does not outlive this read.
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context. Insurers is bound to the view
            // and is changed right after this await.
            var page = await _gateway.ReadAsync(cancellationToken).ConfigureAwait(true);
            // Cleared only after the read returns. A failed read leaves the previous list on
            // screen.
            Insurers.Clear();
            foreach (var row in page)
            {
                Insurers.Add(new InsurerLine(row));
            }

            // Set only on success. After a first read that failed, IsEmpty stays false, and the
            // error shows instead of the empty-register notice.
            HasLoaded = true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The reason is in the log; the screen speaks plainly rather than showing a stack trace.
            _logger.LogError(error, "The insurance register could not be read.");
            // Cancellation is not caught, so a cancelled read leaves no message and propagates to
            // the caller.
            ErrorMessageAr = "تعذّرت قراءة سجلّ شركات التأمين.";
        }
        finally
        {
            // One completion point for every exit, so the empty-state notice follows the
            // collection whether the read succeeded or not.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>Files a new company.</summary>
    [RelayCommand]
    public async Task RegisterAsync(CancellationToken cancellationToken = default)
    {
        // Both lines are cleared so that a message left on screen always belongs to this attempt.
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;

        // Checked again here because the command can run without the button's enabled state being
        // consulted.
        if (!CanRegister)
        {
            ErrorMessageAr = "اسمُ الشركة مطلوب.";
            return;
        }

        // Refused rather than defaulted: a period written as text that is not a number is a
        // typing slip the owner should correct, not an install of 0.
        if (!long.TryParse(NewTermsDays, NumberStyles.None, CultureInfo.InvariantCulture, out var termsDays))
        {
            ErrorMessageAr = "مدّةُ المطالبة تُكتب بالأرقام — عددُ الأيّام.";
            return;
        }

        try
        {
            // RequireActingAppUserId runs inside the try. Any exception it throws, other than
            // cancellation, is reported as a failed registration.
            await _gateway.CreateAsync(
                    NewNameAr,
                    NewNameEn ?? string.Empty,
                    NewContact ?? string.Empty,
                    termsDays,
                    _session.RequireActingAppUserId(),
                    cancellationToken)
                .ConfigureAwait(true);
        }
        catch (DuplicateInsurerException duplicate)
        {
            ErrorMessageAr = $"الشركة «{duplicate.NameAr}» مسجَّلةٌ بالفعل.";
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ErrorMessageAr = "تسجيل شركةٍ يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError(error, "The insurance company could not be registered.");
            ErrorMessageAr = "تعذّر تسجيل الشركة.";
            return;
        }

        // Capture the name before the fields are cleared below. Trimmed, so leading or trailing
        // spaces typed in the box do not appear in the confirmation.
        var registered = NewNameAr.Trim();

        // Reset only after a successful create. On any failure above, the owner's typing stays in
        // place so it can be corrected.
        NewNameAr = string.Empty;
        NewNameEn = string.Empty;
        NewContact = string.Empty;
        NewTermsDays = DefaultClaimTermsDays.ToString(CultureInfo.InvariantCulture);

        // LoadAsync clears ErrorMessageAr on entry and sets it only if the read fails. So an empty
        // message afterwards means the reload succeeded, and only then is the confirmation shown.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length == 0)
        {
            // Registering does not make insurance a way to pay, and the owner is told so here.
            StatusAr = $"سُجِّلت الشركة «{registered}». والبيعُ ما زال يرفض الدفعَ بالتأمين — هذا سجلٌّ للتوثيق.";
        }
    }

    /// <summary>Stops or resumes dealings with the selected company.</summary>
    [RelayCommand]
    public async Task ToggleActiveAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        StatusAr = string.Empty;

        var line = Selected;
        // Selected is read once into a local, so a selection change during the awaits below does
        // not alter which company is reported on.
        if (line is null)
        {
            ErrorMessageAr = "اختر الشركة أوّلًا.";
            return;
        }

        // The new state is the opposite of what the row showed when it was last read. If the row
        // is out of date, the request goes out for a state the company may already have.
        var active = !line.Row.IsActive;
        bool changed;
        try
        {
            changed = await _gateway.SetActiveAsync(
                    line.CompanyId, active, _session.RequireActingAppUserId(), cancellationToken)
                .ConfigureAwait(true);
        }
        catch (UnauthorizedAccessException)
        {
            // Cancellation is excluded from the general catch below and propagates; no status or
            // error is set for it.
            ErrorMessageAr = "تغييرُ حال الشركة يحتاج صلاحية تعديل الإعدادات.";
            return;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError(error, "The insurance company's state could not be changed.");
            ErrorMessageAr = "تعذّر تغيير حال الشركة.";
            return;
        }

        // Take the name and card count from the line as it was before the reload. LoadAsync
        // replaces every line in Insurers, so after the reload this line no longer belongs to the
        // list.
        var name = line.NameAr;
        var customers = line.Row.CustomerCount;
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (ErrorMessageAr.Length > 0)
        {
            return;
        }

        // A false result is reported only after the reload, so the list already shows the
        // company's current state when the owner reads "nothing changed".
        if (!changed)
        {
            StatusAr = "لم يتغيّر شيء.";
            return;
        }

        // The receptionist's question after closing a company a card is still on: do those
        // cards change now? They do not, and saying so is the point of the sentence.
        StatusAr = active
            ? $"استُؤنف التعامل مع «{name}»."
            : customers == 0
                ? $"أُوقف التعامل مع «{name}»."
                : string.Create(
                    CultureInfo.InvariantCulture,
                    $"أُوقف التعامل مع «{name}». و{customers} زبونًا ما زالوا يحملون بطاقتَها على ملفّاتهم — لم تُمسّ.");
    }
}

using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Catalogue;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>A system, or a branch, of the bundled therapeutic nomenclature.</summary>
public sealed record TherapeuticNodeLine(TherapeuticNode Node)
{
    /// <summary>The node's code.</summary>
    public string Path => Node.Path;

    /// <summary>The Arabic name, set back under its level so depth reads at a glance.</summary>
    public string LabelAr => new string(' ', (Node.Depth - 1) * 4) + Node.Label;

    /// <summary>How many drugs this branch holds.</summary>
    public string CountAr => string.Create(
        CultureInfo.InvariantCulture, $"{Node.DrugCount}");
}

/// <summary>A drug filed under the therapeutic code the source classified it to.</summary>
public sealed record ClassifiedDrugLine(ClassifiedDrug Drug)
{
    /// <summary>The trade name.</summary>
    public string NameAr => Drug.DisplayNameAr;

    /// <summary>Who makes it.</summary>
    public string CompanyAr => Drug.CompanyAr;

    /// <summary>Tablet, syrup, suspension.</summary>
    public string FormAr => Drug.DosageFormAr;

    /// <summary>The strength the label prints.</summary>
    public string StrengthAr => Drug.StrengthText;

    /// <summary>An empty string when the drug is not among the pharmacy's own lines.</summary>
    public string StateAr => Drug.AlreadyPulled ? "في أصنافك" : string.Empty;
}

/// <summary>Drives the therapeutic classification — a system, a path through it, and the drugs it holds.</summary>
public sealed partial class TherapeuticGroupViewModel : ObservableObject
{
    private readonly ITherapeuticGroupGateway _gateway;
    private readonly ILogger<TherapeuticGroupViewModel> _logger;

    // Raised by each read, so a read that a newer one has overtaken leaves the lists alone.
    private int _pathsGeneration;
    private int _drugsGeneration;

    /// <summary>The systems the bundled nomenclature holds.</summary>
    public ObservableCollection<TherapeuticNodeLine> Systems { get; } =
        new ObservableCollection<TherapeuticNodeLine>();

    /// <summary>The branches of the chosen system.</summary>
    public ObservableCollection<TherapeuticNodeLine> Paths { get; } =
        new ObservableCollection<TherapeuticNodeLine>();

    /// <summary>The drugs filed under the chosen path.</summary>
    public ObservableCollection<ClassifiedDrugLine> Drugs { get; } =
        new ObservableCollection<ClassifiedDrugLine>();

    /// <summary>The system the pharmacist chose.</summary>
    [ObservableProperty]
    private TherapeuticNodeLine? _selectedSystem;

    /// <summary>The path the pharmacist chose.</summary>
    [ObservableProperty]
    private TherapeuticNodeLine? _selectedPath;

    /// <summary>
    /// Informational text, such as an empty catalogue or a truncated list, kept separate from
    /// ErrorMessageAr.
    /// </summary>
    [ObservableProperty]
    private string _statusAr = string.Empty;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    public TherapeuticGroupViewModel(
        ITherapeuticGroupGateway gateway,
        ILogger<TherapeuticGroupViewModel> logger)
    {
        // Both dependencies are used without null checks further on, so they are rejected here
        // instead.
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);

        _gateway = gateway;
        _logger = logger;
    }

    /// <summary>The caveat the screen always shows, in Arabic.</summary>
    public static string ScopeNoticeAr =>
        "هذه قائمةُ الأدوية المرفقة بالبرنامج مصنَّفةً كما صنّفتها الجهةُ التي أصدرتها — "
        + "وليست ما في مخزنك. لربط صنفٍ منها بأصنافك، استعمل «الاستيراد والأسعار».";

    /// <summary>
    /// Clears any earlier error first, so a successful reload hides a message left by a failed one.
    /// An empty result is not treated as a failure: it shows a status telling the pharmacist to
    /// load the lists.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) brings the code back to the UI thread, which
            // ObservableCollection updates need.
            var systems =
                await _gateway.ReadSystemsAsync(cancellationToken).ConfigureAwait(true);

            // Cleared only after the read succeeds. A failed reload therefore leaves the earlier
            // systems on screen.
            Systems.Clear();
            foreach (TherapeuticNode system in systems)
            {
                Systems.Add(new TherapeuticNodeLine(system));
            }

            if (Systems.Count == 0)
            {
                StatusAr = "لم تُحمَّل قوائمُ الأدوية المرفقة بعد — حمِّلها من «الاستيراد والأسعار».";
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is let through rather than logged, so an abandoned read does not show
            // an error.
            _logger.LogError(exception, "The therapeutic systems could not be read.");
            ErrorMessageAr = "تعذّرت قراءة التسمية العلاجيّة.";
        }
    }

    // Choosing a system reads its branches; choosing a branch reads its drugs.
    partial void OnSelectedSystemChanged(TherapeuticNodeLine? value) =>
        _ = RefreshPathsAsync();

    /// <summary>
    /// Like the system handler, this starts the read without awaiting it. When selections change
    /// quickly, two reads can overlap, and only the latest adds to the collection.
    /// </summary>
    partial void OnSelectedPathChanged(TherapeuticNodeLine? value) =>
        _ = RefreshDrugsAsync();

    [RelayCommand]
    public async Task RefreshPathsAsync(CancellationToken cancellationToken = default)
    {
        // Drugs is cleared as well, because the drugs shown belong to a branch of the system that
        // was just replaced.
        int generation = ++_pathsGeneration;
        _drugsGeneration++;
        Paths.Clear();
        Drugs.Clear();

        // Copied once before the await, so a later change of selection cannot switch which system
        // this read belongs to.
        TherapeuticNodeLine? system = SelectedSystem;
        if (system is null)
        {
            return;
        }

        try
        {
            var paths =
                await _gateway.ReadPathsAsync(system.Path, cancellationToken).ConfigureAwait(true);
            if (generation != _pathsGeneration)
            {
                return;
            }

            foreach (TherapeuticNode path in paths)
            {
                Paths.Add(new TherapeuticNodeLine(path));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The therapeutic paths could not be read.");
            ErrorMessageAr = "تعذّرت قراءة فروع هذه المجموعة.";
        }
    }

    [RelayCommand]
    public async Task RefreshDrugsAsync(CancellationToken cancellationToken = default)
    {
        int generation = ++_drugsGeneration;
        Drugs.Clear();
        // Clears an earlier truncation notice, so it never sits beside a smaller branch. It also
        // clears the empty-list notice set by LoadAsync.
        StatusAr = string.Empty;

        TherapeuticNodeLine? path = SelectedPath;
        if (path is null)
        {
            return;
        }

        try
        {
            var drugs =
                await _gateway.ReadDrugsAsync(path.Path, cancellationToken).ConfigureAwait(true);
            if (generation != _drugsGeneration)
            {
                return;
            }

            foreach (ClassifiedDrug drug in drugs)
            {
                Drugs.Add(new ClassifiedDrugLine(drug));
            }

            // The status appears when 200 or more drugs arrive, on the reading that the gateway
            // caps a branch at 200. That cap is not set here, so the two numbers must be changed
            // together.
            if (Drugs.Count >= 200)
            {
                StatusAr = string.Create(
                    CultureInfo.InvariantCulture, $"عُرض أوّلُ {200} دواءٍ من هذا الفرع فقط.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "The classified drugs could not be read.");
            ErrorMessageAr = "تعذّرت قراءة أدوية هذا الفرع.";
        }
    }
}

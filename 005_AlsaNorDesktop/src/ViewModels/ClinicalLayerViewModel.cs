using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Data.Prescriptions;
using System.Linq;
using AlsaNor.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Drives the duplicate-therapy screen. It reports two lines on one prescription that carry the same
/// active ingredient under different trade names.
///
/// It does not check drug interactions. The screen says so itself (<see cref="ScopeNoticeAr"/>).
/// </summary>
public sealed partial class ClinicalLayerViewModel : ObservableObject
{
    private readonly IClinicalLayerGateway _gateway;
    private readonly ILogger<ClinicalLayerViewModel> _logger;

    public ClinicalLayerViewModel(IClinicalLayerGateway gateway, ILogger<ClinicalLayerViewModel> logger)
    {
        // A null gateway or logger fails here at construction rather than later inside a command.
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    // ---- what this screen does and does not check ------------------------------------------------

    /// <summary>What the screen finds and what it does not. Shown as-is.</summary>
    public const string ScopeNoticeAr =
        "هذه الشاشة تكشف **تكرار المادّة الفعّالة** في وصفةٍ واحدة — صنفان يحملان الدواءَ نفسَه. "
        + "ولا تفحص **تعارض الأدوية**: فحصُ التعارض يحتاج قاعدةَ بياناتٍ مُعتمَدةً ومُحدَّثة، "
        + "ولا توجد في هذا الإصدار. لا تقرأ خلوَّ هذه الشاشة على أنّه «لا تعارض».";

    /// <summary>The result when the checked rows share no active ingredient.</summary>
    public const string NothingDuplicatedAr = "لا صنفين في هذه الوصفة يحملان المادّةَ الفعّالة نفسَها.";

    /// <summary>
    /// The prescription has rows, but none of them has a registered active ingredient, so nothing was
    /// checked. This is never presented as a positive result.
    /// </summary>
    public const string NothingCheckedAr =
        "لم يُفحَص شيء: لا صنفَ في هذه الوصفة له مادّةٌ فعّالةٌ مسجَّلة. "
        + "سجّلِ الموادَّ من «المخزون ← المادّة الفعّالة» ثمّ أعِد الفحص.";

    // ---- the queue --------------------------------------------------------------------------------

    public ObservableCollection<ClinicalQueueLine> Queue { get; } = new();

    /// <summary>The findings for <see cref="Selected"/>: one per shared active ingredient.</summary>
    public ObservableCollection<DuplicateFindingLine> Findings { get; } = new();

    /// <summary>Names left out of the check.</summary>
    public ObservableCollection<string> Unchecked { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheck))]
    private ClinicalQueueLine? _selected;

    [ObservableProperty] private string _verdictAr = string.Empty;

    [ObservableProperty]
    private bool _verdictIsWarning;

    [ObservableProperty] private string _errorMessageAr = string.Empty;

    public bool CanCheck => Selected is not null;

    // -------------------------------------------------------------------------------------------

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first so a message from an earlier failed load does not stay on screen after a
        // successful one.
        ErrorMessageAr = string.Empty;
        try
        {
            var rows = await _gateway.ReadQueueAsync(cancellationToken).ConfigureAwait(true);
            // The queue is cleared only after the read succeeds, so a failed read leaves the
            // previous queue in place.
            Queue.Clear();
            foreach (var row in rows) Queue.Add(new ClinicalQueueLine(row));
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            _logger.LogError(x, "clinical.queue_read_failed");
            ErrorMessageAr = "تعذّرت قراءة طابور الوصفات.";
        }
    }

    /// <summary>
    /// Run the duplicate check for the selected prescription. Lines that name no catalogue item are
    /// not sent to the check; the screen counts them and lists them as unchecked.
    /// </summary>
    [RelayCommand]
    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        // Every output is reset before the null check, so nothing from the previous prescription
        // survives even when the check cannot run.
        ErrorMessageAr = string.Empty;
        VerdictAr = string.Empty;
        VerdictIsWarning = false;
        Findings.Clear();
        Unchecked.Clear();

        // Read once into a local so a selection change during the awaits cannot switch the
        // prescription mid-check.
        var selected = Selected;
        if (selected is null)
        {
            ErrorMessageAr = "اختر وصفةً أوّلًا.";
            return;
        }

        try
        {
            var detail = await _gateway.ReadPrescriptionAsync(selected.PrescriptionId, cancellationToken)
                .ConfigureAwait(true);
            // A missing prescription is reported as an error, never as an empty verdict.
            if (detail is null)
            {
                ErrorMessageAr = "لم تُوجد الوصفة.";
                return;
            }

            // Only lines naming a catalogue item are checked; the rest are counted apart.
            var named = detail.Lines.Where(l => l.ItemId is not null).Select(l => l.ItemId!.Value).ToArray();
            // For example, 5 lines of which 3 name an item gives 3 checked and 2 without an item.
            var withoutItem = detail.Lines.Count - named.Length;

            var outcome = await _gateway.CheckAsync(named, cancellationToken).ConfigureAwait(true);

            foreach (var finding in outcome.Findings) Findings.Add(new DuplicateFindingLine(finding));
            // Named items the catalogue links no ingredient to are unchecked; they are listed by name
            // before the count of lines without an item.
            foreach (var line in detail.Lines.Where(l => l.ItemId is Guid id && !outcome.Catalogue.Any(c => c.ItemId == id)))
                Unchecked.Add(line.ItemNameAr);
            if (withoutItem > 0)
                Unchecked.Add(string.Create(CultureInfo.InvariantCulture, $"و{withoutItem} سطرًا بلا دواءٍ محدَّد"));

            // Called only after Findings and Unchecked are filled, because the verdict reads both
            // counts.
            Verdict(named.Length);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            _logger.LogError(x, "clinical.check_failed");
            ErrorMessageAr = "تعذّر فحص الوصفة.";
        }
    }

    /// <summary>Say what the subset that WAS checked supports — and never more than that.</summary>
    private void Verdict(int checkedCount)
    {
        // Any finding wins: it is reported as a warning whatever else went unchecked.
        if (Findings.Count > 0)
        {
            VerdictIsWarning = true;
            VerdictAr = string.Create(CultureInfo.InvariantCulture,
                $"تكرارٌ في {Findings.Count} مادّة فعّالة — راجعِ الأصناف أدناه مع الطبيب أو المريض.");
            return;
        }

        // No duplicates found, but nothing (or too little) could be checked.
        if (checkedCount == 0 || Unchecked.Count >= checkedCount)
        {
            VerdictIsWarning = true;
            VerdictAr = NothingCheckedAr;
            return;
        }

        // Any unchecked entry turns the clean verdict into a warning and points to the list below.
        VerdictAr = Unchecked.Count == 0
            ? NothingDuplicatedAr
            : "لا صنفين في هذه الوصفة يحملان المادّةَ الفعّالة نفسَها. ولم تُفحَص الأصنافُ المذكورةُ في الأسفل.";
        VerdictIsWarning = Unchecked.Count > 0;
    }
}

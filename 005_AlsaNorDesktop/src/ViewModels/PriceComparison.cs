/*
 * Loads the price comparison for this branch's two latest price lists through a gateway, wraps
 * each row for display and lets the user filter by movement. LoadAsync stores the fetched rows in
 * a private full list and calls Apply. Apply rebuilds the bound Rows collection from that list and
 * recounts the summary. Changing MovementFilter, directly or through Filter, reruns Apply on the
 * same list without another read, so the visible rows and the summary come from the last
 * successful load.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using AlsaNor.Data.Import;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The real comparison reader behind the price comparison screen.</summary>
public sealed class PriceComparisonGateway : IPriceComparisonGateway
{
    private readonly PriceListComparisonReader _reader;

    public PriceComparisonGateway(PriceListComparisonReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    public Task<IReadOnlyList<PriceComparisonRow>> CompareLatestAsync(CancellationToken cancellationToken = default)
        => _reader.CompareLatestThisBranchAsync(cancellationToken);
}

/// <summary>A comparison line. A zero amount shows as a dash.</summary>
public sealed class PriceComparisonLine
{
    public PriceComparisonLine(PriceComparisonRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    public PriceComparisonRow Row { get; }
    public string NameAr => Row.NameAr;
    public string MovementAr => Row.MovementAr;

    /// <summary>
    /// Tone names are returned as plain strings. The label that the summary counts as new has no
    /// case here, so like any other text it gets Neutral.
    /// </summary>
    public string MovementTone => Row.MovementAr switch
    {
        "ارتفع" => "Warn",
        "نزل" => "Ok",
        "محذوف" => "Danger",
        _ => "Neutral",
    };

    public string PreviousText => Money(Row.PreviousMilli);
    public string CurrentText => Money(Row.CurrentMilli);

    /// <summary>
    /// ChangeBp is in hundredths of a percent: 1234 becomes 12.34 and prints "+12.3%", and -250
    /// prints "−2.5%" with a Unicode minus sign. Zero prints nothing.
    /// </summary>
    public string ChangeText => Row.ChangeBp == 0
        ? string.Empty
        : string.Create(CultureInfo.InvariantCulture, $"{(Row.ChangeBp > 0 ? "+" : "−")}{Math.Abs(Row.ChangeBp) / 100.0:0.0}%");

    /// <summary>
    /// Integer division drops the fractional dinar: 12,500 milli becomes 12, and 1,234,567 becomes
    /// 1,234, which N0 prints as "1,234". Zero prints a dash.
    /// </summary>
    private static string Money(long milli) => milli == 0 ? "—" : (milli / 1000).ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>
/// The previous price against the current one, with the change, for the two latest
/// price lists of this branch.
/// </summary>
public sealed partial class PriceComparisonViewModel : ObservableObject
{
    /// <summary>The one sentence for a branch with fewer than two imports — says what to do.</summary>
    public const string NeedsTwoAr =
        "المقارنة تحتاج قائمتين. استورد قائمةً ثانيةً من «الاستيراد والأسعار» ثم عد.";

    public const string NothingMovedAr = "لم يتغيّر شيءٌ بين آخر قائمتين.";

    private readonly IPriceComparisonGateway _gateway;
    private readonly ILogger<PriceComparisonViewModel> _logger;

    /// <summary>Filled client-side — the comparison is already in memory.</summary>
    public ObservableCollection<PriceComparisonLine> Rows { get; } = new();
    /// <summary>
    /// Holds the full result of the last load. Apply filters it into Rows and counts it for the
    /// summary, so changing the filter needs no gateway call.
    /// </summary>
    private List<PriceComparisonLine> _all = new();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _summaryAr = NeedsTwoAr;

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>Which movement is shown; empty shows all.</summary>
    [ObservableProperty]
    private string _movementFilter = string.Empty;

    public PriceComparisonViewModel(IPriceComparisonGateway gateway, ILogger<PriceComparisonViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which Apply needs because it
            // changes the bound ObservableCollection.
            var rows = await _gateway.CompareLatestAsync(cancellationToken).ConfigureAwait(true);
            _all = rows.Select(r => new PriceComparisonLine(r)).ToList();
            Apply();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "price_comparison.read_failed");
            ErrorMessageAr = "تعذّرت قراءة المقارنة.";
        }
        finally
        {
            // Runs on success, failure and cancellation, so the busy flag is cleared in every
            // case.
            IsBusy = false;
        }
    }

    /// <summary>Clicking the same movement again clears it.</summary>
    [RelayCommand]
    public void Filter(string? movement)
    {
        // Null is treated as empty, so Filter(null) always ends with no filter.
        var value = movement ?? string.Empty;
        // With the filter set to one movement, passing that movement again compares equal and
        // clears the filter; passing a different movement replaces it.
        MovementFilter = string.Equals(MovementFilter, value, StringComparison.Ordinal) ? string.Empty : value;
    }

    /// <summary>
    /// The generated hook runs only when the value actually changes, so Filter(null) with no filter
    /// set does not re-apply.
    /// </summary>
    partial void OnMovementFilterChanged(string value) => Apply();

    private void Apply()
    {
        // Rows is cleared and refilled in place, because its getter-only instance is the one the
        // view binds to.
        Rows.Clear();
        foreach (var line in _all)
        {
            if (MovementFilter.Length > 0 && !string.Equals(line.MovementAr, MovementFilter, StringComparison.Ordinal))
            {
                continue;
            }

            Rows.Add(line);
        }

        // Any empty result shows the two-lists message; Rows has already been emptied above.
        if (_all.Count == 0)
        {
            SummaryAr = NeedsTwoAr;
            return;
        }

        // Counts come from the full list, not the filtered Rows, so the summary stays the same
        // under any filter. Labels outside these four are not counted.
        var up = _all.Count(l => l.MovementAr == "ارتفع");
        var down = _all.Count(l => l.MovementAr == "نزل");
        var added = _all.Count(l => l.MovementAr == "جديد");
        var removed = _all.Count(l => l.MovementAr == "محذوف");
        SummaryAr = string.Create(CultureInfo.InvariantCulture, $"ارتفع: {up} · نزل: {down} · جديد: {added} · محذوف: {removed}");
    }
}

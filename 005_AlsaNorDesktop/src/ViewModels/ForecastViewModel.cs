using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The demand forecast / reorder planner.
/// </summary>
/// <remarks>
/// <b>Read-only</b>: nothing here writes. Each refresh reads the report again, rebuilds the lines
/// and sums the frozen capital, the out-of-stock lines that still sell and the reorder suggestions.
/// </remarks>
public sealed partial class ForecastViewModel : ObservableObject
{
    /// <summary>Headline shown while there are no lines.</summary>
    public const string NothingToShowAr = "لا أصناف فعّالة بعد.";

    /// <summary>The caveat shown beside the figures.</summary>
    public const string ScopeAr =
        "التصنيف نسبيّ لهذه الصيدلية على آخر ٦٠ يومًا. «نجم» و«رابح» = الأعلى ربحًا خلال ٢٨ يومًا.";

    private readonly IForecastGateway _gateway;
    private readonly ILogger<ForecastViewModel> _logger;

    /// <summary>The lines of the last successful read.</summary>
    public ObservableCollection<ForecastLine> Lines { get; } = new();

    public ForecastViewModel(IForecastGateway gateway, ILogger<ForecastViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    /// <summary>Raised when the user asks to follow a line; the caller navigates.</summary>
    public event EventHandler<ItemLedgerRequest>? LedgerRequested;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessageAr = string.Empty;
    [ObservableProperty] private string _headlineAr = NothingToShowAr;
    [ObservableProperty] private string _windowAr = string.Empty;
    [ObservableProperty] private string _frozenCapitalAr = string.Empty;
    [ObservableProperty] private ForecastLine? _selectedLine;

    [RelayCommand]
    private void OpenLedger()
    {
        // Clearing first means a successful request leaves no stale message from an earlier
        // attempt.
        ErrorMessageAr = string.Empty;
        if (SelectedLine is null)
        {
            ErrorMessageAr = "اختر صنفًا من القائمة أولًا.";
            return;
        }
        // The view model only raises the request; navigation is the subscriber's job, and with no
        // subscriber nothing happens.
        LedgerRequested?.Invoke(this, new ItemLedgerRequest(SelectedLine.Row.ItemId, SelectedLine.Row.NameAr));
    }

    [RelayCommand]
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the UI context, which the Lines collection and bound
            // properties need after the await.
            var report = await _gateway.ReadAsync(cancellationToken).ConfigureAwait(true);
            // The old rows and selection are dropped only once the read succeeds; a failed or
            // cancelled read leaves them in place.
            SelectedLine = null;
            Lines.Clear();

            // Frozen capital is summed in the same unit as ValueAtCostMilli; the checked sum
            // throws on overflow, which the catch below turns into the error message.
            long frozen = 0;
            int outOfStock = 0;
            int reorderCount = 0;
            foreach (var row in report.Rows)
            {
                Lines.Add(new ForecastLine(row));
                // Only stagnant and slow lines count as frozen; other classes add nothing however
                // much stock they hold.
                if (row.Class is DemandClass.Stagnant or DemandClass.Slow)
                {
                    // Valued at cost.
                    frozen = checked(frozen + row.ValueAtCostMilli);
                }
                if (row.IsOutOfStockWithSales) { outOfStock++; }
                if (row.Reorder is not null) { reorderCount++; }
            }

            // Invariant culture keeps the number and date formatting the same on every machine
            // locale.
            WindowAr = string.Create(CultureInfo.InvariantCulture,
                $"من {report.WindowFrom} إلى {report.WindowTo}");
            FrozenCapitalAr = string.Create(CultureInfo.InvariantCulture,
                $"رأس مال مجمّد (راكد + بطيء): {frozen.ToString("N0", CultureInfo.InvariantCulture)} فلس");
            // An empty report shows the fixed headline rather than a row of zero counts.
            HeadlineAr = Lines.Count == 0
                ? NothingToShowAr
                : string.Create(CultureInfo.InvariantCulture,
                    $"{Lines.Count} صنف · نفد بمبيعات: {outOfStock} · اقتراحات طلب: {reorderCount}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read leaves the previous rows in place.
            _logger.LogError(ex, "forecast.read_failed: the demand forecast did not load.");
            ErrorMessageAr = "تعذّر تحميل التنبؤ. حاول مرة أخرى.";
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy flag never sticks.
            IsBusy = false;
        }
    }
}

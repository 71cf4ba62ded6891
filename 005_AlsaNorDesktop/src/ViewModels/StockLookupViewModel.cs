using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// <c>المخزون</c> — the read-only view of items, stock and batches. <see cref="LoadCommand"/>
/// reads this branch through the gateway; the four scopes, the search box and the KPI tiles all
/// work off the one fetched result, so no scope is a second round trip.
/// </summary>
public sealed partial class StockLookupViewModel : ObservableObject
{
    private readonly IStockLookupGateway _gateway;
    private readonly ILogger<StockLookupViewModel> _logger;

    /// <summary>
    /// Holds every row from the last successful load; Apply filters from this list, so changing
    /// scope or search never calls the gateway again. Reset to empty when a load fails.
    /// </summary>
    private IReadOnlyList<StockLookupLine> _all = Array.Empty<StockLookupLine>();

    /// <summary>
    /// The rows the table shows, after the filter and the search box.
    /// </summary>
    public ObservableCollection<StockLookupLine> Lines { get; } = new();

    /// <summary>
    /// Gets or sets the selected filter, which updates the displayed rows.
    /// </summary>
    [ObservableProperty]
    private StockFilter _filter;

    /// <summary>
    /// Gets or sets a value indicating whether the view is currently busy.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Matched as a trimmed, case-insensitive substring of the Arabic name, the second name or the
    /// shelf code; blank or whitespace-only text shows every row of the current filter.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// The Arabic validation / failure line, or <c>""</c> when there is nothing to say.
    /// </summary>
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>
    /// KPI tile values, fetched alongside the rows from the same "this branch" scope; "—" until the first load.
    /// </summary>
    [ObservableProperty]
    private string _itemCountText = "—";

    /// <summary>
    /// Like the other tiles, this comes from the page totals, not from counting the rows in Lines,
    /// so it does not change with the filter or search.
    /// </summary>
    [ObservableProperty]
    private string _lowCountText = "—";

    [ObservableProperty]
    private string _outCountText = "—";

    [ObservableProperty]
    private string _withBatchesCountText = "—";

    [ObservableProperty]
    private string _stockValueText = "—";

    public StockLookupViewModel(IStockLookupGateway gateway, ILogger<StockLookupViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    /// <summary>
    /// Both hooks rebuild Lines from _all, so the table follows the filter and search box without a
    /// reload.
    /// </summary>
    partial void OnFilterChanged(StockFilter value) => Apply();

    partial void OnSearchTextChanged(string value) => Apply();

    /// <summary>Reads this branch and replaces the table; the filter and search are reapplied.</summary>
    [RelayCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        // Cleared before the read so an old failure line never sits next to fresh data.
        ErrorMessageAr = string.Empty;

        try
        {
            // ConfigureAwait(true) resumes on the calling context, which the writes to Lines and
            // the bound properties below depend on.
            var page = await _gateway.ReadThisBranchAsync(cancellationToken).ConfigureAwait(true);
            _all = page.Rows.Select(static r => new StockLookupLine(r)).ToList();

            ItemCountText = Count(page.Totals.ItemCount);
            LowCountText = Count(page.Totals.LowCount);
            OutCountText = Count(page.Totals.OutCount);
            WithBatchesCountText = Count(page.Totals.WithBatchesCount);
            StockValueText = AlsaNor.Printing.Receipts.MoneyText.FormatWholeDinars(
                AlsaNor.Core.Money.FromMilli(page.Totals.StockValueMilli));

            // Runs after _all is replaced so the current filter and search carry over to the new
            // rows.
            Apply();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The stock table could not be read");
            ErrorMessageAr = "تعذّر قراءة جدول الأصناف. حاول مرّةً أخرى.";
            _all = Array.Empty<StockLookupLine>();
            Lines.Clear();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Each scope command only sets Filter; the change hook does the refill.
    /// </summary>
    [RelayCommand]
    private void ShowAll() => Filter = StockFilter.All;

    [RelayCommand]
    private void ShowWithBatches() => Filter = StockFilter.WithBatches;

    [RelayCommand]
    private void ShowLow() => Filter = StockFilter.Low;

    [RelayCommand]
    private void ShowOut() => Filter = StockFilter.Out;

    /// <summary>Refills the table with the rows left after the filter and the search box.</summary>
    private void Apply()
    {
        var needle = SearchText.Trim();

        // Lines is cleared and refilled one row at a time rather than replaced, because the
        // property is get-only and the table is bound to this one collection.
        Lines.Clear();
        foreach (var line in _all)
        {
            if (!Passes(line, Filter))
            {
                continue;
            }

            if (needle.Length > 0 && !Matches(line, needle))
            {
                continue;
            }

            Lines.Add(line);
        }
    }

    private static bool Passes(StockLookupLine line, StockFilter filter)
        => filter switch
        {
            StockFilter.WithBatches => line.Row.HasBatches,
            StockFilter.Low => line.Row.IsLow,
            StockFilter.Out => line.Row.IsOut,
            _ => true,
        };

    private static bool Matches(StockLookupLine line, string needle)
        => line.Row.NameAr.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || line.Row.NameEn.Contains(needle, StringComparison.OrdinalIgnoreCase)
            || line.Row.LocationCode.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Invariant culture keeps the grouping separator the same on every machine, e.g. 12345 becomes
    /// "12,345".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}

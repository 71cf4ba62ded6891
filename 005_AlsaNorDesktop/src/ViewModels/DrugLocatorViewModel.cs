/*
 * Runs a drug search page. SearchAsync asks the gateway for matching item cards, fills Matches and
 * selects the first one. That selection fires OnSelectedItemChanged, which loads the item's batch
 * locations into Locations as DrugLocationLine rows. DrugLocatorGateway forwards both calls to
 * DrugLocatorReader, and the locate call goes to its this-branch method. StatusAr and
 * ErrorMessageAr carry the outcome text, and IsBusy covers only the search, not the location load.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

public sealed class DrugLocatorGateway : IDrugLocatorGateway
{
    private readonly DrugLocatorReader _reader;

    public DrugLocatorGateway(DrugLocatorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    /// <summary>
    /// The limit defaults to 12 matches and is passed through unchanged.
    /// </summary>
    public Task<IReadOnlyList<ItemCard>> SearchAsync(string query, int limit = 12, CancellationToken cancellationToken = default)
    {
        return _reader.SearchAsync(query, limit, cancellationToken);
    }

    public Task<IReadOnlyList<DrugLocation>> LocateAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        return _reader.LocateThisBranchAsync(itemId, cancellationToken);
    }
}

/// <summary>One row of the batches-on-shelves grid. Formatting lives here, not in the view, so
/// the wording and the units are testable.</summary>
public sealed class DrugLocationLine
{
    public DrugLocationLine(DrugLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        Location = location;
    }

    public DrugLocation Location { get; }

    /// <summary>
    /// An empty location code shows a fixed placeholder, so the shelf column is never blank.
    /// </summary>
    public string WhereAr => Location.LocationCode.Length == 0 ? "بلا موقع" : Location.LocationCode;

    public string ExpiryText => Location.ExpiryDate;

    /// <summary>The quantity on hand, in the item's base unit.</summary>
    public string QtyText => Location.QtyOnHandBase.ToString("N0", CultureInfo.InvariantCulture);

    public string BatchText => Location.BatchNo.Length == 0 ? "—" : Location.BatchNo;

    /// <summary>
    /// The label is empty on every row whose IsNextOut flag is false.
    /// </summary>
    public string NextOutAr => Location.IsNextOut ? "هذه أوّلًا" : string.Empty;
}

/// <summary>
/// The drug-locator page: "أين يوجد الدواء؟" — type a drug name, pick it, and read
/// which shelves hold it, how much is on each, which lot goes out first. Reads run for THIS
/// branch; the gateway is injected so the page is testable without a database.
/// </summary>
public sealed partial class DrugLocatorViewModel : ObservableObject
{
    public const string AskAr = "اكتب اسم الدواء لتعرف على أيّ رفٍّ هو.";

    public const string NoItemAr = "لا صنفَ بهذا الاسم.";

    public const string NoStockAr = "الصنف موجود في الفهرس ولا توجد منه كميّة الآن.";

    private readonly IDrugLocatorGateway _gateway;
    private readonly ILogger<DrugLocatorViewModel> _logger;

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private ItemCard? _selectedItem;

    [ObservableProperty]
    private string _statusAr = "اكتب اسم الدواء لتعرف على أيّ رفٍّ هو.";

    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    public ObservableCollection<ItemCard> Matches { get; } = [];

    public ObservableCollection<DrugLocationLine> Locations { get; } = [];

    public DrugLocatorViewModel(IDrugLocatorGateway gateway, ILogger<DrugLocatorViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    [RelayCommand]
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        ErrorMessageAr = string.Empty;
        // A whitespace-only query counts as empty. It clears both lists and the selection without
        // calling the gateway, and IsBusy is never raised.
        if (Query.Trim().Length == 0)
        {
            Matches.Clear();
            Locations.Clear();
            SelectedItem = null;
            StatusAr = AskAr;
            return;
        }

        IsBusy = true;
        try
        {
            // The query is sent untrimmed, with the default limit. ConfigureAwait(true) resumes on
            // the captured context, so the collection updates below happen there.
            var cards = await _gateway.SearchAsync(Query, cancellationToken: cancellationToken).ConfigureAwait(true);
            Matches.Clear();
            foreach (var card in cards)
                Matches.Add(card);

            // Old locations are dropped here. The selection change below fills them again.
            Locations.Clear();
            if (Matches.Count == 0)
            {
                SelectedItem = null;
                StatusAr = NoItemAr;
                return;
            }

            // Setting SelectedItem fires OnSelectedItemChanged, which starts the location load.
            // The search does not await that load, so IsBusy returns to false before the locations
            // arrive.
            SelectedItem = Matches[0];
        }

        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other failure is logged and shown, and
            // Matches keeps whatever was added before the failure.
            _logger.LogError(ex, "drug_locator.search_failed");
            ErrorMessageAr = "تعذّر البحث. حاول مرّةً أخرى.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedItemChanged(ItemCard? value)
    {
        if (value is null)
        {
            Locations.Clear();
            return;
        }

        // The load task is discarded, and no cancellation token is passed. LoadLocationsAsync
        // handles its own non-cancellation errors.
        _ = LoadLocationsAsync(value.ItemId);
    }

    private async Task LoadLocationsAsync(Guid itemId)
    {
        try
        {
            var lines = await _gateway.LocateAsync(itemId).ConfigureAwait(true);
            Locations.Clear();
            foreach (var line in lines)
                Locations.Add(new DrugLocationLine(line));

            // The status reports the batch count, or a "no stock" notice when the item exists but
            // no rows come back.
            StatusAr = Locations.Count == 0
                ? NoStockAr
                : string.Create(CultureInfo.InvariantCulture, $"دفعات على الرفوف: {Locations.Count}");
        }

        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "drug_locator.locate_failed");
            ErrorMessageAr = "تعذّرت قراءة مواقع الدفعات.";
        }
    }
}

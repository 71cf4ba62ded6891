using CommunityToolkit.Mvvm.ComponentModel;
using AlsaNor.Core.Export;
using AlsaNor.Desktop.Services;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The المخزن workspace's host: it shows one tab and leads with what expires.
/// Adding a tool to this workspace is one line of XAML — the maintenance rule
/// says modules register, they're never edited.
/// </summary>
/// <remarks>
/// Every inventory screen that has not shipped yet is listed here as a tab with
/// its arabic name and nothing inside it — the sidebar entries point at this
/// workspace, so each screen still has somewhere to open instead of being
/// invisible until it ships.
/// </remarks>
public sealed partial class InventoryViewModel : ObservableObject, IExportableGrid
{
    /// <summary>
    /// Shown by every tab whose screen has nothing inside it yet, so a sidebar entry always opens
    /// somewhere.
    /// </summary>
    public const string UnbuiltTabMessageAr = "هذه الشاشة تُبنى في هذا الإصدار ولم تُنجَز بعد.";
    /// <summary>
    /// These indexes must match the tab order in the XAML; Current() and the handover handlers
    /// select tabs by them, so reordering tabs without renumbering opens or exports the wrong
    /// screen.
    /// </summary>
    public const int SupplierReturnsTabIndex = 2;
    public const int StockCorrectionTabIndex = 3;
    public const int StockCountTabIndex = 4;
    public const int ItemCardTabIndex = 5;
    public const int SupplierCardTabIndex = 6;
    public const int StockWriteOffTabIndex = 7;
    public const int ForecastTabIndex = 8;
    public const int ItemLedgerTabIndex = 9;

    /// <summary>
    /// Indexes 0 and 1 (receiving, expiry) are used as bare literals in Current(), so the named
    /// constants start at 2.
    /// </summary>
    public const int SupplierAccountTabIndex = 10;

    public const int StockLookupTabIndex = 11;

    public const int DrugLocatorTabIndex = 12;

    public const int SearchSynonymsTabIndex = 13;

    public const int ShelfRegisterTabIndex = 14;

    public const int SectionRegisterTabIndex = 15;

    public const int IngredientRegisterTabIndex = 16;

    public const int TherapeuticGroupTabIndex = 17;

    [ObservableProperty]
    private int _selectedIndex;

    public InventoryViewModel(
        ReceivingViewModel receiving,
        ExpiryDashboardViewModel expiry,
        SupplierReturnViewModel supplierReturns,
        StockCorrectionViewModel stockCorrection,
        StockCountViewModel stockCount,
        ItemCardViewModel itemCard,
        SupplierCardViewModel supplierCard,
        StockWriteOffViewModel stockWriteOff,
        ForecastViewModel forecast,
        ItemLedgerViewModel itemLedger,
        SupplierAccountViewModel supplierAccount,
        StockLookupViewModel? stockLookup,
        DrugLocatorViewModel? drugLocator,
        SearchSynonymsViewModel? searchSynonyms,
        ShelfRegisterViewModel? shelfRegister,
        SectionRegisterViewModel? sectionRegister,
        IngredientRegisterViewModel? ingredientRegister,
        TherapeuticGroupViewModel? therapeuticGroup)
    {
        // StockWriteOff is not null-checked here, though its event handler calls it unguarded.
        ArgumentNullException.ThrowIfNull(receiving);
        ArgumentNullException.ThrowIfNull(expiry);
        ArgumentNullException.ThrowIfNull(supplierReturns);
        ArgumentNullException.ThrowIfNull(stockCorrection);
        ArgumentNullException.ThrowIfNull(stockCount);
        ArgumentNullException.ThrowIfNull(itemCard);
        ArgumentNullException.ThrowIfNull(supplierCard);
        ArgumentNullException.ThrowIfNull(forecast);
        ArgumentNullException.ThrowIfNull(itemLedger);
        ArgumentNullException.ThrowIfNull(supplierAccount);
        Receiving = receiving;
        Expiry = expiry;
        SupplierReturns = supplierReturns;
        StockCorrection = stockCorrection;
        StockCount = stockCount;
        ItemCard = itemCard;
        SupplierCard = supplierCard;
        StockWriteOff = stockWriteOff;
        Forecast = forecast;
        ItemLedger = itemLedger;
        SupplierAccount = supplierAccount;
        // StockLookup is the one optional tab: it is stored as given, and a null leaves that tab
        // with nothing to export.
        StockLookup = stockLookup;
        // The other optional-typed registers are required in practice and throw at construction
        // when missing.
        DrugLocator = drugLocator ?? throw new ArgumentNullException(nameof(drugLocator));
        SearchSynonyms = searchSynonyms ?? throw new ArgumentNullException(nameof(searchSynonyms));
        ShelfRegister = shelfRegister ?? throw new ArgumentNullException(nameof(shelfRegister));
        SectionRegister = sectionRegister ?? throw new ArgumentNullException(nameof(sectionRegister));
        IngredientRegister = ingredientRegister ?? throw new ArgumentNullException(nameof(ingredientRegister));
        TherapeuticGroup = therapeuticGroup ?? throw new ArgumentNullException(nameof(therapeuticGroup));
        // Cross-tab handovers: expiry rows can jump to supplier returns or write-off, and both the
        // item card and forecast open the item ledger through one shared handler.
        Expiry.ReturnToSupplierRequested += OnReturnToSupplierRequested;
        Expiry.WriteOffRequested += OnWriteOffRequested;
        ItemCard.LedgerRequested += OnLedgerRequested;
        Forecast.LedgerRequested += OnLedgerRequested;
    }

    public ReceivingViewModel Receiving { get; }

    public ExpiryDashboardViewModel Expiry { get; }

    public ForecastViewModel Forecast { get; }

    public SupplierReturnViewModel SupplierReturns { get; }

    public StockCorrectionViewModel StockCorrection { get; }

    public StockCountViewModel StockCount { get; }

    public ItemCardViewModel ItemCard { get; }

    public SupplierCardViewModel SupplierCard { get; }

    public StockWriteOffViewModel StockWriteOff { get; }

    /// <summary>صادر المنتج — the merged history, one per selected card.</summary>
    public ItemLedgerViewModel ItemLedger { get; }

    /// <summary>صادر المجهز — one supplier's statement, drilling into ItemLedger.</summary>
    public SupplierAccountViewModel SupplierAccount { get; }

    /// <summary>بحث الرصيد — the live inventory record of one drug (RPT-020).</summary>
    public StockLookupViewModel? StockLookup { get; }

    /// <summary>محدد الدواء — where a drug is kept, two tables joined (SHELF-040).</summary>
    public DrugLocatorViewModel DrugLocator { get; }

    /// <summary>مرادفات البحث — misspelling merge and product-name alias (SRC-030/031).</summary>
    public SearchSynonymsViewModel SearchSynonyms { get; }

    /// <summary>سجل الرفوف — fridge/safe/ventilated shelf bins and quarantine locations (SHELF-020..023).</summary>
    public ShelfRegisterViewModel ShelfRegister { get; }

    /// <summary>سجل الأقسام — the six floor areas, the balance's first grouping axis (SEC-020).</summary>
    public SectionRegisterViewModel SectionRegister { get; }

    public IngredientRegisterViewModel IngredientRegister { get; }

    public TherapeuticGroupViewModel TherapeuticGroup { get; }

    public string UnbuiltMessageAr => UnbuiltTabMessageAr;

    /// <summary>
    /// Lands on the supplier-return tab and seeds its flow with the batches the
    /// dashboard handed over — those rows say missing even when nothing is on
    /// the shelf, which is exactly when the supplier-return applies.
    /// </summary>
    /// <remarks>
    /// Takes the whole seed batch rather than one row because the dashboard is a
    /// multi-select grid now: it picks ALL of the cheapest bucket's rows at once,
    /// so the operator never gets walked through the same return once per row of a
    /// count of fifty. The event keeps its name — the dashboard's "request" is the
    /// op-spec word and well used in this file — but what it carries is the plural
    /// it always meant.
    /// </remarks>
    private void OnReturnToSupplierRequested(
        object? sender, IReadOnlyList<SupplierReturnSeed> batches)
    {
        // Seed before switching, so the tab shows the handed-over batches as soon as it becomes
        // visible.
        SupplierReturns.Seed(batches);
        SelectedIndex = SupplierReturnsTabIndex;
    }

    private void OnWriteOffRequested(object? sender, ExpiredBatchHandover handover)
    {
        // SeedAsync is not awaited; the tab switches at once and the seed finishes afterwards,
        // with any fault left unobserved here.
        SelectedIndex = StockWriteOffTabIndex;
        StockWriteOff.SeedAsync(handover.ItemId, handover.ItemBatchId);
    }

    /// <summary>
    /// Export delegates to whichever tab is selected; a tab that is not an IExportableGrid, or an
    /// index outside the map, yields null despite the non-null return type.
    /// </summary>
    public ExportSheet BuildExportSheet()
        => (Current() as IExportableGrid)?.BuildExportSheet()!;

    private void OnLedgerRequested(object? sender, ItemLedgerRequest request)
    {
        SelectedIndex = ItemLedgerTabIndex;
        // Fire-and-forget like the write-off seed: the ledger loads after the tab has already
        // switched.
        ItemLedger.ShowAsync(request);
    }

    /// <summary>
    /// Maps every tab index to its ViewModel; a new tab needs an arm here or it can never export.
    /// </summary>
    private object? Current() => SelectedIndex switch
    {
        0 => Receiving,
        1 => Expiry,
        SupplierReturnsTabIndex => SupplierReturns,
        StockCorrectionTabIndex => StockCorrection,
        StockCountTabIndex => StockCount,
        ItemCardTabIndex => ItemCard,
        SupplierCardTabIndex => SupplierCard,
        StockWriteOffTabIndex => StockWriteOff,
        ForecastTabIndex => Forecast,
        ItemLedgerTabIndex => ItemLedger,
        SupplierAccountTabIndex => SupplierAccount,
        StockLookupTabIndex => StockLookup,
        DrugLocatorTabIndex => DrugLocator,
        SearchSynonymsTabIndex => SearchSynonyms,
        ShelfRegisterTabIndex => ShelfRegister,
        SectionRegisterTabIndex => SectionRegister,
        IngredientRegisterTabIndex => IngredientRegister,
        TherapeuticGroupTabIndex => TherapeuticGroup,
        _ => null,
    };
}

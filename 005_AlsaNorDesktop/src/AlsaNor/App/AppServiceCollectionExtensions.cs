/*
 * Builds the app's dependency-injection graph in one pass. The host passes a lifetime, and a
 * private Registrar stamps it onto nearly every descriptor. A few view-models are pinned to
 * transient and the licence store to one process-wide instance. Registrations that need values the
 * container does not hold (the log directory from the options and the displayed version) are
 * factories that close over those values. Registrar calls Add rather than TryAdd, so calling
 * AddAlsaNorApp twice leaves duplicate descriptors, and resolving a single service then uses the
 * last one.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using AlsaNor.Attendance;
using AlsaNor.Data.Backup;
using AlsaNor.Data.Feedback;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Support;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Diagnostics;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.App;

/// <summary>
/// Registers every shared service and view-model. The host decides whether this is
/// scoped (the web server, one per request) or singleton (the desktop window).
/// </summary>
public static class AppServiceCollectionExtensions
{
    /// <summary>
    /// Nothing is resolved here; descriptors are only appended, so a missing constructor dependency
    /// surfaces only at first resolution, when the container throws. Returns the same collection
    /// for chaining.
    /// </summary>
    public static IServiceCollection AddAlsaNorApp(
        this IServiceCollection services, ServiceLifetime lifetime, AlsaNorAppOptions options)
    {
        // Both checks run before anything is appended, so a null argument leaves the collection
        // untouched; options is captured by the backup factory below and would otherwise fail only
        // when that gateway is first resolved.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        // Every r.Add call uses this lifetime; direct services.Add* calls do not.
        var r = new Registrar(services, lifetime);

        // Session and security.
        r.Add<StartupStamp>();
        r.Add<PermissionChecker>();
        r.Add<PosSession>();
        r.Add<IPosUserDirectory, AppUserDirectory>();

        // Transient whatever the host lifetime, so each resolution builds a fresh view-model even
        // when the rest are singletons; the same holds for the welcome and shift view-models and
        // CustomerFileViewModel.
        services.AddTransient<LoginViewModel>();
        r.Add<IFirstRunGateway, FirstRunGateway>();
        services.AddTransient<WelcomeViewModel>();
        r.Add<ICashSessionGateway, CashSessionGateway>();
        services.AddTransient<ShiftViewModel>();

        r.Add<MainViewModel>();
        // Takes the raw collection as well because some registrations in there bypass the
        // Registrar lifetime.
        AddPointOfSale(r, services);

        // Backup and restore also need the log directory from the options.
        r.Add<IBackupRestoreGateway>(provider => new BackupRestoreGateway(
            provider.GetRequiredService<DatabaseRestoreService>(),
            provider.GetRequiredService<BackupDestinationReader>(),
            provider.GetRequiredService<DiagnosticBundleBuilder>(),
            options.LogDirectory));
        r.Add<BackupRestoreViewModel>();
        return services;
    }

    /// <summary>
    /// Most screens are a gateway interface registered just before its view-model. The container
    /// resolves by type, so this ordering matters only when a type is registered twice.
    /// </summary>
    private static void AddPointOfSale(Registrar r, IServiceCollection services)
    {
        r.Add<ShortageBatchReader>();
        r.Add<IPosCatalogue, ItemStoreCatalogue>();
        r.Add<IPosPricePreview, SaleCommitPricePreview>();
        r.Add<IPosSaleCommitter, SaleCommitAdapter>();
        r.Add<IPosDraftStore, SaleDraftStoreAdapter>();
        r.Add<IOpenCashSessionReader, OpenCashSessionReader>();
        r.Add<INearestLiveBatchReader, NearestLiveBatchReader>();
        r.Add<IPosReceiptSource, SaleReceiptSource>();
        r.Add<IReceiptPrintRecorder, ReceiptPrintRecorder>();
        r.Add<ICustomerCreditReader, CustomerCreditReader>();
        r.Add<IPosCustomerDirectory, PosCustomerDirectory>();
        r.Add<ISaleHistoryGateway, SaleHistoryGateway>();
        r.Add<IDrawerOnPrintPolicy, DrawerOnPrintPolicy>();
        r.Add<IDrawerOpenRecorder, DrawerOpenRecorder>();
        r.Add<CashDrawerService>();
        r.Add<SaleCompletionService>();

        // Under a scoped host each request gets its own sale view-model; under a singleton host
        // one instance lives as long as the provider.
        r.Add<PosSaleViewModel>();
        r.Add<PosSaleScreenComposer>();
        r.Add<CrashReporter>();

        r.Add<IReceivingGateway, ReceivingGateway>();
        r.Add<IInvoiceScanGateway, InvoiceScanGateway>();
        r.Add<IPrescriptionScanGateway, PrescriptionScanGateway>();
        r.Add<ReceivingViewModel>();

        r.Add<IExpiryGateway, ExpiryGateway>();
        r.Add<IStockLookupGateway, StockLookupGateway>();
        r.Add<StockLookupViewModel>();
        r.Add<IDrugLocatorGateway, DrugLocatorGateway>();
        r.Add<DrugLocatorViewModel>();
        r.Add<ISearchSynonymsGateway, SearchSynonymsGateway>();
        r.Add<SearchSynonymsViewModel>();
        r.Add<IShelfRegisterGateway, ShelfRegisterGateway>();
        r.Add<ShelfRegisterViewModel>();
        r.Add<ISectionRegisterGateway, SectionRegisterGateway>();
        r.Add<SectionRegisterViewModel>();
        r.Add<IIngredientRegisterGateway, IngredientRegisterGateway>();
        r.Add<IngredientRegisterViewModel>();
        r.Add<ITherapeuticGroupGateway, TherapeuticGroupGateway>();
        r.Add<TherapeuticGroupViewModel>();
        r.Add<IAuditLogGateway, AuditLogGateway>();
        r.Add<AuditLogViewModel>();
        r.Add<IAttendanceRecordsGateway, AttendanceRecordsGateway>();
        r.Add<AttendanceRecordsViewModel>();
        r.Add<IPriceComparisonGateway, PriceComparisonGateway>();
        r.Add<PriceComparisonViewModel>();
        r.Add<IDocumentNumberingGateway, DocumentNumberingGateway>();
        r.Add<DocumentNumberingViewModel>();
        r.Add<ExpiryDashboardViewModel>();
        r.Add<IForecastGateway, ForecastGateway>();
        r.Add<ForecastViewModel>();
        r.Add<ILiveAnalyticsGateway, LiveAnalyticsGateway>();
        r.Add<LiveAnalyticsViewModel>();
        r.Add<IItemLedgerGateway, ItemLedgerGateway>();
        r.Add<ItemLedgerViewModel>();
        r.Add<ISupplierAccountGateway, SupplierAccountGateway>();
        r.Add<SupplierAccountViewModel>();
        // Feedback and support tickets are stamped with the application version.
        r.Add<InternalFeedbackService>(provider => new InternalFeedbackService(
            provider.GetRequiredService<IMainDbWriteGate>(),
            provider.GetRequiredService<IMainDbConnectionSource>(),
            provider.GetRequiredService<AlsaNor.Core.Time.IClock>(),
            AppVersion.Display));
        // Like the feedback factory above, this passes AppVersion.Display as a plain value read
        // when the factory runs. The write gate, connection source and clock must be in the
        // collection by first resolution, or GetRequiredService throws InvalidOperationException.
        r.Add<SupportTicketService>(provider => new SupportTicketService(
            provider.GetRequiredService<IMainDbWriteGate>(),
            provider.GetRequiredService<IMainDbConnectionSource>(),
            provider.GetRequiredService<AlsaNor.Core.Time.IClock>(),
            AppVersion.Display));
        r.Add<IFeedbackGateway, FeedbackGateway>();
        r.Add<FeedbackViewModel>();
        r.Add<ISupportGateway, SupportGateway>();
        r.Add<SupportViewModel>();
        r.Add<IAlertGateway, AlertGateway>();
        r.Add<AlertCenterViewModel>();
        r.Add<IAlertInboxGateway, AlertInboxGateway>();
        r.Add<AlertsCenterViewModel>();
        r.Add<ISupplierReturnGateway, SupplierReturnGateway>();
        r.Add<SupplierReturnViewModel>();
        r.Add<IStockCorrectionGateway, StockCorrectionGateway>();
        r.Add<StockCorrectionViewModel>();
        r.Add<IStockCountGateway, StockCountGateway>();
        r.Add<StockCountViewModel>();
        r.Add<IItemCardGateway, ItemCardGateway>();
        r.Add<ItemCardViewModel>();
        r.Add<ISupplierCardGateway, SupplierCardGateway>();
        r.Add<SupplierCardViewModel>();
        r.Add<IUsersGateway, UsersGateway>();
        r.Add<UsersViewModel>();
        r.Add<IStockWriteOffGateway, StockWriteOffGateway>();
        r.Add<StockWriteOffViewModel>();
        r.Add<InventoryViewModel>();
        r.Add<IDebtCollectionGateway, DebtCollectionGateway>();
        r.Add<DebtCollectionViewModel>();
        r.Add<IReportsGateway, ReportsGateway>();
        r.Add<IIntegrityCheckGateway, IntegrityCheckGateway>();
        r.Add<ReportsViewModel>();
        r.Add<ISettingsGateway, SettingsGateway>();
        r.Add<SettingsViewModel>();
        r.Add<ICustomerDisplayBranding, CustomerDisplayBranding>();
        r.Add<CustomerDisplayViewModel>();
        r.Add<ICustomerFileGateway, CustomerFileGateway>();
        // Transient like the login view-model, so every resolution gets a new instance instead of
        // one per scope or process.
        services.AddTransient<CustomerFileViewModel>();
        r.Add<ICashboxGateway, CashboxGateway>();
        r.Add<CashboxViewModel>();
        r.Add<IStaffGateway, StaffGateway>();
        r.Add<StaffViewModel>();
        r.Add<IPrescriptionsGateway, PrescriptionsGateway>();
        r.Add<PrescriptionsViewModel>();
        r.Add<IShorthandRegistryGateway, ShorthandRegistryGateway>();
        r.Add<ShorthandRegisterViewModel>();
        r.Add<IClinicalLayerGateway, ClinicalLayerGateway>();
        r.Add<ClinicalLayerViewModel>();
        r.Add<IInsuranceRegistryGateway, InsuranceRegistryGateway>();
        r.Add<InsuranceRegisterViewModel>();
        r.Add<IOpenShiftsGateway, OpenShiftsGateway>();
        r.Add<OpenShiftsViewModel>();
        r.Add<IBranchesGateway, BranchesGateway>();
        r.Add<BranchesViewModel>();
        r.Add<IDrugCatalogueGateway, DrugCatalogueGateway>();
        r.Add<IPriceImportGateway, PriceImportGateway>();
        r.Add<IBundledCatalogueSource, ShippedCatalogueFiles>();
        r.Add<PriceImportViewModel>();
        r.Add<ISyncStatusGateway, SyncStatusGateway>();
        r.Add<ISyncReviewGateway, SyncReviewGateway>();
        r.Add<IEmergencyBypassGateway, EmergencyBypassGateway>();
        r.Add<SyncStatusViewModel>();
        r.Add<SyncReviewViewModel>();
        r.Add<EnrolmentViewModel>();
        r.Add<IDashboardGateway, DashboardGateway>();
        r.Add<DashboardViewModel>();

        // The licence store is one per process, whatever the lifetime of the rest.
        services.TryAddSingleton<LicenceStore>();
        // LicenceState follows the host lifetime while LicenceStore above does not.
        // TryAddSingleton also leaves an already registered LicenceStore in place, so a second
        // call adds no second store.
        r.Add<ILicenceState, LicenceState>();

        r.Add<GridExportService>();

        // The frame chrome.
        r.Add<IShellBranding, ShellBranding>();
        r.Add<IShellShiftFacts, ShellShiftFacts>();
        r.Add<ShellNavigator>();
    }

    /// <summary>
    /// Its primary-constructor parameters hold the target collection and the lifetime; it only
    /// builds ServiceDescriptor instances and appends them, with no duplicate check.
    /// </summary>
    private sealed class Registrar(IServiceCollection services, ServiceLifetime lifetime)
    {
        /// <summary>
        /// Self-registration: the concrete type is both the service key and the type constructed,
        /// so consumers must ask for the class itself.
        /// </summary>
        public void Add<T>() where T : class =>
            services.Add(new ServiceDescriptor(typeof(T), typeof(T), lifetime));

        /// <summary>
        /// The TImpl : TService constraint turns a mismatched pair into a compile error rather than
        /// a resolution failure.
        /// </summary>
        public void Add<TService, TImpl>()
            where TService : class where TImpl : class, TService =>
            services.Add(new ServiceDescriptor(typeof(TService), typeof(TImpl), lifetime));

        /// <summary>
        /// The factory runs whenever the lifetime calls for a new instance: once per scope when
        /// scoped, once per root provider when singleton, on every resolution when transient.
        /// </summary>
        public void Add<T>(Func<IServiceProvider, T> factory) where T : class =>
            services.Add(new ServiceDescriptor(typeof(T), provider => factory(provider)!, lifetime));
    }
}

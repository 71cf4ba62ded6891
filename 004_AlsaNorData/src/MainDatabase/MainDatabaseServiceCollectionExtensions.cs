/*
 * Wires the front office database into a dependency-injection container and returns the same
 * collection so calls can be chained. It first checks its arguments and creates the data
 * directory, and both happen at registration time. Next it registers the options, the write guard
 * and a write gate built from the connection string for the data root, with an optional sync
 * wake-up when one is registered. The repositories, readers, services and document composers
 * follow as singletons. It ends with a business calendar, a database hosted service, and two
 * schedulers that are added only when their option flags are set.
 */
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Time;
using AlsaNor.Data.Alerts;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Backup;
using AlsaNor.Data.Hr;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Import;
using AlsaNor.Data.Integrity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Purchasing;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Branches;
using AlsaNor.Data.Catalogue;
using AlsaNor.Data.Prescriptions;
using AlsaNor.Data.Search;
using AlsaNor.Data.Settings;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// Registration of the front office database: its path, its handles and its schema guard. The live app and
/// every test register this one thing, so they all get the same connection string; repositories take the
/// write gate as a constructor dependency.
/// </summary>
public static class MainDatabaseServiceCollectionExtensions
{
    /// <summary>
    /// Registers everything that makes the front office database usable: the options, the write gate, the
    /// schema guard, the connection source, the repositories, readers and document composers, and the
    /// hosted services. Only the data directory is created here; the database work happens when the host runs.
    /// </summary>
    public static IServiceCollection AddMainDatabase(this IServiceCollection services, MainDatabaseOptions options)
    {
        // All three checks run before anything is touched, so a null or blank data root fails here
        // and no directory is created and no service is registered.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DataRoot);

        // Directory.CreateDirectory does nothing if the folder already exists, so repeated
        // registrations are harmless. Because it runs now rather than on first resolve, the folder
        // exists before any service that opens the database file is built.
        Directory.CreateDirectory(MainDatabasePaths.DirectoryFor(options.DataRoot));

        // This exact options instance is what the connection source and every other service asking
        // for MainDatabaseOptions receive, so they all derive paths from the same DataRoot.
        services.AddSingleton(options);
        services.AddSingleton<WriteGuard>();
        // The factory forwards to the WriteGuard singleton, so asking for IWriteGuard or for
        // WriteGuard gives one shared object. AddSingleton<IWriteGuard, WriteGuard> would instead
        // create a second, independent instance.
        services.AddSingleton<IWriteGuard>(static serviceProvider => serviceProvider.GetRequiredService<WriteGuard>());

        // The write gate, and the one interface every repository depends on.
        services.AddSingleton<IMainDbWriteGate>(serviceProvider => new MainDbWriteGate(
            MainDatabasePaths.ConnectionStringFor(options.DataRoot),
            serviceProvider.GetRequiredService<IWriteGuard>(),
            serviceProvider.GetService<AlsaNor.Data.Sync.ISyncWake>()));

        // SyncGateWriter uses the same forwarding pattern as the write guard, so ISyncGateWriter
        // and the concrete type resolve to one instance.
        services.AddSingleton<AlsaNor.Data.Sync.SyncGateWriter>();
        services.AddSingleton<AlsaNor.Data.Sync.ISyncGateWriter>(
            static serviceProvider => serviceProvider.GetRequiredService<AlsaNor.Data.Sync.SyncGateWriter>());

        // The migrator and seeder are only constructed when something resolves them. Registering
        // them does not touch the database.
        services.AddSingleton<SchemaMigrator>();
        services.AddSingleton<MainDatabaseSeeder>();
        // The read-side source is registered by type, so the container builds it from the options
        // singleton above. It therefore points at the same data root as the write gate, but
        // through the read-only connection string.
        services.AddSingleton<IMainDbConnectionSource, MainDbConnectionSource>();
        services.AddSingleton<ItemStore>();
        services.AddSingleton<ItemCatalogueReader>();
        services.AddSingleton<ItemCategoryStore>();
        services.AddSingleton<StockWriteOffDocumentComposer>();
        services.AddSingleton<ItemBatchStore>();
        services.AddSingleton<CustomerStore>();
        services.AddSingleton<CustomerLookupReader>();
        services.AddSingleton<SaleHistoryReader>();
        services.AddSingleton<SaleCommitService>();
        services.AddSingleton<LineDiscountApprovalRecorder>();
        services.AddSingleton<BatchOverrideRecorder>();
        services.AddSingleton<AlsaNor.Data.Hr.KioskLinkRecorder>();
        services.AddSingleton<SaleReceiptPrintRecorder>();
        services.AddSingleton<SaleReturnService>();
        services.AddSingleton<CustomerDebtCollectionService>();
        services.AddSingleton<CustomerPaymentReceiptComposer>();
        services.AddSingleton<PurchaseReceivingService>();
        services.AddSingleton<SupplierReader>();
        services.AddSingleton<SupplierStore>();
        // The supplier-side return write-back: stock out back to a wholesaler.
        services.AddSingleton<SupplierReturnService>();
        services.AddSingleton<StockCorrectionService>();
        services.AddSingleton<StockWriteOffService>();
        services.AddSingleton<StockCountService>();
        services.AddSingleton<StockCountScheduleReader>();
        services.AddSingleton<SupplierReturnDocumentComposer>();
        services.AddSingleton<CashSessionStore>();
        services.AddSingleton<OpenShiftFactsReader>();
        services.AddSingleton<StockLookupReader>();
        services.AddSingleton<AuditLogReader>();
        services.AddSingleton<AlertInboxReader>();
        services.AddSingleton<DrugLocatorReader>();
        services.AddSingleton<NumberSequenceReader>();
        services.AddSingleton<ShelfRegisterReader>();
        services.AddSingleton<AlertStore>();
        services.AddSingleton<ManufacturerStore>();
        services.AddSingleton<SectionRegisterReader>();
        services.AddSingleton<SectionStore>();
        services.AddSingleton<IngredientReader>();
        services.AddSingleton<IngredientStore>();
        // The remaining reference registers: therapeutic group, duplicate therapy, shorthand, insurance company.
        services.AddSingleton<TherapeuticGroupReader>();
        services.AddSingleton<DuplicateTherapyReader>();
        services.AddSingleton<ShorthandReader>();
        services.AddSingleton<ShorthandStore>();
        services.AddSingleton<InsuranceCompanyReader>();
        services.AddSingleton<InsuranceCompanyStore>();

        services.AddSingleton<OpenShiftsOnThisDeviceReader>();
        services.AddSingleton<SaleReceiptReader>();
        services.AddSingleton<ExpenseService>();
        services.AddSingleton<DrawerCashService>();
        services.AddSingleton<ExpenseCategoryStore>();
        services.AddSingleton<EmployeeFileStore>();
        services.AddSingleton<EmployeeDisciplineService>();
        services.AddSingleton<EmployeeAdvanceService>();
        services.AddSingleton<PayrollService>();
        services.AddSingleton<PayslipDocumentComposer>();

        // The branch register and the branch stock transfer.
        services.AddSingleton<BranchService>();
        services.AddSingleton<BranchTransferService>();
        services.AddSingleton<PrescriptionService>();
        services.AddSingleton<PrescriptionDocumentComposer>();

        services.AddSingleton<CustomerFileReader>();
        services.AddSingleton<CustomerDebtReader>();
        services.AddSingleton<SyncStatusReader>();
        services.AddSingleton<SyncConflictReader>();
        services.AddSingleton<SaleDraftStore>();
        services.AddSingleton<SaleReceiptComposer>();

        // The audit service itself is always registered. Only its periodic scheduler below depends
        // on the options flag.
        services.AddSingleton<IntegrityAuditService>();
        services.AddSingleton<AuditChainVerifier>();
        services.AddSingleton<OutboxChainVerifier>();
        services.AddSingleton<StockDiscrepancyReader>();
        services.AddSingleton<StockCountVarianceReader>();
        services.AddSingleton<TheftSignalReader>();
        services.AddSingleton<LiveAnalyticsReader>();
        // The item search: the learning store, the sound-key and search-document rebuilds, and the search itself.
        services.AddSingleton<SearchTermStore>();
        services.AddSingleton<SoundKeyRebuild>();
        services.AddSingleton<AlsaNor.Data.Search.ItemSearchDocRebuild>();
        services.AddSingleton<ItemSearchService>();
        // The drug catalogue and the price-list imports.
        services.AddSingleton<DrugCatalogueStore>();
        services.AddSingleton<DrugCatalogueImportService>();
        services.AddSingleton<PriceListPreviewReader>();
        services.AddSingleton<PriceListImportService>();
        services.AddSingleton<MarginPlanReader>();
        services.AddSingleton<PriceListComparisonReader>();

        services.AddSingleton<SupplierSettlementService>();
        services.AddSingleton<SupplierAccountReader>();
        services.AddSingleton<ExpiryHorizonReader>();
        services.AddSingleton<StockOnHandReader>();
        services.AddSingleton<ItemLedgerReader>();
        services.AddSingleton<DemandForecastReader>();
        services.AddSingleton<CashBookReader>();
        services.AddSingleton<ShiftTotalsReader>();
        services.AddSingleton<DayReportReader>();
        services.AddSingleton<ControlledRegisterReader>();
        services.AddSingleton<TopSellingItemsReader>();
        services.AddSingleton<BatchProfitabilityReader>();
        services.AddSingleton<IntegrityFindingsReader>();
        services.AddSingleton<LedgerStateReader>();
        services.AddSingleton<ShiftReportDocumentComposer>();
        services.AddSingleton<DayReportDocumentComposer>();
        // The IPinAuthenticator is the roster store itself.
        services.AddSingleton<AppUserStore>();
        // The factory returns the AppUserStore singleton rather than building a new object. PIN
        // checks and roster changes therefore go through the same instance.
        services.AddSingleton<IPinAuthenticator>(provider => provider.GetRequiredService<AppUserStore>());

        services.AddSingleton<FirstRunProvisioner>();

        // Persistent pharmacy settings.
        services.AddSingleton<PharmacySettingsStore>();

        services.AddSingleton<ApprovalThresholdReader>();

        // A factory is needed because the time-zone id and the number are plain constructor values
        // the container cannot supply. It calls GetRequiredService, so if no IClock is registered,
        // resolving the calendar throws InvalidOperationException.
        services.AddSingleton(provider => new BusinessCalendar(
            provider.GetRequiredService<IClock>(),
            "Asia/Baghdad",
            120));

        // The generic host starts hosted services in registration order. This one is registered
        // before either scheduler, so its StartAsync is called first.
        services.AddHostedService<MainDatabaseHostedService>();

        // When the flag is false the scheduler is not registered at all, as opposed to registered
        // and idle. IntegrityAuditService stays resolvable either way.
        if (options.RunIntegrityAuditScheduler)
        {
            services.AddHostedService<IntegrityAuditScheduler>();
        }

        // BackupService, the destination reader and the restore service are registered whatever
        // the RunBackupScheduler flag says. Turning the scheduler off removes only the timed runs.
        services.AddSingleton<BackupService>();

        // The backup destination listing.
        services.AddSingleton<BackupDestinationReader>();
        services.AddSingleton<DatabaseRestoreService>();

        services.AddSingleton<DiagnosticBundleBuilder>();

        // Like the audit scheduler, the backup scheduler is added last so that, under ordered
        // start-up, it starts after the database hosted service.
        if (options.RunBackupScheduler)
        {
            services.AddHostedService<BackupScheduler>();
        }

        // The caller's collection is returned unchanged in identity, now holding every
        // registration above.
        return services;
    }
}

/*
 * Builds the till on a real main database for the tests. StartAsync registers the capturing
 * printer transport, the scripted dialogs and the approver, then the till's services. It then
 * provisions an owner, creates a cashier and signs the cashier in. Tests reach services through
 * Get, script or read the three instances kept on the rig, and use the helpers to open a shift,
 * stock items, receive batches and run scalar SQL. Batch receipts read the device identity from
 * the database to build their outbox context. DisposeAsync stops the host before deleting its data
 * folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Security;
using AlsaNor.Data;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.Session;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Hardware;
using AlsaNor.Hardware.Printing;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>
/// The till on a real main database: the till's registrations copied from <c>AddAlsaNorApp</c> (singleton, as the
/// desktop host composes them), the printer from <c>AddAlsaNorHardware</c> over a capturing transport, and the sale
/// screen's composer started as the desktop host starts it. A cashier is signed in; the owner (PIN 1234) approves.
/// </summary>
internal sealed class TillRig : IAsyncDisposable
{
    /// <summary>
    /// Money is in minor units: one dinar is 1,000, so 2_000 * Dinar is 2,000,000.
    /// </summary>
    public const long Dinar = 1000;
    /// <summary>
    /// The PIN the first-run owner is provisioned with. Tests pass it to OwnerApprovesWith for an
    /// approval that succeeds, and another PIN to see one refused.
    /// </summary>
    public const string OwnerPin = "1234";

    /// <summary>
    /// Only StartAsync builds a rig, after the host has started and both users exist.
    /// </summary>
    private TillRig(MainDatabaseHost host, SignedInUser owner, SignedInUser cashier, FakePrinterTransport printer, TillDialogs dialogs, TillApprover approver)
    {
        (Host, Owner, Cashier) = (host, owner, cashier);
        (Printer, Dialogs, Approver) = (printer, dialogs, approver);
    }

    public MainDatabaseHost Host { get; }

    public SignedInUser Owner { get; }

    /// <summary>
    /// The user PosSession is signed in as after StartAsync, and the user OpenShiftAsync opens
    /// shifts for.
    /// </summary>
    public SignedInUser Cashier { get; }

    public FakePrinterTransport Printer { get; }

    public TillDialogs Dialogs { get; }

    /// <summary>
    /// Answers approval prompts with whatever OwnerApprovesWith last set.
    /// </summary>
    public TillApprover Approver { get; }

    /// <summary>
    /// Resolves from the host's container. Singletons come back as the same instance on every call,
    /// while transients are new each time.
    /// </summary>
    public T Get<T>() where T : notnull => Host.Get<T>();

    public static async Task<TillRig> StartAsync()
    {
        // These are made before the host, so the very instances registered in the container are
        // the ones kept on the rig for tests to script and read.
        var printer = new FakePrinterTransport();
        var dialogs = new TillDialogs();
        var approver = new TillApprover();
        MainDatabaseHost host = await MainDatabaseHost.StartAsync(configure: services =>
        {
            // Registered after AddAlsaNorHardware, the capturing transport is the last
            // IPrinterTransport registration, which is the one the container resolves for a single
            // service.
            services.AddAlsaNorHardware(new PrinterOptions());
            services.AddSingleton<IPrinterTransport>(printer);
            services.AddSingleton<ISaleDialogs>(dialogs);
            services.AddSingleton<IApprovalPrompter>(approver);
            AddTill(services);
        });
        // First run creates the owner with OwnerPin. The owner then creates a cashier with a PIN
        // of its own, and the session is left signed in as the cashier, not the owner.
        SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(
            new FirstRunDetails("صيدلية النور", "0770", "بغداد", OwnerPin));
        Guid cashierId = await host.Get<AppUserStore>().CreateAsync("sara", "سارة", PosRole.Cashier, "5678", owner.AppUserId);
        // The cashier's SignedInUser is built by hand from the created id and the same details
        // passed to CreateAsync.
        var cashier = new SignedInUser(cashierId, "sara", "سارة", PosRole.Cashier);
        host.Get<PosSession>().SignIn(cashier);
        return new TillRig(host, owner, cashier, printer, dialogs, approver);
    }

    /// <summary>The registration lines of <c>AddAlsaNorApp</c> for the till's screens, in its order.</summary>
    private static void AddTill(IServiceCollection services)
    {
        services.AddSingleton<PermissionChecker>();
        services.AddSingleton<PosSession>();
        services.AddSingleton<ICashSessionGateway, CashSessionGateway>();
        services.AddTransient<ShiftViewModel>();

        services.AddSingleton<ShortageBatchReader>();
        services.AddSingleton<IPosCatalogue, ItemStoreCatalogue>();
        services.AddSingleton<IPosPricePreview, SaleCommitPricePreview>();
        services.AddSingleton<IPosSaleCommitter, SaleCommitAdapter>();
        services.AddSingleton<IPosDraftStore, SaleDraftStoreAdapter>();
        services.AddSingleton<IOpenCashSessionReader, OpenCashSessionReader>();
        services.AddSingleton<INearestLiveBatchReader, NearestLiveBatchReader>();
        services.AddSingleton<IPosReceiptSource, SaleReceiptSource>();
        services.AddSingleton<IReceiptPrintRecorder, ReceiptPrintRecorder>();
        services.AddSingleton<ICustomerCreditReader, CustomerCreditReader>();
        services.AddSingleton<IPosCustomerDirectory, PosCustomerDirectory>();
        services.AddSingleton<ISaleHistoryGateway, SaleHistoryGateway>();
        services.AddSingleton<IDrawerOnPrintPolicy, DrawerOnPrintPolicy>();
        services.AddSingleton<IDrawerOpenRecorder, DrawerOpenRecorder>();
        services.AddSingleton<CashDrawerService>();
        services.AddSingleton<SaleCompletionService>();
        services.AddSingleton<PosSaleViewModel>();
        services.AddSingleton<PosSaleScreenComposer>();
        services.AddSingleton<ICustomerDisplayBranding, CustomerDisplayBranding>();
        services.AddSingleton<CustomerDisplayViewModel>();
        // The composer is resolved through the factory, so the host starts the same singleton
        // instance the container hands to everything else. ShiftViewModel and
        // CustomerFileViewModel are registered transient; every other screen here is a singleton.
        services.AddHostedService(provider => provider.GetRequiredService<PosSaleScreenComposer>());

        services.AddSingleton<IPrescriptionScanGateway, PrescriptionScanGateway>();
        services.AddSingleton<IDebtCollectionGateway, DebtCollectionGateway>();
        services.AddSingleton<DebtCollectionViewModel>();
        services.AddSingleton<ICustomerFileGateway, CustomerFileGateway>();
        services.AddTransient<CustomerFileViewModel>();
        services.AddSingleton<ICashboxGateway, CashboxGateway>();
        services.AddSingleton<CashboxViewModel>();
        services.AddSingleton<IPrescriptionsGateway, PrescriptionsGateway>();
        services.AddSingleton<PrescriptionsViewModel>();
        services.AddSingleton<IShorthandRegistryGateway, ShorthandRegistryGateway>();
        services.AddSingleton<ShorthandRegisterViewModel>();
        services.AddSingleton<IClinicalLayerGateway, ClinicalLayerGateway>();
        services.AddSingleton<ClinicalLayerViewModel>();
        services.AddSingleton<IInsuranceRegistryGateway, InsuranceRegistryGateway>();
        services.AddSingleton<InsuranceRegisterViewModel>();
        services.AddSingleton<IOpenShiftsGateway, OpenShiftsGateway>();
        services.AddSingleton<OpenShiftsViewModel>();
    }

    /// <summary>The owner answers the approval prompt with the given PIN.</summary>
    public void OwnerApprovesWith(string pin) => Approver.Answer = (Owner.AppUserId, pin);

    /// <summary>
    /// Opens a cash session for the cashier and stores its id on PosSession. With the default zero
    /// float, the session's expected cash is only what sales and returns add.
    /// </summary>
    public async Task<Guid> OpenShiftAsync(long floatMinor = 0)
    {
        Guid session = (await Get<CashSessionStore>().OpenAsync(Cashier.AppUserId, floatMinor)).CashSessionId;
        Get<PosSession>().CashSessionId = session;
        return session;
    }

    /// <summary>An item sold by the piece at <paramref name="price"/> with a barcode, and one batch of it on the shelf.</summary>
    public Task<Guid> StockItemAsync(string nameAr, string barcode, long price, long qty) =>
        StockItemAsync(Host, Owner.AppUserId, nameAr, barcode, price, qty);

    /// <summary>A batch of the item received at the given cost; its id.</summary>
    public Task<Guid> ReceiveAsync(Guid item, string batchNo, string expiry, long qty, long cost) =>
        ReceiveAsync(Host, Owner.AppUserId, item, batchNo, expiry, qty, cost);

    /// <summary>As <see cref="StockItemAsync(string, string, long, long)"/>, on any host, made by <paramref name="ownerId"/>.</summary>
    public static async Task<Guid> StockItemAsync(MainDatabaseHost host, Guid ownerId, string nameAr, string barcode, long price, long qty)
    {
        // The item is created under the given owner id with its barcode and price. One batch B1 is
        // then received at half the price as cost: a price of 2,000,000 gives a cost of 1,000,000.
        // Every item stocked this way shares that batch number and expiry, so a second batch needs
        // another number.
        Guid item = await host.Get<ItemStore>().CreateAsync(
            new NewItem(nameAr, string.Empty, string.Empty, "tablet", 1, null, "Pack", price, price, Barcode: barcode),
            ownerId);
        await ReceiveAsync(host, ownerId, item, "B1", "2031-01-31", qty, price / 2);
        return item;
    }

    /// <summary>As <see cref="ReceiveAsync(Guid, string, string, long, long)"/>, on any host, received by <paramref name="ownerId"/>.</summary>
    public static async Task<Guid> ReceiveAsync(MainDatabaseHost host, Guid ownerId, Guid item, string batchNo, string expiry, long qty, long cost)
    {
        // The read connection is opened to read the device, branch and database identity, and
        // stays open until the method returns.
        await using SqliteConnection connection = host.Get<IMainDbConnectionSource>().OpenRead();
        var (deviceId, branchId, _, dbInstanceId, wireId) = await SaleContextReader.ReadDeviceIdentityAsync(connection, default);
        // Each receipt gets its own outbox context with a new id and the current time in Unix
        // milliseconds.
        var context = new OutboxContext(deviceId, wireId, branchId, dbInstanceId, Guid.NewGuid(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return await host.Get<ItemBatchStore>().ReceiveAsync(
            new NewBatch(item, batchNo, expiry, qty, cost, 0, 0, 1), context, ownerId, "2030-01-01");
    }

    /// <summary>
    /// Returns the first column of the first row as a long; an empty result becomes 0 through
    /// Convert.ToInt64(null). A SQL NULL arrives as DBNull, which Convert.ToInt64 cannot convert.
    /// Callers therefore need a query that yields a value, such as COUNT or a column of an existing
    /// row.
    /// </summary>
    public async Task<long> ScalarAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using SqliteConnection connection = Get<IMainDbConnectionSource>().OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Names are given with their @ prefix, matching the placeholders in the SQL text.
            command.Parameters.Add(new SqliteParameter(name, value));
        }

        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    public async ValueTask DisposeAsync()
    {
        // The host is stopped before its DataRoot is removed, so the folder is deleted only after
        // the host has finished with it.
        await Host.DisposeAsync();
        MainDatabaseHost.Delete(Host.DataRoot);
    }
}

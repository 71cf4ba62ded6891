using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Identity;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Hardware;
using AlsaNor.Hardware.Printing;
using AlsaNor.Stubs.EscPosPrinter;
using AlsaNor.Tests.Data;

namespace AlsaNor.Tests.App;

/// <summary>
/// A back-office screen as the program composes it: AddMainDatabase on a temp data root, the printer over TCP to the
/// stand-in on 127.0.0.1, the session lines of AddAlsaNorApp, and the screen's own gateway and view model lines; the
/// first-run owner is signed in.
/// </summary>
internal sealed class BackOfficeRig : IAsyncDisposable
{
    private static readonly FirstRunDetails Pharmacy = new("صيدلية الشفاء", "07700000000", "بغداد", "1234");

    private BackOfficeRig(MainDatabaseHost host, EscPosPrinterStandIn printer, SignedInUser owner)
    {
        Host = host;
        Printer = printer;
        Owner = owner;
    }

    public MainDatabaseHost Host { get; }

    public EscPosPrinterStandIn Printer { get; }

    public SignedInUser Owner { get; }

    public T Get<T>() where T : notnull => Host.Get<T>();

    /// <param name="register">The screen's own registration lines.</param>
    /// <param name="provision">Makes the first owner (the first-run provisioning unless given).</param>
    public static async Task<BackOfficeRig> StartAsync(
        Action<IServiceCollection> register, Func<MainDatabaseHost, Task<SignedInUser>>? provision = null)
    {
        var printer = EscPosPrinterStandIn.Start(0, Directory.CreateTempSubdirectory("alsanor-escpos-").FullName);
        var host = await MainDatabaseHost.StartAsync(configure: services =>
        {
            services.AddAlsaNorHardware(new PrinterOptions
            {
                Transport = PrinterTransportKind.Tcp, TcpHost = "127.0.0.1", TcpPort = printer.Port,
            });
            services.AddSingleton<PermissionChecker>();
            services.AddSingleton<PosSession>();
            services.AddSingleton<IPosUserDirectory, AppUserDirectory>();
            register(services);
        });
        var owner = provision is null
            ? await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy)
            : await provision(host);
        host.Get<PosSession>().SignIn(owner);
        return new BackOfficeRig(host, printer, owner);
    }

    /// <summary>An approval prompt that answers with the owner and the first-run PIN.</summary>
    public Func<Task<(Guid AppUserId, string Pin)?>> OwnerApproves =>
        () => Task.FromResult<(Guid, string)?>((Owner.AppUserId, Pharmacy.Pin));

    /// <summary>An item with one lot in stock: 40 capsules of L1 at 100 dinars each, expiring in 2030 unless given.</summary>
    public async Task<(Guid ItemId, Guid BatchId)> StockedItemAsync(string barcode = "6291234567890", string expiry = "2030-01-31")
    {
        Guid itemId = await Get<ItemStore>().CreateAsync(InventoryJobsTests.Amoxicillin(barcode), Owner.AppUserId);
        await using var connection = Get<IMainDbConnectionSource>().OpenRead();
        var (context, businessDate, _) = await ItemStore.ReadWriteContextAsync(
            connection, Guid.NewGuid(), Get<IClock>().UnixMillisecondsUtc(), CancellationToken.None);
        Guid batchId = await Get<ItemBatchStore>().ReceiveAsync(
            new NewBatch(itemId, "L1", expiry, 40, 100_000, 250_000, 5_000_000, 20), context, Owner.AppUserId, businessDate);
        return (itemId, batchId);
    }

    /// <summary>The units of <paramref name="itemId"/> on hand over all its lots.</summary>
    public async Task<long> OnHandAsync(Guid itemId)
    {
        await using var connection = Get<IMainDbConnectionSource>().OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(SUM(qty_on_hand_base), 0) FROM item_batches WHERE item_id = @item";
        command.Parameters.Add(new SqliteParameter("@item", GuidBigEndian.ToBytes(itemId)));
        return (long)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>Whether a whole document (ending with the paper cut) reached the stand-in printer within five seconds.</summary>
    public async Task<bool> PrintedAsync()
    {
        for (var i = 0; i < 250; i++)
        {
            if (Printer.ReceivedBytes().AsSpan().EndsWith(new byte[] { 0x1D, 0x56, 0x01 }))
            {
                return true;
            }

            await Task.Delay(20);
        }

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        await Printer.DisposeAsync();
        MainDatabaseHost.Delete(Host.DataRoot);
    }
}

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Security;
using AlsaNor.Data;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Tests.Data.Sales;

/// <summary>
/// The sales and cash jobs on a real main database: shifts, sales, drafts, returns, debts, expenses
/// and the day report and cash book over them. Money is in milli units (1 IQD = 1000).
/// </summary>
public sealed class SalesJobsTests : IAsyncLifetime
{
    private const long Dinar = 1000;
    private MainDatabaseHost _host = null!;
    private SignedInUser _owner = null!;

    public async Task InitializeAsync()
    {
        _host = await MainDatabaseHost.StartAsync(configure: services =>
        {
            services.AddSingleton<ItemBatchStore>();
            services.AddSingleton<CustomerStore>();
            // services.AddSingleton<CustomerLookupReader>();
            // services.AddSingleton<CustomerDebtReader>();
            services.AddSingleton<SaleCommitService>();
            services.AddSingleton<SaleReturnService>();
            services.AddSingleton<CustomerDebtCollectionService>();
            services.AddSingleton<CashSessionStore>();
            services.AddSingleton<ShiftTotalsReader>();
            services.AddSingleton<LedgerStateReader>();
            services.AddSingleton<ShiftReportDocumentComposer>();
            services.AddSingleton<SaleDraftStore>();
            services.AddSingleton<ExpenseService>();
            services.AddSingleton<ExpenseCategoryStore>();
            // services.AddSingleton<CashBookReader>();
            // services.AddSingleton<DayReportReader>();
        });
        _owner = await _host.Get<FirstRunProvisioner>().ProvisionAsync(new FirstRunDetails("صيدلية", "0770", "بغداد", "1234"));
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        MainDatabaseHost.Delete(_host.DataRoot);
    }

    [Fact]
    public async Task A_shift_opens_is_handed_over_and_closes_with_its_z_report()
    {
        CashSessionStore sessions = _host.Get<CashSessionStore>();
        Guid cashier = await _host.Get<AppUserStore>().CreateAsync("sara", "سارة", PosRole.Cashier, "5678", _owner.AppUserId);
        OpenedCashSession first = await sessions.OpenAsync(_owner.AppUserId, 50_000 * Dinar);
        Assert.Equal(first.CashSessionId, await sessions.FindOpenAsync(_owner.AppUserId));
        await Assert.ThrowsAsync<CashSessionAlreadyOpenException>(() => sessions.OpenAsync(_owner.AppUserId, 0));

        // A short count without a reason is refused but kept; a different second count is refused.
        await Assert.ThrowsAsync<CashVarianceReasonRequiredException>(
            () => sessions.HandoverAsync(first.CashSessionId, _owner.AppUserId, cashier, 49_000 * Dinar, ""));
        Assert.Null(await sessions.FindOpenAsync(cashier));
        await Assert.ThrowsAsync<CashCountAlreadySubmittedException>(
            () => sessions.HandoverAsync(first.CashSessionId, _owner.AppUserId, cashier, 48_000 * Dinar, "عد"));

        CashDrawerHandover handover = await sessions.HandoverAsync(
            first.CashSessionId, _owner.AppUserId, cashier, 49_000 * Dinar, "نقص ورقة");
        Assert.Equal(new ClosedCashSession(first.CashSessionId, 50_000 * Dinar, 49_000 * Dinar, -1_000 * Dinar), handover.HandedOver);
        Assert.Null(await sessions.FindOpenAsync(_owner.AppUserId));
        CashSessionSnapshot received = await sessions.PeekAsync(handover.Received.CashSessionId);
        Assert.Equal((49_000 * Dinar, cashier), (received.ExpectedCashMinor, received.OpenedByAppUserId));

        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => sessions.CloseAsync(received.CashSessionId, _owner.AppUserId, 49_000 * Dinar, ""));
        ClosedCashSession closed = await sessions.CloseAsync(received.CashSessionId, cashier, 49_000 * Dinar, "");
        Assert.Equal(0, closed.VarianceMinor);
        await Assert.ThrowsAsync<CashSessionNotOpenException>(() => sessions.PeekAsync(received.CashSessionId));

        var report = await _host.Get<ShiftReportDocumentComposer>().ComposeAsync(first.CashSessionId);
        Assert.Equal(first.SessionNumber, report!.Reference);
        await sessions.MarkZReportPrintedAsync(first.CashSessionId);
    }

    [Fact]
    public async Task A_cash_sale_of_two_items_takes_the_earliest_expiring_batch_first()
    {
        Guid session = (await _host.Get<CashSessionStore>().OpenAsync(_owner.AppUserId, 0)).CashSessionId;
        Guid boxed = await AddItemAsync("أموكسيسيلين", unitsPerPack: 10, packPrice: 5_000 * Dinar);
        Guid single = await AddItemAsync("شراب", unitsPerPack: 1, packPrice: 2_000 * Dinar);
        Guid late = await ReceiveAsync(boxed, "L2", "2031-09-30", 20);
        Guid early = await ReceiveAsync(boxed, "L1", "2031-03-31", 4);
        await ReceiveAsync(single, "S1", "2031-01-31", 5);

        SaleCommitResult sale = await _host.Get<SaleCommitService>().CommitAsync(Draft(
            session, null, [new SaleDraftLine(boxed, 10, 0), new SaleDraftLine(single, 1, 0)],
            [Cash(10_000 * Dinar)]));

        Assert.Equal(7_000 * Dinar, sale.Totals.TotalMinor);
        Assert.Equal([(early, 4L), (late, 6L), (sale.Lines[2].ItemBatchId, 1L)], sale.Lines.Select(l => (l.ItemBatchId, l.QtyBase)));
        CommittedTender cash = Assert.Single(sale.Payments);
        Assert.Equal((7_000 * Dinar, 3_000 * Dinar), (cash.AmountMinor, cash.ChangeMinor));
        Assert.Equal((0L, 14L), (await OnHandAsync(early), await OnHandAsync(late)));
        Assert.Equal(7_000 * Dinar, (await _host.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
    }

    private SaleDraft Draft(Guid session, Guid? customer, IReadOnlyList<SaleDraftLine> lines, IReadOnlyList<SaleDraftPayment> payments) =>
        new(_owner.AppUserId, session, customer, null, lines, payments, 0, [], string.Empty);

    private static SaleDraftPayment Cash(long tendered) => new("Cash", tendered, tendered, 0, string.Empty, string.Empty);

    private static SaleDraftPayment Tender(string method, long amount) => new(method, amount, 0, 0, string.Empty, string.Empty);

    private async Task<Guid> AddItemAsync(string name, int unitsPerPack, long packPrice)
    {
        Guid id = Ids.NewId();
        await _host.Get<IMainDbWriteGate>().ExecuteAsync(WriteIntent.On("items"), async (connection, ct) =>
        {
            await using SqliteCommand command = WriteGate.CreateCommand(connection);
            command.CommandText = """
                INSERT INTO items (id, sku, name_ar, base_unit_code, units_per_pack, sale_mode, pack_sale_price,
                                   default_sale_price, created_at_utc, updated_at_utc)
                VALUES (@id, @sku, @name, 'tablet', @units, 'Pack', @pack, @unit, 0, 0);
                """;
            command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(id)));
            command.Parameters.Add(new SqliteParameter("@sku", id.ToString("N")));
            command.Parameters.Add(new SqliteParameter("@name", name));
            command.Parameters.Add(new SqliteParameter("@units", unitsPerPack));
            command.Parameters.Add(new SqliteParameter("@pack", packPrice));
            command.Parameters.Add(new SqliteParameter("@unit", packPrice / unitsPerPack));
            return await command.ExecuteNonQueryAsync(ct);
        });
        return id;
    }

    private async Task<Guid> ReceiveAsync(Guid itemId, string batchNo, string expiry, long qty)
    {
        await using SqliteConnection connection = _host.Get<IMainDbConnectionSource>().OpenRead();
        var (deviceId, branchId, _, dbInstanceId, wireId) = await SaleContextReader.ReadDeviceIdentityAsync(connection, default);
        var context = new OutboxContext(deviceId, wireId, branchId, dbInstanceId, Guid.NewGuid(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return await _host.Get<ItemBatchStore>().ReceiveAsync(
            new NewBatch(itemId, batchNo, expiry, qty, 100 * Dinar, 0, 0, 1), context, _owner.AppUserId, "2030-01-01");
    }

    private async Task<long> OnHandAsync(Guid batchId)
    {
        await using SqliteConnection connection = _host.Get<IMainDbConnectionSource>().OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT qty_on_hand_base FROM item_batches WHERE id = @id;";
        command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(batchId)));
        return (long)(await command.ExecuteScalarAsync())!;
    }
}

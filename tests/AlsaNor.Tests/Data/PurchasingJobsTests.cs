/*
 * Tests supplier purchasing against a real main database: receiving deliveries into stock,
 * flagging likely and exact duplicate deliveries, paying and discounting against supplier invoices
 * and accounts, and returning goods with a printed document. PurchasingRig wraps a started
 * MainDatabaseHost with a provisioned owner. It inserts the rows no purchasing service writes
 * here, items and cash sessions, over raw connections, storing Guid ids as big-endian bytes. Each
 * test starts a rig, usually receives the standard Delivery through ReceiveOneAsync, and checks
 * amounts and stock through ScalarAsync and the readers. Disposing the rig disposes the host and
 * then deletes its data root.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Ids;
using AlsaNor.Data;
using AlsaNor.Data.Branches;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Prescriptions;
using AlsaNor.Data.Purchasing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Tests.Data;

/// <summary>
/// A started main database with the purchasing, branch and prescription services registered the way
/// <c>AddMainDatabase</c> registers them, an owner signed in, and helpers for the rows whose own
/// writers belong to other parts (items).
/// </summary>
internal sealed class PurchasingRig : IAsyncDisposable
{
    private PurchasingRig(MainDatabaseHost host, Guid ownerId)
    {
        Host = host;
        OwnerId = ownerId;
    }

    public MainDatabaseHost Host { get; }

    public Guid OwnerId { get; }

    public T Get<T>() where T : notnull => Host.Get<T>();

    public static async Task<PurchasingRig> StartAsync()
    {
        var host = await MainDatabaseHost.StartAsync();
        // Provisioning first run yields the owner whose id every request below carries as
        // AppUserId.
        SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(
            new FirstRunDetails("صيدلية الشفاء", "07700000000", "بغداد", "1234"));
        return new PurchasingRig(host, owner.AppUserId);
    }

    /// <summary>An item row (the item register is written by the inventory part).</summary>
    public async Task<Guid> AddItemAsync(string nameAr)
    {
        // A version-7 Guid; the sku is "T-" followed by the last eight hex digits of the id's "N"
        // form.
        Guid id = Guid.CreateVersion7();
        await using var connection = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(Host.DataRoot));
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO items (id, sku, name_ar, created_at_utc, updated_at_utc) VALUES (@id, @sku, @name, 1, 1);";
        command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(id)));
        command.Parameters.Add(new SqliteParameter("@sku", "T-" + id.ToString("N")[^8..]));
        command.Parameters.Add(new SqliteParameter("@name", nameAr));
        await command.ExecuteNonQueryAsync();
        return id;
    }

    /// <summary>An open cash session on this device (the session store belongs to the sales part).</summary>
    public static async Task<Guid> OpenCashSessionAsync(MainDatabaseHost host, Guid owner)
    {
        Guid id = Guid.CreateVersion7();
        await using var connection = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(host.DataRoot));
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // INSERT ... SELECT takes branch_id and the device id from each devices row marked
        // is_this_device, so rows are written only for marked devices. The returned id is the
        // bound one either way.
        command.CommandText = """
            INSERT INTO cash_sessions
                (id, branch_id, session_number, device_id, opened_by_user_id, opened_at_utc, business_date,
                 created_at_utc, updated_at_utc)
            SELECT @id, branch_id, 'CS-1', id, @owner, 1, '2026-12-01', 1, 1 FROM devices WHERE is_this_device = 1;
            """;
        command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(id)));
        command.Parameters.Add(new SqliteParameter("@owner", GuidBigEndian.ToBytes(owner)));
        await command.ExecuteNonQueryAsync();
        return id;
    }

    public async Task<long> ScalarAsync(string sql, Guid id)
    {
        await using SqliteConnection connection = Get<IMainDbConnectionSource>().OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(id)));
        // The scalar is unboxed straight to long, so the query must return one non-null integer; a
        // missing row or a NULL makes the unboxing throw.
        return (long)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>
    /// Reads the batch's stock in base units; after the standard delivery this is 12.
    /// </summary>
    public Task<long> OnHandAsync(Guid batchId) =>
        ScalarAsync("SELECT qty_on_hand_base FROM item_batches WHERE id = @id;", batchId);

    /// <summary>One line of ten base units at 1000 milli each, two of them bonus, 1000 off the line.</summary>
    public static ReceivingRequest Delivery(Guid supplierId, Guid itemId, string supplierInvoiceNo = "") =>
        new(supplierId, supplierInvoiceNo, "2026-12-01", null, 0, 0, Guid.Empty, null,
            [new ReceivingLine(itemId, "B1", "2028-01-31", 1, 10, 10, 2, 1000, 1000, 1500, 15000)]);

    /// <summary>
    /// Creates a supplier and an item, then receives the standard Delivery. The with expression
    /// replaces the empty user id that Delivery builds, so the receipt is recorded under the owner.
    /// </summary>
    public async Task<(Guid SupplierId, Guid ItemId, ReceivingResult Received)> ReceiveOneAsync()
    {
        SupplierListing supplier = await Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر الرافدين"), OwnerId);
        Guid itemId = await AddItemAsync("باراسيتامول 500");
        ReceivingResult received = await Get<PurchaseReceivingService>().ReceiveAsync(
            Delivery(supplier.SupplierId, itemId) with { AppUserId = OwnerId });
        return (supplier.SupplierId, itemId, received);
    }

    /// <summary>
    /// Keeps only the text blocks of a printed document, one per line, so tests can search the
    /// result for numbers and names.
    /// </summary>
    public static string Text(PrintedDocument document) =>
        string.Join("\n", document.Blocks.OfType<PrintedBlock.Text>().Select(block => block.Value));

    public async ValueTask DisposeAsync()
    {
        // The host is disposed before its root is deleted, as Delete requires.
        await Host.DisposeAsync();
        MainDatabaseHost.Delete(Host.DataRoot);
    }
}

public sealed class PurchasingJobsTests
{
    [Fact]
    public async Task A_supplier_invoice_is_received_into_stock_and_an_identical_second_one_is_flagged()
    {
        await using var rig = await PurchasingRig.StartAsync();
        var (supplierId, itemId, first) = await rig.ReceiveOneAsync();

        // 10 x 1000 - 1000 off the line; the two bonus units arrive as stock at no cost.
        Assert.Equal(9000, first.TotalMinor);
        // Ten paid units plus two bonus units put 12 on hand in the single batch that was created.
        Assert.Equal(12, await rig.OnHandAsync(Assert.Single(first.BatchIds)));
        Assert.Contains(await rig.Get<SupplierReader>().ListActiveAsync(), listing => listing.SupplierId == supplierId);

        ReceivingRequest again = PurchasingRig.Delivery(supplierId, itemId) with { AppUserId = rig.OwnerId };
        // The same delivery again is only previewed, not received, and is matched to the first
        // invoice and its one line.
        LikelyDuplicateDelivery? likely = await rig.Get<PurchaseReceivingService>().PreviewLikelyDuplicateAsync(again);
        Assert.NotNull(likely);
        Assert.Equal(first.InvoiceNumber, likely.InvoiceNumber);
        Assert.Equal(1, likely.LineCount);

        // A different delivery of the same supplier is not flagged.
        Assert.Null(await rig.Get<PurchaseReceivingService>().PreviewLikelyDuplicateAsync(
            again with { InvoiceDiscountMinor = 1000 }));
    }

    [Fact]
    public async Task A_supplier_reference_is_received_once_and_a_line_twice_in_one_delivery_is_refused()
    {
        await using var rig = await PurchasingRig.StartAsync();
        SupplierListing supplier = await rig.Get<SupplierStore>().CreateAsync(new NewSupplier("مذخر دجلة"), rig.OwnerId);
        Guid itemId = await rig.AddItemAsync("أموكسيسيلين");
        var receiving = rig.Get<PurchaseReceivingService>();
        ReceivingRequest request = PurchasingRig.Delivery(supplier.SupplierId, itemId, "INV-77") with { AppUserId = rig.OwnerId };

        await receiving.ReceiveAsync(request);
        // Receiving again under supplier reference INV-77 for the same supplier throws, and the
        // exception carries that reference.
        var duplicate = await Assert.ThrowsAsync<DuplicateSupplierInvoiceException>(() => receiving.ReceiveAsync(request));
        Assert.Equal("INV-77", duplicate.SupplierInvoiceNo);

        // A new reference with the same line listed twice is refused as a duplicate batch line.
        ReceivingRequest doubled = request with { SupplierInvoiceNo = "INV-78", Lines = [request.Lines[0], request.Lines[0]] };
        await Assert.ThrowsAsync<DuplicateBatchLineException>(() => receiving.ReceiveAsync(doubled));
        // Only the first receipt left a purchase invoice, so neither refused request wrote one.
        Assert.Equal(1, await rig.ScalarAsync("SELECT COUNT(*) FROM purchase_invoices WHERE supplier_id = @id;", supplier.SupplierId));
    }

    [Fact]
    public async Task Paying_a_supplier_settles_the_invoice_and_the_account_balance_and_never_overpays_it()
    {
        await using var rig = await PurchasingRig.StartAsync();
        var (supplierId, _, received) = await rig.ReceiveOneAsync();
        var settlements = rig.Get<SupplierSettlementService>();

        // A 4000 transfer and a 1000 discount, both against the invoice, bring the account from
        // 9000 down to 4000.
        RecordedSupplierSettlement paid = await settlements.RecordPaymentAsync(new SupplierPaymentRequest(
            supplierId, 4000, "Transfer", null, received.PurchaseInvoiceId, "حوالة", rig.OwnerId, null));
        await settlements.RecordDiscountAsync(new SupplierSettlementDiscountRequest(
            supplierId, 1000, "خصم تسديد مبكر", received.PurchaseInvoiceId, string.Empty, rig.OwnerId, null));

        SupplierAccount account = await rig.Get<SupplierAccountReader>().ReadAsync(supplierId);
        Assert.Equal(9000 - 4000 - 1000, account.BalanceMinor);
        // Account lines carry a running balance, so the last line's balance must equal the account
        // balance.
        Assert.Equal(["PurchaseInvoice", "Payment", "Discount"], account.Lines.Select(line => line.Kind));
        Assert.Equal(account.BalanceMinor, account.Lines[^1].BalanceAfterMinor);
        Assert.Equal(paid.SettlementNumber, account.Lines[1].DocumentNumber);
        // Only the payment counts toward paid_amount: it is 4000 even though the 1000 discount was
        // also made against this invoice.
        Assert.Equal(4000, await rig.ScalarAsync("SELECT paid_amount FROM purchase_invoices WHERE id = @id;", received.PurchaseInvoiceId));

        // Cash leaves the open drawer as a PayOut and comes off the account as well.
        Guid session = await PurchasingRig.OpenCashSessionAsync(rig.Host, rig.OwnerId);
        RecordedSupplierSettlement cash = await settlements.RecordPaymentAsync(
            new SupplierPaymentRequest(supplierId, 1000, "Cash", session, null, "", rig.OwnerId, null));
        // Money leaving the drawer is stored as a negative movement: 1000 paid in cash is -1000,
        // and the account falls from 4000 to 3000.
        Assert.Equal(-1000, await rig.ScalarAsync("SELECT amount FROM cash_movements WHERE id = @id;", cash.CashMovementId!.Value));
        Assert.Equal(3000, (await rig.Get<SupplierAccountReader>().ReadAsync(supplierId)).BalanceMinor);

        // 4000 is still owed on the invoice, so 4001 against it is refused; cash needs a drawer.
        await Assert.ThrowsAsync<InvalidSupplierSettlementException>(() => settlements.RecordPaymentAsync(
            new SupplierPaymentRequest(supplierId, 4001, "Transfer", null, received.PurchaseInvoiceId, "", rig.OwnerId, null)));
        // A cash payment with no cash session is refused.
        await Assert.ThrowsAsync<InvalidSupplierSettlementException>(() => settlements.RecordPaymentAsync(
            new SupplierPaymentRequest(supplierId, 100, "Cash", null, null, "", rig.OwnerId, null)));
        // Three settlements remain: the transfer, the discount and the cash payment. The two
        // refused requests wrote nothing.
        Assert.Equal(3, await rig.ScalarAsync("SELECT COUNT(*) FROM supplier_settlements WHERE supplier_id = @id;", supplierId));
    }

    [Fact]
    public async Task Goods_go_back_to_the_supplier_with_their_document_and_never_more_than_the_batch_holds()
    {
        await using var rig = await PurchasingRig.StartAsync();
        var (supplierId, _, received) = await rig.ReceiveOneAsync();
        Guid batchId = received.BatchIds[0];
        var returns = rig.Get<SupplierReturnService>();

        // Three units of the received batch go back under a credit note against the purchase
        // invoice.
        SupplierReturnResult result = await returns.ReturnAsync(new SupplierReturnRequest(
            supplierId, received.PurchaseInvoiceId, "Damage", "CreditNote", "CN-5", rig.OwnerId, null,
            [new SupplierReturnLineRequest(batchId, 3)]));

        Assert.Equal(9, await rig.OnHandAsync(batchId));
        // The batch's cost is (10 x 1000 - 1000) over 12 units: 750 milli a unit.
        Assert.Equal(3 * 750, result.TotalMinor);
        // The returned value appears on the supplier account as ReturnedMinor.
        Assert.Equal(result.TotalMinor, (await rig.Get<SupplierAccountReader>().ReadAsync(supplierId)).ReturnedMinor);

        // The composed return document must contain the return number, the item name and a fixed
        // Arabic label.
        string document = PurchasingRig.Text(await rig.Get<SupplierReturnDocumentComposer>().ComposeAsync(result.SupplierReturnId));
        Assert.Contains(result.ReturnNumber, document, StringComparison.Ordinal);
        Assert.Contains("باراسيتامول 500", document, StringComparison.Ordinal);
        Assert.Contains("تالف", document, StringComparison.Ordinal);

        // Ten units exceed the nine left in the batch, so the return is refused and stock stays at
        // nine.
        await Assert.ThrowsAsync<SupplierReturnStockGuardException>(() => returns.ReturnAsync(new SupplierReturnRequest(
            supplierId, null, "Damage", "Pending", null, rig.OwnerId, null, [new SupplierReturnLineRequest(batchId, 10)])));
        Assert.Equal(9, await rig.OnHandAsync(batchId));
    }
}

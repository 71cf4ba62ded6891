/*
 * Runs the sale screen the way a cashier would, against a real database through TillRig. It covers
 * scans, name search, quantity and discount edits, split, credit and cash payments, and the
 * shortage sign-off. It also covers batch overrides, held invoices and returns from the history.
 * Each test sets the rig's scripted dialog answers before the command that opens them. Results are
 * read back through the stores, SQL on the batches table and the bytes the capturing printer
 * transport received. Each test gets a new rig, and the singleton sale view model from it.
 */
using AlsaNor.Core.Ids;
using AlsaNor.Core.Scanning;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Hardware.Printing;
using static AlsaNor.Tests.App.TillRig;

namespace AlsaNor.Tests.App;

/// <summary>
/// The sale screen as the cashier drives it: its view model wired by <c>PosSaleScreenComposer</c> to the dialogs,
/// committing through the real gateways to a real database, the receipt going out through the print queue.
/// </summary>
public sealed class TillSaleTests : IAsyncLifetime
{
    /// <summary>
    /// Each test stocks at most one item, always under this barcode, so a scan can only find that
    /// item.
    /// </summary>
    private const string Barcode = "6221234567890";
    private TillRig _rig = null!;
    private PosSaleViewModel _sale = null!;

    public async Task InitializeAsync()
    {
        _rig = await TillRig.StartAsync();
        _sale = _rig.Get<PosSaleViewModel>();
    }

    public async Task DisposeAsync() => await _rig.DisposeAsync();

    [Fact]
    public async Task A_scanned_sale_discounted_on_a_pin_and_paid_split_is_committed_and_its_receipt_printed_with_the_drawer_kick()
    {
        // Zero float, so the shift's expected cash ends as the cash part of this sale alone.
        Guid session = await _rig.OpenShiftAsync();
        await _rig.StockItemAsync("شراب", Barcode, 2_000 * Dinar, 10);

        using CustomerDisplayViewModel display = _rig.Get<CustomerDisplayViewModel>();
        await _sale.HandleScanAsync(new ScannedCode(Barcode, null, null, null, null, null));
        _rig.Dialogs.Quantity = 3;
        await _sale.EditSelectedQuantityAsync();
        Assert.Equal(("شراب", "3"), (Assert.Single(display.Lines).NameAr, display.Lines[0].QuantityText));
        // A 1,000-dinar discount on the line: 3 × 2,000 − 1,000 = 5,000 dinars.
        _rig.Dialogs.LineDiscount = 1_000 * Dinar;
        await _sale.DiscountSelectedLineAsync();
        // Split tender puts 2,000 of the 5,000 total on card, leaving 3,000 in cash.
        _rig.Dialogs.Payment = payment =>
        {
            payment.Mode = TenderMode.Split;
            payment.CardAmountText = "2000";
            payment.TenderedText = "5000";
            return Task.FromResult(true);
        };
        await _sale.CompleteSaleCommand.ExecuteAsync(null);

        Guid saleId = Assert.IsType<Guid>(_sale.LastSaleId);
        Assert.StartsWith("تمّت الفاتورة", _sale.StatusMessageAr);
        Assert.Empty(_sale.Lines);
        // The customer display remains on the payment stage after the sale is committed and the
        // basket cleared.
        Assert.Equal(CustomerDisplayStage.Payment, display.Stage);
        ReturnableSaleLine line = Assert.Single(await _rig.Get<SaleHistoryReader>().ReadReturnableLinesAsync(saleId));
        // The stored line keeps quantity 3 and the discounted 5,000-dinar total.
        Assert.Equal((3L, 5_000 * Dinar), (line.QtySoldBase, line.OriginalLineTotalMinor));
        // Expected cash is 3,000: the zero float plus the cash part of the split.
        Assert.Equal(3_000 * Dinar, (await _rig.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);

        // The receipt goes through a print queue, so the queue is drained, waiting up to ten
        // seconds, before the captured bytes are read.
        await _rig.Get<PrintQueueService>().DrainAsync(TimeSpan.FromSeconds(10));
        byte[] printed = _rig.Printer.AllBytes;
        // The pair the message calls the cut must come after some earlier output, hence > 0. The
        // pair the next message ties to the drawer may appear anywhere, hence >= 0.
        Assert.True(printed.AsSpan().IndexOf(new byte[] { 0x1D, 0x56 }) > 0, "the receipt was printed and cut");
        Assert.True(printed.AsSpan().IndexOf(new byte[] { 0x1B, 0x70 }) >= 0, "the cash sale kicked the drawer");
    }

    [Fact]
    public async Task A_sale_over_stock_is_refused_without_the_shortage_sign_off_and_committed_with_it()
    {
        Guid session = await _rig.OpenShiftAsync();
        // Only one piece on the shelf, so selling three is short by two.
        Guid item = await _rig.StockItemAsync("مرهم", Barcode, 1_000 * Dinar, 1);
        await _sale.AddItemAsync(item, 3);
        _rig.Dialogs.Payment = payment =>
        {
            payment.TenderedText = "3000";
            return Task.FromResult(true);
        };

        // With no shortage answer scripted yet, the dialog is opened but the sale is not
        // committed, and the basket keeps its three pieces.
        await _sale.CompleteSaleCommand.ExecuteAsync(null);
        Assert.Null(_sale.LastSaleId);
        Assert.Equal(["ShortageAsync"], _rig.Dialogs.Opened);
        Assert.Equal(3, Assert.Single(_sale.Lines).QtyBase);

        // The correct owner PIN is set for the approval the shortage dialog requests below.
        _rig.OwnerApprovesWith(OwnerPin);
        _rig.Dialogs.Shortage = async (shortage, approve) =>
        {
            ShortageRow row = Assert.Single(shortage.Rows);
            // Shortfall is 3 asked minus 1 on hand, which is 2.
            Assert.Equal(2, row.ShortfallQtyBase);
            row.ReasonCode = ShortageDialogViewModel.ReasonChoices[0].Code;
            row.Notes = "عدّ الرف";
            // The pharmacist approval runs through the callback handed to the script before the
            // dialog confirms with true.
            await shortage.RequestPharmacistApprovalCommand.ExecuteAsync(() => approve());
            return true;
        };
        await _sale.CompleteSaleCommand.ExecuteAsync(null);

        Assert.NotNull(_sale.LastSaleId);
        // Three pieces at 1,000 dinars, all cash on a zero float.
        Assert.Equal(3_000 * Dinar, (await _rig.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
    }

    [Fact]
    public async Task An_item_found_by_name_is_added_to_the_basket()
    {
        await _rig.StockItemAsync("بانادول", Barcode, 1_000 * Dinar, 10);
        _rig.Dialogs.ItemSearch = "بانادول";

        // The name answered to the search dialog matches the one stocked item, which is added with
        // quantity one. No shift is opened for this.
        await _sale.SearchByNameAsync();

        PosBasketLine line = Assert.Single(_sale.Lines);
        Assert.Equal(("بانادول", 1L), (line.NameAr, line.QtyBase));
        Assert.Equal(1_000 * Dinar, _sale.TotalMinor);
    }

    [Fact]
    public async Task A_batch_is_chosen_over_fefo_only_on_the_owners_pin_and_the_sale_takes_it()
    {
        await _rig.OpenShiftAsync();
        // B1 comes from StockItemAsync with the earlier expiry and B2 with a later one, so
        // first-expiry-first-out picks B1 unless the line is overridden.
        Guid item = await _rig.StockItemAsync("شراب", Barcode, 2_000 * Dinar, 5);
        Guid later = await _rig.ReceiveAsync(item, "B2", "2032-06-30", 5, 1_000 * Dinar);
        await _sale.AddItemAsync(item, 1);
        _rig.Dialogs.BatchNo = "B2";
        _rig.Dialogs.BatchReason = "الزبون طلب الأبعد صلاحية";

        // With a wrong owner PIN the override is refused before the batch picker is ever opened,
        // and the line keeps no forced batch.
        _rig.OwnerApprovesWith("0000");
        await _sale.OverrideBatchForSelectedLineAsync();
        Assert.Null(Assert.Single(_sale.Lines).ForcedBatchId);
        Assert.Equal("تعذّر التحقّق من الصلاحية.", _sale.StatusMessageAr);
        Assert.DoesNotContain("BatchPickerAsync", _rig.Dialogs.Opened);

        _rig.OwnerApprovesWith(OwnerPin);
        await _sale.OverrideBatchForSelectedLineAsync();
        // With the right PIN the line is forced onto B2's batch id.
        Assert.Equal(later, _sale.Lines[0].ForcedBatchId);
        _rig.Dialogs.Payment = payment =>
        {
            payment.TenderedText = "2000";
            return Task.FromResult(true);
        };
        await _sale.CompleteSaleCommand.ExecuteAsync(null);

        Assert.NotNull(_sale.LastSaleId);
        // The piece was taken from B2: 5 received, 4 left.
        Assert.Equal(4, await _rig.ScalarAsync(
            "SELECT qty_on_hand_base FROM item_batches WHERE id = @id;", ("@id", GuidBigEndian.ToBytes(later))));
    }

    [Fact]
    public async Task A_credit_sale_over_the_customers_limit_is_refused_at_payment_and_one_within_it_is_booked_to_the_debt()
    {
        await _rig.OpenShiftAsync();
        Guid item = await _rig.StockItemAsync("شراب", Barcode, 2_000 * Dinar, 10);
        // The customer is created with 3,000 dinars as the last argument, which is the limit read
        // back at the end; the search answer then finds them.
        Guid customer = await _rig.Get<CustomerStore>().CreateAsync("علي حسن", "0771", true, 3_000 * Dinar);
        _rig.Dialogs.CustomerSearch = "علي";
        await _sale.ChooseCustomerAsync();
        await _sale.AddItemAsync(item, 2);
        string refusal = string.Empty;
        // The script validates credit itself and returns CanConfirm. A refused check therefore
        // cancels the payment, and the refusal text is kept for the assertion.
        _rig.Dialogs.Payment = async payment =>
        {
            payment.Mode = TenderMode.Credit;
            await payment.ValidateCreditCommand.ExecuteAsync(null);
            refusal = payment.ErrorMessageAr;
            return payment.CanConfirm;
        };

        // Two pieces at 2,000 is 4,000 dinars, over the 3,000 limit, so nothing is committed.
        await _sale.CompleteSaleCommand.ExecuteAsync(null);
        Assert.Null(_sale.LastSaleId);
        Assert.NotEqual(string.Empty, refusal);

        // The quantity edit acts on the selected line, so that line is selected first. One piece
        // is 2,000, within the limit, and the same payment script runs again.
        _sale.SelectedLine = _sale.Lines[0];
        _rig.Dialogs.Quantity = 1;
        await _sale.EditSelectedQuantityAsync();
        await _sale.CompleteSaleCommand.ExecuteAsync(null);

        Assert.NotNull(_sale.LastSaleId);
        // The credit state reads back as true, the 3,000 limit and the 2,000 now owed.
        Assert.Equal((true, 3_000 * Dinar, 2_000 * Dinar), await _rig.Get<CustomerStore>().ReadCreditStateAsync(customer));
    }

    [Fact]
    public async Task A_held_invoice_is_resumed_with_its_basket_and_its_approved_invoice_discount()
    {
        await _rig.OpenShiftAsync();
        await _rig.StockItemAsync("شراب", Barcode, 2_000 * Dinar, 10);
        await _sale.HandleScanAsync(new ScannedCode(Barcode, null, null, null, null, null));
        // Two scans of the same barcode; after the recall the basket holds a single line of two.
        await _sale.HandleScanAsync(new ScannedCode(Barcode, null, null, null, null, null));

        _rig.Dialogs.InvoiceDiscount = 500 * Dinar;
        await _sale.DiscountInvoiceAsync();
        // 2 × 2,000 − 500 = 3,500 dinars.
        Assert.Equal(3_500 * Dinar, _sale.TotalMinor);
        _rig.Dialogs.HoldLabel = "طاولة ٣";
        // Holding clears the basket and stores the invoice under its label.
        await _sale.HoldInvoiceAsync();
        Assert.Empty(_sale.Lines);
        Assert.Equal("طاولة ٣", Assert.Single(await _sale.ListHeldAsync()).Label);

        await _sale.RecallLastSavedAsync();

        PosBasketLine line = Assert.Single(_sale.Lines);
        Assert.Equal(("شراب", 2L), (line.NameAr, line.QtyBase));
        Assert.Equal((500 * Dinar, 3_500 * Dinar), (_sale.InvoiceDiscountMinor, _sale.TotalMinor));
        // The restored discount keeps its approver, the signed-in cashier, and the held list is
        // empty again after the recall.
        Assert.Equal(_rig.Cashier.AppUserId, _sale.InvoiceDiscountApprovedByUserId);
        Assert.Empty(await _sale.ListHeldAsync());
    }

    [Fact]
    public async Task A_sale_in_the_history_is_reprinted_and_its_return_refused_over_the_remaining_quantity_or_on_a_wrong_pin_and_taken_on_the_approval()
    {
        Guid session = await _rig.OpenShiftAsync();
        Guid item = await _rig.StockItemAsync("شراب", Barcode, 2_000 * Dinar, 10);
        // Two pieces at 2,000 are sold for cash, so the shift expects 4,000 before the return.
        await _sale.AddItemAsync(item, 2);
        _rig.Dialogs.Payment = payment =>
        {
            payment.TenderedText = "4000";
            return Task.FromResult(true);
        };
        await _sale.CompleteSaleCommand.ExecuteAsync(null);

        SaleHistoryViewModel? history = null;
        // The whole history interaction runs inside the dialog script that ShowSaleReturnAsync
        // invokes. The screen is kept so its final status can be checked afterwards.
        _rig.Dialogs.History = async screen =>
        {
            history = screen;
            await screen.LoadCommand.ExecuteAsync(null);
            screen.SelectedSale = Assert.Single(screen.Sales);
            // The lines are not there as soon as the sale is selected, so this polls up to 100 ×
            // 20 ms, two seconds, before asserting.
            for (int i = 0; i < 100 && screen.Lines.Count == 0; i++) await Task.Delay(20);
            Assert.Equal("2", Assert.Single(screen.Lines).RemainingAr);
            await screen.ReprintReceiptCommand.ExecuteAsync(null);
            Assert.Equal("أُرسلت نسخة الفاتورة إلى الطابعة.", screen.StatusMessageAr);
            // Returning 3 of the 2 still returnable is refused, with the remaining count in the
            // error.
            screen.Lines[0].QtyToReturnText = "3";
            await screen.TakeReturnCommand.ExecuteAsync(null);
            Assert.Contains("المتبقّي للإرجاع 2", screen.ErrorMessageAr);
            screen.Lines[0].QtyToReturnText = "1";
            // A wrong owner PIN refuses an otherwise valid one-piece return.
            _rig.OwnerApprovesWith("0000");
            await screen.TakeReturnCommand.ExecuteAsync(null);
            Assert.Equal("تعذّر التحقّق من الصلاحية.", screen.ErrorMessageAr);
            _rig.OwnerApprovesWith(OwnerPin);
            // The quantity is entered again before the approved attempt.
            screen.Lines[0].QtyToReturnText = "1";
            await screen.TakeReturnCommand.ExecuteAsync(null);
        };
        await _sale.ShowSaleReturnAsync();

        Assert.StartsWith("سُجّل المرتجع", history!.StatusMessageAr);
        // 4,000 sold minus the 2,000 refunded for one piece leaves 2,000 expected cash.
        Assert.Equal(2_000 * Dinar, (await _rig.Get<CashSessionStore>().PeekAsync(session)).ExpectedCashMinor);
        // 10 stocked, 2 sold, 1 returned: 9 across all batches.
        Assert.Equal(9, await _rig.ScalarAsync("SELECT SUM(qty_on_hand_base) FROM item_batches;"));
    }
}

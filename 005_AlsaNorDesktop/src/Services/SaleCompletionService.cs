/*
 * Commits a sale draft, then does the follow-up work: removing the stored draft, deciding whether
 * the cash drawer should open, and queueing the receipt. Commit refusals with a known cause come
 * back as an unsuccessful outcome with an Arabic message. Once the commit succeeds, every later
 * step is guarded, so the outcome stays successful and a failure only changes the message and
 * ReceiptQueued. ReprintAsync composes a copy of an existing sale and queues it. Both paths record
 * the print through IReceiptPrintRecorder after queueing.
 */
using System;
using AlsaNor.Core;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Pricing;
using AlsaNor.Core.Security;
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.Services;

public sealed class SaleCompletionService
{
    private const string StockMovedAr =
        "تغيّر المخزون أثناء الدفع. راجع الأصناف الناقصة ثم أعد المحاولة.";

    private readonly IPosSaleCommitter _sales;
    private readonly IPosReceiptSource _receipts;
    private readonly AlsaNor.Hardware.Printing.IPrintQueue _printQueue;
    private readonly IPosDraftStore _drafts;
    private readonly IDrawerOnPrintPolicy _drawerPolicy;
    private readonly IReceiptPrintRecorder _prints;
    private readonly ILogger<SaleCompletionService> _logger;

    public SaleCompletionService(
        IPosSaleCommitter sales,
        IPosReceiptSource receipts,
        AlsaNor.Hardware.Printing.IPrintQueue printQueue,
        IPosDraftStore drafts,
        IDrawerOnPrintPolicy drawerPolicy,
        IReceiptPrintRecorder prints,
        ILogger<SaleCompletionService> logger)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(receipts);
        ArgumentNullException.ThrowIfNull(printQueue);
        ArgumentNullException.ThrowIfNull(drafts);
        ArgumentNullException.ThrowIfNull(drawerPolicy);
        ArgumentNullException.ThrowIfNull(prints);
        ArgumentNullException.ThrowIfNull(logger);

        _sales = sales;
        _receipts = receipts;
        _printQueue = printQueue;
        _drafts = drafts;
        _drawerPolicy = drawerPolicy;
        _prints = prints;
        _logger = logger;
    }

    /// <summary>
    /// Set only after a successful commit in CompleteAsync. A refused commit leaves the previous
    /// value in place.
    /// </summary>
    public Guid? LastSaleId { get; private set; }

    public async Task<SaleCompletionOutcome> CompleteAsync(
        SaleDraft draft, Guid draftId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        SaleCommitResult result;
        try
        {
            // Only the exception types caught below become refusals. Any other exception,
            // cancellation included, propagates out of CompleteAsync.
            result = await _sales.CommitAsync(draft, cancellationToken).ConfigureAwait(true);
        }
        catch (PaymentMismatchException ex) { return Refused(ex.ArabicMessage); }
        catch (CreditLimitExceededException ex) { return Refused(ex.ArabicMessage); }
        catch (CashBelowSmallestNoteException ex) { return Refused(ex.ArabicMessage); }
        catch (UnsupportedPaymentMethodException ex) { return Refused(ex.ArabicMessage); }
        catch (FractionalMoneyInputException ex) { return Refused(ex.ArabicMessage); }
        catch (AlsaNor.Core.Inventory.StockShortageException)
        {
            // A shortage found at commit time is reported with a fixed message instead of the
            // exception's own text.
            return Refused(StockMovedAr);
        }

        LastSaleId = result.SaleId;

        // The draft is deleted before the receipt is attempted, so it is gone even if printing
        // fails. A failed delete is only logged.
        await SafeAsync(
            () => _drafts.DeleteAsync(draftId, cancellationToken),
            "deleting the sale draft", result.InvoiceNumber).ConfigureAwait(true);

        // Only a Cash payment with a positive amount asks for the drawer. Payments of Cash 0 and
        // Card 5000 give false and the policy is never read, while Cash 2000 goes on to the
        // policy.
        var wantsDrawer = result.Payments
            .Any(p => string.Equals(p.Method, "Cash", StringComparison.Ordinal) && p.AmountMinor > 0);
        if (wantsDrawer)
        {
            try
            {
                wantsDrawer = await DrawerAllowedAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // The sale is committed; keep the default and open the drawer.
                wantsDrawer = true;
            }
        }

        // SafeAsync turns any failure here, cancellation included, into queued = false, so the
        // committed sale still returns a successful outcome.
        var queued = await SafeAsync(
            () => EnqueueReceiptAsync(
                result.SaleId, draft.AppUserId, wantsDrawer, cancellationToken),
            "queueing the receipt", result.InvoiceNumber).ConfigureAwait(true);

        // When queueing failed, the message says the paper was not printed and the drawer not
        // opened, and points the cashier to F11.
        var message = queued
            ? "تمّت الفاتورة " + result.InvoiceNumber + "."
            : "تمّت الفاتورة " + result.InvoiceNumber
            + " ولم تُطبع الورقة ولم يُفتح الدرج."
            + " افتح الدرج (F11)، واكتب الإيصال بخطّ اليد، وأبلغ المالك.";
        return new SaleCompletionOutcome(true, result, message, queued);
    }

    /// <summary>
    /// Unlike CompleteAsync, only composing is guarded here. Failures from enqueueing or recording
    /// propagate to the caller, and no KickDrawer value is passed.
    /// </summary>
    public async Task<bool> ReprintAsync(
        Guid saleId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        ReceiptDocument? document;
        try
        {
            // isReprint marks the document as a copy.
            document = await _receipts.ComposeAsync(saleId, isReprint: true, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Composing a reprint of sale {SaleId} failed; nothing was printed",
                saleId);
            return false;
        }

        // A null document means the sale could not be found. The method returns false without
        // queueing.
        if (document is null)
        {
            _logger.LogWarning(
                "A reprint was asked for sale {SaleId}, which does not exist; nothing was printed",
                saleId);
            return false;
        }

        await _printQueue.EnqueueAsync(new AlsaNor.Hardware.Printing.PrintJob(
            AlsaNor.Core.Ids.Ids.NewId(), saleId, actingAppUserId, document), cancellationToken)
            .ConfigureAwait(true);
        await _prints.RecordPrintedAsync(saleId, cancellationToken).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// If the setting cannot be read, the drawer opens anyway. Cancellation is rethrown so
    /// CompleteAsync can handle it on its own.
    /// </summary>
    private async Task<bool> DrawerAllowedAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _drawerPolicy.OpenDrawerOnPrintAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex,
                "«فتح الدرج عند الطباعة» could not be read; the drawer opens, as it does by default");
            return true;
        }
    }

    private async Task EnqueueReceiptAsync(
        Guid saleId, Guid requestedByAppUserId, bool kickDrawer, CancellationToken cancellationToken)
    {
        var document = await _receipts.ComposeAsync(saleId, cancellationToken).ConfigureAwait(true);
        // A committed sale that cannot be read back is raised as an exception, so SafeAsync logs
        // it and reports the receipt as not queued.
        if (document is null)
        {
            throw new InvalidOperationException(
                $"Sale {saleId} was committed and then could not be read back to compose its receipt.");
        }

        await _printQueue.EnqueueAsync(new AlsaNor.Hardware.Printing.PrintJob(
            AlsaNor.Core.Ids.Ids.NewId(), saleId, requestedByAppUserId, document,
            KickDrawer: kickDrawer), cancellationToken).ConfigureAwait(true);
        // Runs only after EnqueueAsync returns. If recording throws, SafeAsync reports the whole
        // step as failed even though the job was already queued.
        await _prints.RecordPrintedAsync(saleId, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Refusals carry no commit result and never report a queued receipt.
    /// </summary>
    private static SaleCompletionOutcome Refused(string messageAr) =>
        new(false, null, messageAr, ReceiptQueued: false);

    /// <summary>
    /// Catches every exception, cancellation included, logs it with the invoice number and returns
    /// false. It is used only for steps that run after the sale is committed.
    /// </summary>
    private async Task<bool> SafeAsync(
        Func<Task> step, string what, string invoiceNumber)
    {
        try
        {
            await step().ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "{What} failed for invoice {InvoiceNumber}; the sale stands",
                what, invoiceNumber);
            return false;
        }
    }
}

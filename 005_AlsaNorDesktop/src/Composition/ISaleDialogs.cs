/*
 * Declares the modal dialogs that the sale screen awaits mid-sale; each returns the user's input
 * as a task, and the nullable results allow a dialog to end with no value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// The dialogs the sale screen opens while a sale is in progress.
/// </summary>
public interface ISaleDialogs
{
    Task SaleHistoryAsync(SaleHistoryViewModel viewModel);

    Task<string> HoldLabelAsync();

    /// <summary>
    /// The dialog receives the search and shelf lookups as callbacks and runs them itself,
    /// returning an item id.
    /// </summary>
    Task<System.Guid?> ItemSearchAsync(
        System.Func<string, Task<ItemSearchOutcome>> search,
        System.Func<System.Guid, Task<IReadOnlyList<string>>> shelves);

    Task<(System.Guid BatchId, string Label)?> BatchPickerAsync(
        string itemNameAr, IReadOnlyList<CorrectableBatch> batches, string businessDate);

    /// <summary>
    /// Amounts here and in InvoiceDiscountAsync are in minor currency units, each paired with a
    /// ceiling percentage.
    /// </summary>
    Task<long?> LineDiscountAsync(PosBasketLine line, long lineAmountMinor, int ceilingPercent);

    Task<long?> QuantityAsync(PosBasketLine line);

    Task<System.Guid?> HeldInvoicesAsync(IReadOnlyList<HeldInvoiceRow> rows);

    Task<long?> InvoiceDiscountAsync(long currentDiscountMinor, long invoiceAmountMinor, int ceilingPercent);

    Task<CustomerPick> CustomerPickerAsync(CustomerPickerViewModel viewModel);

    /// <summary>
    /// Approval arrives as a delegate, so the dialog decides whether and when to prompt.
    /// </summary>
    Task<bool> ShortageAsync(
        ShortageDialogViewModel viewModel,
        System.Func<Task<(System.Guid UserId, string Reason)?>> approvalPrompt);

    Task<bool> PaymentAsync(PaymentDialogViewModel viewModel);
}

/*
 * Opens each sale-screen dialog through the shared DialogService, packing the arguments into a
 * dictionary whose keys must match the component's parameter names. Each method then awaits
 * whatever the dialog passes to Close. DialogService adds its own "Dialog" entry to every
 * dictionary and returns default when the result is not of the requested type. So a wrong result
 * type looks the same as a cancel. The class keeps no state of its own beyond that dialog stack.
 */
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// The sale screen's dialogs, each opened on the window's dialog stack with the parameters the
/// dialog component declares; a cancelled dialog answers null (or false).
/// </summary>
public sealed class SaleDialogs(DialogService dialogs) : ISaleDialogs
{
    /// <summary>
    /// Completes only when the history dialog closes; whatever it hands back is discarded.
    /// </summary>
    public Task SaleHistoryAsync(SaleHistoryViewModel viewModel)
        => dialogs.ShowAsync<object>(typeof(SaleHistoryDialog), new Dictionary<string, object?> { ["Model"] = viewModel });

    /// <summary>An empty label holds the invoice unnamed; a dismissed dialog answers null and holds nothing.</summary>
    public Task<string?> HoldLabelAsync()
        => dialogs.ShowAsync<string>(typeof(HoldLabelDialog), new Dictionary<string, object?>());

    /// <summary>
    /// The lookups go in as delegates rather than results, so the dialog gets functions to run
    /// instead of fixed data.
    /// </summary>
    public Task<Guid?> ItemSearchAsync(Func<string, Task<ItemSearchOutcome>> search, Func<Guid, Task<IReadOnlyList<string>>> shelves)
        => dialogs.ShowAsync<Guid?>(typeof(ItemSearchDialog),
            new Dictionary<string, object?> { ["Search"] = search, ["Shelves"] = shelves });

    /// <summary>
    /// Tuple element names exist only at compile time, so the unnamed (Guid, string)? result
    /// converts to the named return tuple.
    /// </summary>
    public async Task<(Guid BatchId, string Label)?> BatchPickerAsync(string itemNameAr, IReadOnlyList<CorrectableBatch> batches, string businessDate)
        => await dialogs.ShowAsync<(Guid, string)?>(typeof(BatchPickerDialog), new Dictionary<string, object?>
        {
            ["ItemNameAr"] = itemNameAr,
            ["Batches"] = batches,
            ["BusinessDate"] = businessDate,
        }).ConfigureAwait(true);

    public Task<long?> LineDiscountAsync(PosBasketLine line, long lineAmountMinor, int ceilingPercent)
        => dialogs.ShowAsync<long?>(typeof(LineDiscountDialog), new Dictionary<string, object?>
        {
            ["Line"] = line,
            ["LineAmountMinor"] = lineAmountMinor,
            ["CeilingPercent"] = ceilingPercent,
        });

    public Task<long?> QuantityAsync(PosBasketLine line)
        => dialogs.ShowAsync<long?>(typeof(QuantityDialog), new Dictionary<string, object?> { ["Line"] = line });

    public Task<Guid?> HeldInvoicesAsync(IReadOnlyList<HeldInvoiceRow> rows)
        => dialogs.ShowAsync<Guid?>(typeof(HeldInvoicesDialog), new Dictionary<string, object?> { ["Rows"] = rows });

    /// <summary>
    /// The current discount is passed alongside the invoice amount and the ceiling, so the dialog
    /// has the existing value as well as the bounds.
    /// </summary>
    public Task<long?> InvoiceDiscountAsync(long currentDiscountMinor, long invoiceAmountMinor, int ceilingPercent)
        => dialogs.ShowAsync<long?>(typeof(InvoiceDiscountDialog), new Dictionary<string, object?>
        {
            ["CurrentDiscountMinor"] = currentDiscountMinor,
            ["InvoiceAmountMinor"] = invoiceAmountMinor,
            ["CeilingPercent"] = ceilingPercent,
        });

    /// <summary>A dismissed picker keeps the customer already attached to the sale.</summary>
    public async Task<CustomerPick> CustomerPickerAsync(CustomerPickerViewModel viewModel)
        => await dialogs.ShowAsync<CustomerPick>(typeof(CustomerPickerDialog),
               new Dictionary<string, object?> { ["Model"] = viewModel }).ConfigureAwait(true)
           ?? viewModel.Picked ?? new CustomerPick(viewModel.CurrentCustomerId);

    /// <summary>
    /// The approval delegate lets the dialog open a further prompt, which stacks above it. A
    /// cancelled shortage dialog answers false, since default(bool) is false.
    /// </summary>
    public Task<bool> ShortageAsync(ShortageDialogViewModel viewModel, Func<Task<(Guid UserId, string Reason)?>> approvalPrompt)
        => dialogs.ShowAsync<bool>(typeof(ShortageDialog), new Dictionary<string, object?>
        {
            ["Model"] = viewModel,
            ["ApprovalPrompt"] = approvalPrompt,
        });

    /// <summary>
    /// False means either a cancel or a non-bool result; both read the same to the caller.
    /// </summary>
    public Task<bool> PaymentAsync(PaymentDialogViewModel viewModel)
        => dialogs.ShowAsync<bool>(typeof(PaymentDialog), new Dictionary<string, object?> { ["Model"] = viewModel });
}

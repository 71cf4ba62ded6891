using AlsaNor.Data.Inventory;
using AlsaNor.Data.Search;
using AlsaNor.Desktop.Composition;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Tests.App;

/// <summary>
/// The sale screen's dialogs as a cashier answers them (the UI layer's hand-in): each answer is set by the test,
/// and every dialog opened is counted by name.
/// </summary>
internal sealed class TillDialogs : ISaleDialogs
{
    public List<string> Opened { get; } = [];

    public Func<PaymentDialogViewModel, Task<bool>> Payment { get; set; } = _ => Task.FromResult(false);

    public Func<ShortageDialogViewModel, Func<Task<(Guid UserId, string Reason)?>>, Task<bool>> Shortage { get; set; } =
        (_, _) => Task.FromResult(false);

    public Func<SaleHistoryViewModel, Task> History { get; set; } = _ => Task.CompletedTask;

    public long? LineDiscount { get; set; }

    public long? Quantity { get; set; }

    public long? InvoiceDiscount { get; set; }

    public string HoldLabel { get; set; } = string.Empty;

    public string CustomerSearch { get; set; } = string.Empty;

    public string ItemSearch { get; set; } = string.Empty;

    public string BatchNo { get; set; } = string.Empty;

    public string BatchReason { get; set; } = string.Empty;

    public Task SaleHistoryAsync(SaleHistoryViewModel viewModel) => Open(nameof(SaleHistoryAsync), History(viewModel));

    public Task<string> HoldLabelAsync() => Open(nameof(HoldLabelAsync), Task.FromResult(HoldLabel));

    /// <summary>Types <see cref="ItemSearch"/> and picks the first item ranked.</summary>
    public async Task<Guid?> ItemSearchAsync(Func<string, Task<ItemSearchOutcome>> search, Func<Guid, Task<IReadOnlyList<string>>> shelves)
    {
        Opened.Add(nameof(ItemSearchAsync));
        ItemSearchOutcome outcome = await search(ItemSearch);
        return outcome.Items.Count > 0 ? outcome.Items[0].Card.ItemId : null;
    }

    /// <summary>Picks the batch numbered <see cref="BatchNo"/>, giving <see cref="BatchReason"/>.</summary>
    public Task<(Guid BatchId, string Label)?> BatchPickerAsync(string itemNameAr, IReadOnlyList<CorrectableBatch> batches, string businessDate) =>
        Open(nameof(BatchPickerAsync), Task.FromResult<(Guid, string)?>((batches.Single(b => b.BatchNo == BatchNo).ItemBatchId, BatchReason)));

    public Task<long?> LineDiscountAsync(PosBasketLine line, long lineAmountMinor, int ceilingPercent) =>
        Open(nameof(LineDiscountAsync), Task.FromResult(LineDiscount));

    public Task<long?> QuantityAsync(PosBasketLine line) => Open(nameof(QuantityAsync), Task.FromResult(Quantity));

    /// <summary>Picks the first held invoice listed.</summary>
    public Task<Guid?> HeldInvoicesAsync(IReadOnlyList<HeldInvoiceRow> rows) =>
        Open(nameof(HeldInvoicesAsync), Task.FromResult<Guid?>(rows.Count > 0 ? rows[0].Draft.DraftId : null));

    public Task<long?> InvoiceDiscountAsync(long currentDiscountMinor, long invoiceAmountMinor, int ceilingPercent) =>
        Open(nameof(InvoiceDiscountAsync), Task.FromResult(InvoiceDiscount));

    /// <summary>Searches for <see cref="CustomerSearch"/> and chooses the first hit.</summary>
    public async Task<CustomerPick> CustomerPickerAsync(CustomerPickerViewModel viewModel)
    {
        Opened.Add(nameof(CustomerPickerAsync));
        viewModel.SearchText = CustomerSearch;
        await viewModel.SearchCommand.ExecuteAsync(null);
        viewModel.SelectedHit = viewModel.Results[0];
        viewModel.ChooseCommand.Execute(null);
        return viewModel.Picked!;
    }

    public Task<bool> ShortageAsync(ShortageDialogViewModel viewModel, Func<Task<(Guid UserId, string Reason)?>> approvalPrompt) =>
        Open(nameof(ShortageAsync), Shortage(viewModel, approvalPrompt));

    public Task<bool> PaymentAsync(PaymentDialogViewModel viewModel) => Open(nameof(PaymentAsync), Payment(viewModel));

    private T Open<T>(string name, T answer)
    {
        Opened.Add(name);
        return answer;
    }
}

/// <summary>The approval prompt as the approver answers it: who, and the PIN typed; null is a dismissed prompt.</summary>
internal sealed class TillApprover : IApprovalPrompter
{
    public (Guid UserId, string Pin)? Answer { get; set; }

    public Task<(Guid UserId, string Reason)?> PromptAsync(string promptAr) => Task.FromResult<(Guid, string)?>(Answer);
}

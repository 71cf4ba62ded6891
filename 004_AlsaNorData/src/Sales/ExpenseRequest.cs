namespace AlsaNor.Data.Sales;

/// <summary>
/// One expense as the cashier recorded it (أهم مسار 9): the amount, a closed
/// category, a mandatory Arabic note, and the approving admin in
/// <see cref="ApprovedByUserId"/> when there is one.
/// </summary>
public sealed record ExpenseRequest(
    Guid CashSessionId,
    Guid ExpenseCategoryId,
    long AmountMinor,
    string NoteAr,
    Guid AppUserId,
    Guid? ApprovedByUserId);

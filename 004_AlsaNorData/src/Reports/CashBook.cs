namespace AlsaNor.Data.Reports;

/// <summary>What a line of the cash book is, for its label.</summary>
public enum CashBookClass
{
    OpeningFloat,
    CashSale,
    CreditSale,
    Return,
    Expense,
    EmployeeAdvance,
    SupplierPayment,
    Other,
}

/// <summary>
/// One movement of a shift's drawer, oldest first: what it is, its signed amount (minor units,
/// negative when cash left), its reason or expense category, who made it, and the drawer balance
/// after it. Expense lines carry the expense id and whether they reverse another.
/// </summary>
public sealed record CashBookLine(
    Guid? CashMovementId,
    long OccurredAtUtc,
    CashBookClass Class,
    string MovementType,
    long AmountMinor,
    string ReasonAr,
    string? ExpenseCategoryAr,
    Guid? ExpenseId,
    bool IsReversal,
    string ActorDisplayName,
    long RunningBalanceMinor)
{
    /// <summary>True when the cash came into the drawer.</summary>
    public bool IsInbound => AmountMinor >= 0;
}

/// <summary>A shift's cash book: its lines, what came in and what went out (negative).</summary>
public sealed record CashBook(
    Guid CashSessionId,
    IReadOnlyList<CashBookLine> Lines,
    long TotalInMinor,
    long TotalOutMinor);

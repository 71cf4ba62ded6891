using System.Data.Common;

namespace AlsaNor.Data.Sales;

/// <summary>Result of recording an expense: the new ids and the amount.</summary>
public sealed record RecordedExpense(Guid ExpenseId, Guid CashMovementId, long AmountMinor);

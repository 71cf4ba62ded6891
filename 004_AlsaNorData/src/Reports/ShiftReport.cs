namespace AlsaNor.Data.Reports;

/// <summary>The nine per-shift sales totals, every money in integer minor units.</summary>
public sealed record ShiftTotals(
    long TotalSalesMinor,
    long CashSalesMinor,
    long CardSalesMinor,
    long CreditSalesMinor,
    long RefundsMinor,
    long PayInsMinor,
    long PayOutsMinor,
    long CustomerPaymentsMinor,
    long SalesCount);

/// <summary>One cashier's shift as read for its report: identity, times, cash figures, the
/// close-conduct fields (counted balance, variance) and the nine sales totals.</summary>
public sealed record ShiftReport(
    Guid CashSessionId,
    string SessionNumber,
    string BusinessDate,
    string Status,
    string OpenedByDisplayName,
    long OpenedAtUtc,
    long? ClosedAtUtc,
    long OpeningFloatMinor,
    long ExpectedCashMinor,
    long? CountedCashMinor,
    long? VarianceMinor,
    string? VarianceReason,
    bool IsFrozen,
    ShiftTotals Totals);

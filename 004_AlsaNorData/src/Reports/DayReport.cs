namespace AlsaNor.Data.Reports;

/// <summary>
/// One shift of the business day: its number, who opened it, its status, and its drawer: the cash expected (zero
/// until the shift is closed), and the cash counted and the variance (null while nothing was counted). Minor units.
/// </summary>
public sealed record DaySessionLine(
    Guid CashSessionId, string SessionNumber, string OpenedByDisplayName, string Status,
    long ExpectedCashMinor = 0, long? CountedCashMinor = null, long? VarianceMinor = null);

/// <summary>
/// One business day of this branch: the nine totals over every sale, return, drawer movement and
/// collection of the day, the cost of the goods sold and the gross profit on them, the sum of the
/// closed drawers' variances, how many shifts are still open, and the day's shifts. Minor units.
/// </summary>
public sealed record DayReport(
    string BusinessDate,
    ShiftTotals Totals,
    long CostOfGoodsMinor,
    long GrossProfitMinor,
    long DrawerVarianceMinor,
    int OpenSessionCount,
    IReadOnlyList<DaySessionLine> Sessions);

namespace AlsaNor.Data.Sales;

/// <summary>
/// Used by the UI to render the active-session banner (opening balance, etc.)
/// and by the cash-session-close flow.
/// </summary>
public sealed record CashSessionSnapshot(
    Guid CashSessionId,
    string Status,
    long ExpectedCashMinor,
    Guid OpenedByAppUserId);

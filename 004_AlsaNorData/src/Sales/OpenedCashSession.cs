namespace AlsaNor.Data.Sales;

/// <summary>
/// Result of successfully opening a new <c>cash_session</c> row. The caller
/// typically uses this to populate the UI's active-session banner.
/// </summary>
public sealed record OpenedCashSession(
    Guid CashSessionId,
    string SessionNumber,
    string BusinessDate);

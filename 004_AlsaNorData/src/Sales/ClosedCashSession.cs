namespace AlsaNor.Data.Sales;

/// <summary>
/// The cash-drawer reconciliation result of closing a cash session,
/// returned from both <see cref="ICashSessionRepository.CloseAsync"/>
/// and <see cref="ICashSessionRepository.CloseAndOpenNextAsync"/>.
/// </summary>
public sealed record ClosedCashSession(
    Guid CashSessionId,
    long ExpectedCashMinor,
    long CountedCashMinor,
    long VarianceMinor);

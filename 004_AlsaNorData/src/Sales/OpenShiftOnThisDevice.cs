namespace AlsaNor.Data.Sales;

/// <summary>
/// One shift still open on this device: who opened it and when, its float and its sales so far
/// (minor units), and whether it is the signed-in user's own.
/// </summary>
public sealed record OpenShiftOnThisDevice(
    Guid CashSessionId,
    string SessionNumber,
    string OpenedByNameAr,
    long OpenedAtUtcMs,
    long OpeningFloatAmount,
    long TotalSalesAmount,
    bool IsThisSession);

namespace AlsaNor.Data.Sales;

/// <summary>
/// One tender as the cashier typed it: the method (Cash, Card, Credit, Insurance, Transfer), the
/// amount it settles, and for cash what was handed over and the change. Amounts are minor units.
/// </summary>
public sealed record SaleDraftPayment(
    string Method,
    long AmountMinor,
    long AmountTenderedMinor,
    long ChangeMinor,
    string Reference,
    string CardLast4);

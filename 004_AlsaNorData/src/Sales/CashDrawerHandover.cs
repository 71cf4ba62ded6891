namespace AlsaNor.Data.Sales;

/// <summary>
/// Returned from
/// <see cref="ICashSessionRepository.CloseAndOpenNextAsync"/> — records
/// that the closing cashier's drawer was reconciled and handed over to
/// the receiving cashier.
/// </summary>
public sealed record CashDrawerHandover(
    ClosedCashSession HandedOver,
    OpenedCashSession Received);

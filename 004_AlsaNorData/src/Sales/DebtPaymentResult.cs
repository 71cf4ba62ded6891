namespace AlsaNor.Data.Sales;

/// <summary>
/// Returned from
/// <see cref="ISaleRepository.RecordDebtPaymentAsync"/> and
/// <see cref="ISaleRepository.RecordSaleDebtPaymentAsync"/> — the
/// repository-generated payment number plus the resulting balance so the
/// caller can update its cached balance without re-querying.
/// </summary>
public sealed record DebtPaymentResult(
    Guid CustomerPaymentId,
    string PaymentNumber,
    long AmountMinor,
    long BalanceAfterMinor);

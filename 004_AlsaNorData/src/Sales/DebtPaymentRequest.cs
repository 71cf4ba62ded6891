namespace AlsaNor.Data.Sales;

/// <summary>
/// Input to <see cref="ISaleRepository.RecordDebtPaymentAsync"/>. The caller
/// fills in size/method/etc.; the repository generates the payment number
/// and writes everything in a single transaction.
/// </summary>
public sealed record DebtPaymentRequest(
    Guid CustomerId,
    long AmountMinor,
    string Method,                  // 'cash' | 'mobile_money' | 'bank_transfer'
    string? Reference,
    Guid? SaleId,                   // optional link; null means open-balance payment
    Guid CashSessionId,
    Guid AppUserId,
    string? Notes,
    Guid? ApprovedByUserId);

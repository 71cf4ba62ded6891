namespace AlsaNor.Data.Reports;

/// <summary>
/// One customer's file: identity, notes and terms, what they owe (minor units), their category
/// (<c>Wholesale</c> or <c>Retail</c>), and their buying history in brief.
/// </summary>
public sealed record CustomerFile(
    Guid CustomerId,
    string CustomerCode,
    string FullName,
    string Phone,
    string? AllergiesNote,
    long BalanceMinor,
    bool IsCreditAllowed,
    long? CreditLimitMinor,
    bool IsWholesale,
    string Category,
    int PurchaseCount,
    string? FirstPurchaseDate,
    string? LastPurchaseDate,
    long LifetimeValueMilli);

/// <summary>One completed sale to the customer: date, invoice, total and the part left on credit.</summary>
public sealed record CustomerPurchaseRow(Guid SaleId, string BusinessDate, string InvoiceNumber, long TotalMinor, long CreditMinor);

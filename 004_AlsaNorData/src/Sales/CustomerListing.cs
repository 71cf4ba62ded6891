namespace AlsaNor.Data.Sales;

/// <summary>
/// One customer as the picker and the directory list them: code, name, phone, the balance owed
/// (minor units; negative is credit in the customer's favour), the credit terms and the allergy note
/// (empty when none is recorded).
/// </summary>
public sealed record CustomerListing(
    Guid CustomerId,
    string CustomerCode,
    string FullName,
    string Phone,
    long BalanceMinor,
    bool IsCreditAllowed,
    long? CreditLimitMinor,
    string AllergiesNote = "");

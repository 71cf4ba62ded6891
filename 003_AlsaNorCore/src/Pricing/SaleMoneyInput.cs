namespace AlsaNor.Core.Pricing;

/// <summary>
/// Which money field of a sale is being built from staff input, so one boundary check and
/// one message serve every caller; clients validate
/// earlier for usability, never for safety.
/// </summary>
public enum SaleMoneyInput
{
    /// <summary>
    /// Only InvoiceDiscount has an explicit value; the later members count up from it, so inserting
    /// a member shifts every value after it.
    /// </summary>
    InvoiceDiscount = 0,

    LineDiscount,

    /// <summary>A committed computation's own tender amount — firing the boundary refusal here is an internal invariant breach, never a user error.</summary>
    TenderAmount,

    /// <summary>The pharmacist's keypad total at cash tender.</summary>
    AmountTendered,

    /// <summary>A receipt-taken debt collection: a decimal the cashier typed, normalised at the same field boundary as the discounts.</summary>
    DebtPayment,
}

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One Arabic-labelled row of the supplier ledger.
/// </summary>
/// <param name="KindAr">The kind of movement, in Arabic.</param>
/// <param name="BusinessDate">The working day.</param>
/// <param name="DocumentNumber">The voucher / receipt number.</param>
/// <param name="Detail">Description or the paying treasury.</param>
/// <param name="DebitText">The debit amount.</param>
/// <param name="CreditText">The credit amount.</param>
/// <param name="BalanceText">The running balance after this movement.</param>
/// <param name="IsReversal">True for a reversed voucher / receipt.</param>
public sealed record SupplierLedgerEntry(
    string KindAr,
    string BusinessDate,
    string DocumentNumber,
    string Detail,
    string DebitText,
    string CreditText,
    string BalanceText,
    bool IsReversal);

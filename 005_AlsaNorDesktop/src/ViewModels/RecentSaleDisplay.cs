using AlsaNor.Core;
using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One list row in display form — the Arabic time, the whole-dinar total and the state
/// word, computed here so the window's template does no conversion or formatting.
/// </summary>
public sealed record RecentSaleDisplay(RecentSaleRow Row)
{
    public Guid SaleId => Row.SaleId;

    public string InvoiceNumber => Row.InvoiceNumber;

    /// <summary>HH:mm then the business date.</summary>
    public string WhenAr
    {
        get
        {
            // The stored instant is UTC milliseconds; only the clock time is shifted to this
            // machine's zone, while the business date is shown as stored.
            var local = DateTimeOffset.FromUnixTimeMilliseconds(Row.SoldAtUtcMs).ToLocalTime();
            return local.ToString("HH:mm") + " · " + Row.BusinessDate;
        }
    }

    /// <summary>The sale total as whole Iraqi dinars — دينارًا كاملًا, never a fraction.</summary>
    public string TotalAr => MoneyText.FormatWholeDinars(Money.FromMilli(Row.TotalMinor)) + " د.ع";

    /// <summary>The state as the pharmacist reads it: مدفوعة / مستردّة / آجل / ملغاة.</summary>
    public string StateAr => Row switch
    {
        { Status: "Voided" } => "ملغاة",
        { RefundedMinor: > 0 } => "مستردّة",
        { CreditMinor: > 0 } => "آجل",
        _ => "مدفوعة",
    };

    /// <summary>
    /// Credit (دين) sales are not returned through this window's return; a voided sale is
    /// already undone — both render disabled with the reason.
    /// </summary>
    public bool CanBeReturned => Row is { Status: not "Voided", CreditMinor: 0 };

    /// <summary>
    /// The order matches CanBeReturned: voided wins over credit, and a returnable row gets an empty
    /// reason.
    /// </summary>
    public string CannotBeReturnedReasonAr => Row switch
    {
        { Status: "Voided" } => "الفاتورة ملغاة، فلا مرتجع عليها.",
        { CreditMinor: > 0 } =>
            "فاتورةٌ فيها بيعٌ بالأجل — والإرجاعُ عليها غيرُ مبنيٍّ في هذا الإصدار، ولا يفتحه تسديدُ الدَّين. راجع المالك.",
        _ => string.Empty,
    };
}

using AlsaNor.Data.Reports;
using AlsaNor.Printing.Receipts;
using AlsaNor.Core;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>One line of the purchase history list, pre-formatted (Arabic-Indic digits, no embedded LRM —
/// the surface that shows it places the ⁨⁩ isolation at the text edges where it needs it).</summary>
public sealed record CustomerPurchaseItem(CustomerPurchaseRow Row)
{
    /// <summary>
    /// Date and invoice text are shown exactly as the row supplies them.
    /// </summary>
    public string DateAr => Row.BusinessDate;
    public string InvoiceAr => Row.InvoiceNumber;
    /// <summary>
    /// Totals are stored in milli units and shown rounded to whole dinars with the currency suffix.
    /// </summary>
    public string TotalAr => MoneyText.FormatWholeDinars(Money.FromMilli(Row.TotalMinor)) + " د.ع";
    /// <summary>
    /// A zero or negative credit amount gives an empty string, so cash-only sales show no credit
    /// text.
    /// </summary>
    public string CreditAr => Row.CreditMinor <= 0
        ? string.Empty
        : "أجل " + MoneyText.FormatWholeDinars(Money.FromMilli(Row.CreditMinor)) + " د.ع";
}

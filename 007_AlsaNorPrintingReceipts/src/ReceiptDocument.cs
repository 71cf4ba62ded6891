/*
 * Gathers everything a receipt printout needs into one positional record: pharmacy header text,
 * invoice details, line items, money totals, payment data and footer text.
 */
using AlsaNor.Core;

namespace AlsaNor.Printing.Receipts;

/// <summary>
/// CustomerBalance is nullable, so a receipt can carry no balance; IsReprint defaults to false, so
/// callers may leave it out.
/// </summary>
public sealed record ReceiptDocument(
    string PharmacyNameArabic,
    string PharmacyAddressArabic,
    string PharmacyPhoneArabic,
    string InvoiceNumber,
    string DateText,
    IReadOnlyList<ReceiptLineItem> Items,
    Money Subtotal,
    Money Discount,
    Money RoundingAdjustment,
    Money Total,
    Money AmountPaid,
    Money ChangeGiven,
    string PaymentMethod,
    Money? CustomerBalance,
    string FooterThanksArabic,
    string FooterBrand,
    bool IsReprint = false);

using System.Globalization;

namespace AlsaNor.Core.Import;

/// <summary>
/// A line of a delivery note read off the printed page. Every text field is the printed characters,
/// untouched; the numbers are in whole dinars.
/// </summary>
public sealed record ScannedInvoiceLine(
    int LineNo,
    string RawItemText,
    string BrandText,
    string BatchNo,
    long Qty,
    long FreeQty,
    long UnitPriceDinars,
    long LineTotalDinars,
    string ExpiryRaw)
{
    /// <summary>
    /// Quantity times unit price equals the line total. A zero quantity closes vacuously and prices
    /// nothing, so it fails outright.
    /// </summary>
    public bool ArithmeticCloses => Qty > 0 && UnitPriceDinars >= 0 && Qty * UnitPriceDinars == LineTotalDinars;

    /// <summary>
    /// Expiry from a two-part value such as <c>12/2027</c> or <c>2027-12</c>: a first part of 31 or less is
    /// the month, otherwise the first part is the year. Succeeds only for a year from 2000 to 2200 and a
    /// month from 1 to 12.
    /// </summary>
    public bool TryExpiryDate(out int year, out int month)
    {
        year = month = 0;
        if (string.IsNullOrWhiteSpace(ExpiryRaw)) return false;
        // Day-month-year text like 01/12/2027 splits into three parts and is rejected, not read as
        // a month and year.
        var parts = ExpiryRaw.Split(['/', '-', '.'], StringSplitOptions.TrimEntries);
        if (parts.Length != 2) return false;
        // NumberStyles.None admits digits only, so signs, spaces inside a part and thousands
        // separators all fail the parse.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var a) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var b)) return false;
        (year, month) = a <= 31 ? (b, a) : (a, b);
        return year is >= 2000 and <= 2200 && month is >= 1 and <= 12;
    }
}

/// <summary>
/// A delivery note read off the printed page: supplier, number and date as printed, its lines and the
/// printed total where there is one.
/// </summary>
public sealed record ScannedInvoice(
    string SupplierText,
    string InvoiceNumber,
    string InvoiceDateRaw,
    IReadOnlyList<ScannedInvoiceLine> Lines,
    long? PrintedTotalDinars)
{
    /// <summary>
    /// This is rebuilt from the current record on each read and not stored.
    /// </summary>
    public ScannedInvoiceCheck Check => ScannedInvoiceCheck.Of(this);
}

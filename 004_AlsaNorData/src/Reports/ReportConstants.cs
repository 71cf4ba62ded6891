using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Data.Reports;

/// <summary>The date shape a report's window takes, kept in one place so every reader checks it the same way.</summary>
internal static class ReportDates
{
    /// <summary>The ONLY shape a business date accepts.</summary>
    internal const string IsoDateFormat = "yyyy-MM-dd";

    /// <summary>Reject a business date that is missing or not in the canonical <c>yyyy-MM-dd</c> form.</summary>
    internal static void Require(string businessDate, string parameterName)
    {
        // A null, empty or whitespace date fails here with the caller's parameter name, before the
        // format check.
        ArgumentException.ThrowIfNullOrWhiteSpace(businessDate, parameterName);
        // TryParseExact with the invariant culture accepts only the exact yyyy-MM-dd shape. Values
        // such as 2024-1-5 or 2024-02-30 are rejected here, before any query or day arithmetic
        // runs.
        if (!DateOnly.TryParseExact(businessDate, IsoDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw new ArgumentException(
                "A business date is 'yyyy-MM-dd' as BusinessCalendar.BusinessDate() writes it; got '" + businessDate + "'.", parameterName);
        }
    }
}

/// <summary>The printed mechanics shared by the financial reports, kept in one place so they cannot drift into different spellings
/// of the same frame.</summary>
internal static class ReportDocumentBlocks
{
    /// <summary>"د.ع" — the dinar marker printed after every money figure.</summary>
    internal const string Dinar = "د.ع";

    /// <summary>The pharmacy's name, address and phone above a report's title, followed by a spacer and a divider.</summary>
    internal static void AppendBranding(List<PrintedBlock> blocks, ReceiptBranding branding)
    {
        blocks.Add(new PrintedBlock.Text(branding.PharmacyNameArabic, PrintedTextRole.Header, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Text(branding.AddressArabic, PrintedTextRole.Detail, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Text(branding.PhoneArabic, PrintedTextRole.Detail, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Spacer(PrintedGap.Small));
        blocks.Add(new PrintedBlock.Divider());
    }

    /// <summary>A warning stamp printed when the period's ledger is not reliable; nothing is printed otherwise.</summary>
    internal static void AppendLedgerStamp(List<PrintedBlock> blocks, bool ledgerUnreliable)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        // When the ledger is reliable, nothing is added, so a caller can invoke this for every
        // report without a branch of its own.
        if (!ledgerUnreliable)
        {
            return;
        }

        blocks.Add(new PrintedBlock.Text("الفترة تحتوي عملية غير مزامَنة", PrintedTextRole.Header, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Text("أرقام السحابة غير مكتملة — راجع شاشة المزامنة", PrintedTextRole.Detail, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Divider());
    }

    /// <summary>The nine shift lines: eight money figures and the count of sales, in the till's order.</summary>
    internal static void AppendNine(List<PrintedBlock> blocks, ShiftTotals totals)
    {
        // The order of these lines is the till's order, so the printed shift report can be read
        // line for line against it.
        blocks.Add(MoneyLine("إجمالي المبيعات", totals.TotalSalesMinor));
        blocks.Add(MoneyLine("مبيعات نقدية", totals.CashSalesMinor));
        blocks.Add(MoneyLine("مبيعات بطاقة", totals.CardSalesMinor));
        blocks.Add(MoneyLine("مبيعات آجلة", totals.CreditSalesMinor));
        blocks.Add(MoneyLine("المرتجعات", totals.RefundsMinor));
        blocks.Add(MoneyLine("إيداعات", totals.PayInsMinor));
        blocks.Add(MoneyLine("سحوبات", totals.PayOutsMinor));
        blocks.Add(MoneyLine("تحصيل ديون", totals.CustomerPaymentsMinor));
        blocks.Add(new PrintedBlock.Text("عدد الفواتير: " + Count(totals.SalesCount), PrintedTextRole.Body, PrintedAlign.Start));
    }

    /// <summary>The document closes with a spacer, a divider and the footer brand.</summary>
    internal static void AppendFooter(List<PrintedBlock> blocks, ReceiptBranding branding)
    {
        blocks.Add(new PrintedBlock.Spacer(PrintedGap.Small));
        blocks.Add(new PrintedBlock.Divider());
        blocks.Add(new PrintedBlock.Text(branding.FooterBrand, PrintedTextRole.Detail, PrintedAlign.Center));
    }

    /// <summary>ONE money figure, printed in whole dinars.</summary>
    internal static PrintedBlock.Text MoneyLine(string label, long milli, PrintedTextRole role = PrintedTextRole.Body) =>
        Line(label, Dinars(milli) + " د.ع", role);

    /// <summary>
    /// Every labelled line is start-aligned with a ": " separator, so money lines and count lines
    /// share one layout.
    /// </summary>
    internal static PrintedBlock.Text Line(string label, string value, PrintedTextRole role = PrintedTextRole.Body) =>
        new(label + ": " + value, role, PrintedAlign.Start);

    /// <summary>Milli to the whole-dinar text the receipts print.</summary>
    internal static string Dinars(long milli) => MoneyText.FormatWholeDinars(Core.Money.FromMilli(milli));

    /// <summary>A COUNT of documents, rendered under the invariant culture.</summary>
    internal static string Count(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Refuse a report whose printed parts do not add up to the printed total beside them.</summary>
    /// <remarks>Every part is rounded to a whole dinar on its own, so exact stored amounts can still print figures that do not foot;
    /// the check is made on the printed figures, not on the stored sums.</remarks>
    internal static void AssertPrintedPartsReachThePrintedWhole(IReadOnlyList<Core.Money> parts, Core.Money whole, string reference)
    {
        ArgumentNullException.ThrowIfNull(parts);
        // The whole is passed as both the expected total and the final figure, and no other
        // adjustments are added, so the parts alone must reach it once each is rounded. For
        // example, parts of 1.4 and 1.4 dinars print as 1 and 1 beside a printed whole of 3, and
        // the report is refused.
        if (ReceiptArithmetic.PrintedFiguresAgree(parts, whole, Core.Money.Zero, Core.Money.Zero, whole))
        {
            return;
        }

        // The exception stops the whole report rather than printing figures that do not add up.
        throw new ArgumentException(
            $"Report '{reference}' prints {parts.Count} figure(s) that do not reach the total printed "
            + "beside them. Each is rounded to a whole dinar on its own, so exact stored amounts can still print numbers that do not add up; the report is not printed at all.",
            nameof(parts));
    }
}

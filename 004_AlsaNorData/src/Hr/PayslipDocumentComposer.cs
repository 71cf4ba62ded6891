using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Data.Hr;

/// <summary>
/// A payslip as a printed document an employee can receive.
///
/// <para>It reuses the sale receipt's branding (<c>SaleReceiptComposer.ReadBrandingAsync</c>)
/// and the report document blocks (<c>ReportDocumentBlocks</c>) for the header, the money
/// lines and the footer. The printed parts (base + additions − deductions) are checked to
/// reach the printed net.</para>
/// </summary>
public sealed class PayslipDocumentComposer
{
    private readonly IMainDbConnectionSource _connections;
    private readonly PayrollService _payroll;

    public PayslipDocumentComposer(IMainDbConnectionSource connections, PayrollService payroll)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(payroll);
        _connections = connections;
        _payroll = payroll;
    }

    /// <summary>
    /// Composes one payslip's printable document; <c>null</c> when the id is unknown.
    /// </summary>
    public async Task<PrintedDocument?> ComposeAsync(
        Guid payslipId,
        CancellationToken cancellationToken = default)
    {
        // A missing payslip yields null here rather than an UnknownPayslipException, so callers
        // must check the result before printing.
        PayslipDetail? detail = await _payroll.ReadDetailAsync(payslipId, cancellationToken).ConfigureAwait(false);
        if (detail is null)
        {
            return null;
        }
        // Branding is read only after the payslip is found, so an unknown id costs no second
        // database read.
        ReceiptBranding branding = await SaleReceiptComposer
            .ReadBrandingAsync(_connections, cancellationToken).ConfigureAwait(false);
        return Compose(detail, branding);
    }

    internal static PrintedDocument Compose(PayslipDetail slip, ReceiptBranding branding)
    {
        ArgumentNullException.ThrowIfNull(slip);
        ArgumentNullException.ThrowIfNull(branding);

        List<PrintedBlock> blocks = [];
        ReportDocumentBlocks.AppendBranding(blocks, branding);

        // The same title is used for the document name at the end, so a reversal is marked both in
        // the heading and in the printed document's name.
        blocks.Add(new PrintedBlock.Text(
            slip.IsReversal ? "كشف راتب معكوس" : "كشف راتب",
            PrintedTextRole.Heading, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Text(
            "الموظف: " + slip.EmployeeNameAr, PrintedTextRole.Heading, PrintedAlign.Center));
        blocks.Add(new PrintedBlock.Text(
            "المدّة: من " + slip.PeriodStart + " إلى " + slip.PeriodEnd,
            PrintedTextRole.Heading, PrintedAlign.Center));

        blocks.Add(new PrintedBlock.Divider());
        blocks.Add(ReportDocumentBlocks.MoneyLine("الأساسي", slip.BaseMinor, PrintedTextRole.Heading));

        // Each line prints its own amount as stored; its sign is carried only by the Arabic word,
        // not by the number.
        foreach (PayslipLine line in slip.Lines)
        {
            // Any kind other than the exact string "Deduction" prints as an addition.
            string sign = line.Kind == "Deduction" ? "خصم" : "إضافة";
            // The note is the label; a line without one falls back to its source kind.
            string label = line.NoteAr.Length == 0 ? SourceLabel(line.Source) : line.NoteAr;
            blocks.Add(ReportDocumentBlocks.MoneyLine(
                sign + " — " + label, line.AmountMinor, PrintedTextRole.Heading));
        }

        blocks.Add(new PrintedBlock.Divider());
        blocks.Add(ReportDocumentBlocks.MoneyLine("مجموع الخصومات", slip.DeductionsMinor, PrintedTextRole.Heading));
        blocks.Add(ReportDocumentBlocks.MoneyLine("مجموع الإضافات", slip.AdditionsMinor, PrintedTextRole.Heading));
        // The totals print as stored on the slip rather than being summed from the lines above.
        blocks.Add(ReportDocumentBlocks.MoneyLine("الصافي", slip.NetMinor, PrintedTextRole.Total));

        // Every printed part must add up to the printed net.
        ReportDocumentBlocks.AssertPrintedPartsReachThePrintedWhole(
            [
                Core.Money.FromMilli(slip.BaseMinor),
                Core.Money.FromMilli(slip.AdditionsMinor),
                Core.Money.FromMilli(-slip.DeductionsMinor),
            ],
            Core.Money.FromMilli(slip.NetMinor),
            "كشف " + slip.PeriodStart + ".." + slip.PeriodEnd);

        ReportDocumentBlocks.AppendFooter(blocks, branding);
        return new PrintedDocument(slip.IsReversal ? "كشف راتب معكوس" : "كشف راتب", blocks);
    }

    /// <summary>Arabic line labels for a line's source kind.</summary>
    private static string SourceLabel(string source) => source switch
    {
        "Discipline" => "عقوبة انضباط",
        "Advance" => "قسط سلفة",
        "Bonus" => "مكافأة",
        _ => "بند",
    };
}

using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;
using E = AlsaNor.Data.Reports.ReportDocumentBlocks;

namespace AlsaNor.Data.Reports;

/// <summary>
/// The printed day report: the branch's branding and ledger stamp, the day's nine totals, cost of goods,
/// gross profit and drawer variances, and a note while shifts of the day are still open.
/// </summary>
public sealed class DayReportDocumentComposer
{
    private readonly DayReportReader _reader;
    private readonly IMainDbConnectionSource _connections;
    private readonly LedgerStateReader _ledger;

    public DayReportDocumentComposer(DayReportReader reader, IMainDbConnectionSource connections, LedgerStateReader ledger)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(ledger);
        _reader = reader;
        _connections = connections;
        _ledger = ledger;
    }

    /// <summary>Composes the day report of <paramref name="businessDate"/> (yyyy-MM-dd) for printing.</summary>
    public async Task<PrintedDocument> ComposeAsync(string businessDate, CancellationToken cancellationToken = default)
    {
        DayReport day = await _reader.ReadAsync(businessDate, cancellationToken).ConfigureAwait(false);
        ReceiptBranding branding = await SaleReceiptComposer.ReadBrandingAsync(_connections, cancellationToken).ConfigureAwait(false);
        bool unreliable = await _ledger.IsUnreliableAsync(cancellationToken).ConfigureAwait(false);

        List<PrintedBlock> blocks = [];
        E.AppendBranding(blocks, branding);
        E.AppendLedgerStamp(blocks, unreliable);
        blocks.Add(new PrintedBlock.Text("تقرير اليوم: " + day.BusinessDate, PrintedTextRole.Body, PrintedAlign.Center));
        if (day.OpenSessionCount > 0)
        {
            blocks.Add(new PrintedBlock.Text(
                "ورديات ما زالت مفتوحة: " + E.Count(day.OpenSessionCount) + " — الأرقام غير نهائية",
                PrintedTextRole.Body,
                PrintedAlign.Center));
        }

        blocks.Add(new PrintedBlock.Divider());
        E.AppendNine(blocks, day.Totals);
        blocks.Add(new PrintedBlock.Divider());
        blocks.Add(E.MoneyLine("تكلفة البضاعة المباعة", day.CostOfGoodsMinor));
        blocks.Add(E.MoneyLine("الربح الإجمالي", day.GrossProfitMinor));
        blocks.Add(E.MoneyLine("إجمالي فروقات الأدراج", day.DrawerVarianceMinor));
        E.AppendFooter(blocks, branding);
        return new PrintedDocument("DAY-" + day.BusinessDate, blocks);
    }
}

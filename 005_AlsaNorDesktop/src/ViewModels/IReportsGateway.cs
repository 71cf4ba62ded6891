using AlsaNor.Data.Reports;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Every reading the Reports screen makes, and the prints built from them, so the
/// window never learns an SQL statement or a receipt's shape.</summary>
public interface IReportsGateway
{
    /// <summary>
    /// One business day's report; the date goes in as a string, the same form the range reads take.
    /// </summary>
    Task<DayReport> ReadDayAsync(string businessDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// The report for one cash session rather than a calendar day.
    /// </summary>
    Task<ShiftReport> ReadShiftAsync(Guid cashSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The cash book of one cash session: the money in and out that the shift's report totals.
    /// </summary>
    Task<CashBook> ReadCashBookAsync(Guid cashSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Paged: pageIndex picks the page and pageSize its length, over the business-date range given.
    /// </summary>
    Task<ReportPage<TopSellingItemRow>> ReadTopSellersAsync(string fromBusinessDate, string toBusinessDate,
        int pageIndex, int pageSize, CancellationToken cancellationToken = default);

    /// <summary>
    /// Profit per batch over the date range, paged like the top-sellers read.
    /// </summary>
    Task<ReportPage<BatchProfitRow>> ReadBatchProfitAsync(string fromBusinessDate, string toBusinessDate,
        int pageIndex, int pageSize, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stock discrepancies recorded between the two business dates.
    /// </summary>
    Task<StockDiscrepancyReport> ReadDiscrepanciesAsync(string fromBusinessDate, string toBusinessDate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The variances found by stock counts over the date range.
    /// </summary>
    Task<StockCountVarianceReport> ReadStockCountVarianceAsync(string fromBusinessDate, string toBusinessDate,
        CancellationToken cancellationToken = default);

    /// <summary>Theft watch SIGNALS — they point at what to look into; never ruled theft.</summary>
    Task<TheftWatchReport> ReadTheftSignalsAsync(string fromBusinessDate, string toBusinessDate,
        CancellationToken cancellationToken = default);

    /// <summary>Recompute ledger integrity, read-only.</summary>
    Task<IntegrityFindingsReport> ReadIntegrityAsync(int findingLimit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other reads, this range is in Unix milliseconds: from is inclusive, to is
    /// exclusive, so adjacent ranges never share an instant.
    /// </summary>
    Task<ControlledRegister> ReadControlledRegisterAsync(long fromUnixMsInclusive, long toUnixMsExclusive,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the printable day report; PrintAsync sends it to the printer.
    /// </summary>
    Task<PrintedDocument> ComposeDayAsync(string businessDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the printable shift report for the same cash session ReadShiftAsync reads.
    /// </summary>
    Task<PrintedDocument> ComposeShiftAsync(Guid cashSessionId, CancellationToken cancellationToken = default);

    /// <summary>Prints the composed document.</summary>
    Task PrintAsync(PrintedDocument document, CancellationToken cancellationToken = default);
}

/*
 * Gives the desktop view models one object for reading reports, composing day and shift documents
 * and printing them. Each member forwards its arguments unchanged to one of thirteen collaborators
 * supplied at construction and returns that collaborator's task without awaiting it. An exception
 * thrown synchronously by a collaborator therefore reaches the caller directly, and cancellation
 * behaves as the collaborator decides. The only state is the set of references held in read-only
 * fields. Printing needs a document first, so a caller gets one from ComposeDayAsync or
 * ComposeShiftAsync and then passes it to PrintAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Data.Reports;
using AlsaNor.Hardware.Printing;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The single desktop-side edge onto the reports boundary.
///
/// It does no computation and holds no numbers: every method forwards to its
/// <see cref="AlsaNor.Data"/> reader or document composer, so this is a passthrough
/// by construction. The view models reach reports through this seam rather than
/// holding a connection factory or a printer.
///
/// The composers and the hardware printer sit behind the same one boundary as the
/// readers.
/// </summary>
public sealed class ReportsGateway : IReportsGateway
{
    /// <summary>
    /// Set once in the constructor and never replaced, so all calls on one gateway share the same
    /// reader and composer instances.
    /// </summary>
    private readonly AlsaNor.Data.Reports.DayReportReader _days;
    private readonly ShiftTotalsReader _shifts;
    private readonly TopSellingItemsReader _topSellers;
    private readonly BatchProfitabilityReader _batchProfit;
    private readonly StockDiscrepancyReader _discrepancies;
    private readonly StockCountVarianceReader _countVariance;
    private readonly IntegrityFindingsReader _integrity;
    private readonly TheftSignalReader _theftSignals;
    private readonly DayReportDocumentComposer _dayDocuments;
    private readonly ShiftReportDocumentComposer _shiftDocuments;
    /// <summary>
    /// The only member that reaches hardware; every other field reads or composes data.
    /// </summary>
    private readonly IReceiptPrinter _printer;
    private readonly CashBookReader _cashBook;
    private readonly ControlledRegisterReader _controlledRegister;

    /// <summary>
    /// Every dependency is required. A gateway missing any one of them cannot be built, so no
    /// method needs its own null check on a field.
    /// </summary>
    public ReportsGateway(
        AlsaNor.Data.Reports.DayReportReader days,
        ShiftTotalsReader shifts,
        TopSellingItemsReader topSellers,
        BatchProfitabilityReader batchProfit,
        StockDiscrepancyReader discrepancies,
        StockCountVarianceReader countVariance,
        IntegrityFindingsReader integrity,
        TheftSignalReader theftSignals,
        DayReportDocumentComposer dayDocuments,
        ShiftReportDocumentComposer shiftDocuments,
        IReceiptPrinter printer,
        CashBookReader cashBook,
        ControlledRegisterReader controlledRegister)
    {
        // These two are checked and stored before the other eleven. If several arguments are null,
        // the exception names the first in this order, so with cashBook and days both null it
        // reports cashBook.
        ArgumentNullException.ThrowIfNull(cashBook);
        _cashBook = cashBook;
        ArgumentNullException.ThrowIfNull(controlledRegister);
        _controlledRegister = controlledRegister;
        // ThrowIfNull captures the argument expression, so the exception's parameter name matches
        // the constructor parameter that was null.
        ArgumentNullException.ThrowIfNull(days);
        ArgumentNullException.ThrowIfNull(shifts);
        ArgumentNullException.ThrowIfNull(topSellers);
        ArgumentNullException.ThrowIfNull(batchProfit);
        ArgumentNullException.ThrowIfNull(discrepancies);
        ArgumentNullException.ThrowIfNull(countVariance);
        ArgumentNullException.ThrowIfNull(integrity);
        ArgumentNullException.ThrowIfNull(theftSignals);
        ArgumentNullException.ThrowIfNull(dayDocuments);
        ArgumentNullException.ThrowIfNull(shiftDocuments);
        ArgumentNullException.ThrowIfNull(printer);
        _days = days;
        _shifts = shifts;
        _topSellers = topSellers;
        _batchProfit = batchProfit;
        _discrepancies = discrepancies;
        _countVariance = countVariance;
        _integrity = integrity;
        _theftSignals = theftSignals;
        _dayDocuments = dayDocuments;
        _shiftDocuments = shiftDocuments;
        _printer = printer;
    }

    /// <summary>
    /// The business date string is passed through unparsed, so its format is whatever the day
    /// reader accepts.
    /// </summary>
    public Task<DayReport> ReadDayAsync(string businessDate, CancellationToken cancellationToken = default) =>
        _days.ReadAsync(businessDate, cancellationToken);

    public Task<ShiftReport> ReadShiftAsync(Guid cashSessionId, CancellationToken cancellationToken = default) =>
        _shifts.ReadAsync(cashSessionId, cancellationToken);

    public Task<CashBook> ReadCashBookAsync(Guid cashSessionId, CancellationToken cancellationToken = default) =>
        _cashBook.ReadAsync(cashSessionId, cancellationToken);

    /// <summary>
    /// Page index and size are not range-checked here. A zero or negative value reaches the reader
    /// as given.
    /// </summary>
    public Task<ReportPage<TopSellingItemRow>> ReadTopSellersAsync(
        string fromBusinessDate, string toBusinessDate, int pageIndex, int pageSize,
        CancellationToken cancellationToken = default) =>
        _topSellers.ReadAsync(fromBusinessDate, toBusinessDate, pageIndex, pageSize, cancellationToken);

    public Task<ReportPage<BatchProfitRow>> ReadBatchProfitAsync(
        string fromBusinessDate, string toBusinessDate, int pageIndex, int pageSize,
        CancellationToken cancellationToken = default) =>
        _batchProfit.ReadAsync(fromBusinessDate, toBusinessDate, pageIndex, pageSize, cancellationToken);

    /// <summary>
    /// The two business dates are forwarded as given, and their order is not checked here.
    /// </summary>
    public Task<StockDiscrepancyReport> ReadDiscrepanciesAsync(
        string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default) =>
        _discrepancies.ReadAsync(fromBusinessDate, toBusinessDate, cancellationToken);

    public Task<StockCountVarianceReport> ReadStockCountVarianceAsync(
        string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default) =>
        _countVariance.ReadAsync(fromBusinessDate, toBusinessDate, cancellationToken);

    public Task<TheftWatchReport> ReadTheftSignalsAsync(
        string fromBusinessDate, string toBusinessDate, CancellationToken cancellationToken = default) =>
        _theftSignals.ReadAsync(fromBusinessDate, toBusinessDate, cancellationToken);

    /// <summary>
    /// The limit is forwarded as given, so how zero or a negative limit behaves depends on the
    /// integrity reader.
    /// </summary>
    public Task<IntegrityFindingsReport> ReadIntegrityAsync(
        int findingLimit, CancellationToken cancellationToken = default) =>
        _integrity.ReadAsync(findingLimit, cancellationToken);

    /// <summary>
    /// By the parameter names the range is half-open in Unix milliseconds. A day starting at 0
    /// would run to 86,400,000 exclusive, and the next day would start at 86,400,000, so a boundary
    /// entry is read only once.
    /// </summary>
    public Task<ControlledRegister> ReadControlledRegisterAsync(
        long fromUnixMsInclusive, long toUnixMsExclusive, CancellationToken cancellationToken = default) =>
        _controlledRegister.ReadAsync(fromUnixMsInclusive, toUnixMsExclusive, cancellationToken);

    /// <summary>
    /// The returned document is the value PrintAsync expects. Composing does not print.
    /// </summary>
    public Task<PrintedDocument> ComposeDayAsync(string businessDate, CancellationToken cancellationToken = default) =>
        _dayDocuments.ComposeAsync(businessDate, cancellationToken);

    public Task<PrintedDocument> ComposeShiftAsync(Guid cashSessionId, CancellationToken cancellationToken = default) =>
        _shiftDocuments.ComposeAsync(cashSessionId, cancellationToken);

    /// <summary>
    /// The document goes to the printer as received, with no check or change here, so a null
    /// document is handled by the printer.
    /// </summary>
    public Task PrintAsync(PrintedDocument document, CancellationToken cancellationToken = default) =>
        _printer.PrintAsync(document, cancellationToken);
}

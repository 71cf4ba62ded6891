/*
 * Serves the till's cash-drawer operations by forwarding each call unchanged to one of two
 * collaborators held for the object's lifetime. Finding, opening, peeking, closing, handing over,
 * clearing a submitted count and marking the Z report printed go to the session store, while shift
 * report composition goes to the document composer. The gateway keeps no state of its own beyond
 * these two references, so all persistence and rules live behind them.
 */
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Adapts <see cref="CashSessionStore"/> + <see cref="ShiftReportDocumentComposer"/> to the
/// till's seam.
/// </summary>
public sealed class CashSessionGateway : ICashSessionGateway
{
    private readonly CashSessionStore _sessions;
    private readonly ShiftReportDocumentComposer _shiftDocuments;

    public CashSessionGateway(CashSessionStore sessions, ShiftReportDocumentComposer shiftDocuments)
    {
        // Both checks run before either field is set, so a constructed gateway never holds a null
        // collaborator and every later forward can dereference it directly.
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(shiftDocuments);
        _sessions = sessions;
        _shiftDocuments = shiftDocuments;
    }

    public Task<Guid?> FindOpenAsync(Guid appUserId, CancellationToken cancellationToken = default) =>
        _sessions.FindOpenAsync(appUserId, cancellationToken);

    /// <summary>
    /// The opening float is handed through with no range or sign check at this layer.
    /// </summary>
    public Task<OpenedCashSession> OpenAsync(Guid appUserId, long openingFloatMinor,
        CancellationToken cancellationToken = default) => _sessions.OpenAsync(appUserId, openingFloatMinor, cancellationToken);

    public Task<CashSessionSnapshot> PeekAsync(Guid cashSessionId, CancellationToken cancellationToken = default) =>
        _sessions.PeekAsync(cashSessionId, cancellationToken);

    /// <summary>
    /// An omitted approver arrives as null and is passed on as null; the arguments are forwarded in
    /// the same order they were received.
    /// </summary>
    public Task<ClosedCashSession> CloseAsync(Guid cashSessionId, Guid appUserId, long countedCashMinor,
        string varianceReason, Guid? approvedByAppUserId = default, CancellationToken cancellationToken = default) =>
        _sessions.CloseAsync(cashSessionId, appUserId, countedCashMinor, varianceReason, approvedByAppUserId, cancellationToken);

    public Task<CashDrawerHandover> HandoverAsync(Guid fromCashSessionId, Guid fromAppUserId, Guid toAppUserId,
        long countedCashMinor, string varianceReason, Guid? approvedByAppUserId = default,
        CancellationToken cancellationToken = default) => _sessions.HandoverAsync(fromCashSessionId, fromAppUserId,
            toAppUserId, countedCashMinor, varianceReason, approvedByAppUserId, cancellationToken);

    public Task ClearSubmittedCountAsync(Guid cashSessionId, Guid actingAppUserId, Guid? approvedByAppUserId = default,
        CancellationToken cancellationToken = default) =>
        _sessions.ClearSubmittedCountAsync(cashSessionId, actingAppUserId, approvedByAppUserId, cancellationToken);

    /// <summary>
    /// The only member that reaches the composer rather than the session store.
    /// </summary>
    public Task<PrintedDocument> ComposeShiftReportAsync(Guid cashSessionId,
        CancellationToken cancellationToken = default) => _shiftDocuments.ComposeAsync(cashSessionId, cancellationToken);

    /// <summary>
    /// Nothing here ties this call to a prior ComposeShiftReportAsync, so the caller decides the
    /// order of composing, printing and marking.
    /// </summary>
    public Task MarkZReportPrintedAsync(Guid cashSessionId, CancellationToken cancellationToken = default) =>
        _sessions.MarkZReportPrintedAsync(cashSessionId, cancellationToken);
}

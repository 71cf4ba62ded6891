using AlsaNor.Printing.Receipts;

namespace AlsaNor.Hardware.Printing;

/// <summary>
/// One receipt to print for a sale, and whether the cash drawer opens with it.
/// </summary>
public sealed record PrintJob(
    Guid JobId,
    Guid SaleId,
    Guid RequestedByAppUserId,
    ReceiptDocument Document,
    bool KickDrawer = false);

/// <summary>A job that did not print: which one, when (Unix ms, UTC) and why.</summary>
public sealed record PrintFailure(Guid JobId, Guid SaleId, long FailedAtUnixMs, string Message);

/// <summary>
/// Receipts printed in the background, so a finished sale never waits on paper.
/// </summary>
public interface IPrintQueue
{
    ValueTask EnqueueAsync(PrintJob job, CancellationToken cancellationToken = default);

    /// <summary>Waits, at most <paramref name="budget"/>, for every queued job to be printed or to fail.</summary>
    Task DrainAsync(TimeSpan budget, CancellationToken cancellationToken = default);

    /// <summary>The latest jobs that failed, oldest first.</summary>
    IReadOnlyList<PrintFailure> RecentFailures { get; }

    /// <summary>Raised on the queue's worker for each job that failed.</summary>
    event EventHandler<PrintFailure>? Failed;
}

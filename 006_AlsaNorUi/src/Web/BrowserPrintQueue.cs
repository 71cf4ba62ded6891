using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Hardware.Printing;

namespace AlsaNor.Ui.Web;

/// <summary>
/// <see cref="IPrintQueue"/> for the browser host.
///
/// <para>There is no retry budget to manage, because the printer has no state
/// that could be wedged: enqueueing and draining are the same act.</para>
/// </summary>
public sealed class BrowserPrintQueue : IPrintQueue
{
    private readonly IReceiptPrinter _printer;

    public BrowserPrintQueue(IReceiptPrinter printer)
    {
        _printer = printer;
        // Failures are never recorded, so this list always stays empty.
        RecentFailures = System.Array.Empty<PrintFailure>();
    }

    public IReadOnlyList<PrintFailure> RecentFailures { get; }

#pragma warning disable CS0067
    /// <summary>
    /// Declared for the interface but never raised.
    /// </summary>
    public event System.EventHandler<PrintFailure>? Failed;
#pragma warning restore CS0067

    public async ValueTask EnqueueAsync(PrintJob job, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(job);

        // The job prints at once; an exception from the printer goes straight back to the caller
        // instead of being queued.
        await _printer
            .PrintAsync(job.Document, cancellationToken)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Nothing is ever left waiting, so draining has no work and ignores the budget.
    /// </summary>
    public Task DrainAsync(System.TimeSpan budget, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

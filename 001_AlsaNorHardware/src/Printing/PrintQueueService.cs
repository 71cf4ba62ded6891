using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;

namespace AlsaNor.Hardware.Printing;

/// <summary>
/// The print queue: jobs are printed one after another on a background worker the host starts; a job that fails is
/// logged, kept in <see cref="RecentFailures"/> and reported through <see cref="Failed"/>, and the next job goes on.
/// </summary>
public sealed class PrintQueueService : IPrintQueue, IHostedService, IDisposable
{
    /// <summary>How many failures <see cref="RecentFailures"/> keeps.</summary>
    private const int RecentFailureLimit = 20;

    private readonly IReceiptPrinter _printer;
    private readonly PrinterOptions _options;
    private readonly IClock _clock;
    private readonly ILogger<PrintQueueService> _logger;
    private readonly Channel<PrintJob> _jobs = Channel.CreateUnbounded<PrintJob>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Lock _gate = new();
    private readonly List<PrintFailure> _failures = [];
    private readonly CancellationTokenSource _stopping = new();
    private Task? _worker;

    // Jobs enqueued and not yet printed or failed.
    private int _pending;

    public PrintQueueService(IReceiptPrinter printer, PrinterOptions options, IClock clock, ILogger<PrintQueueService> logger)
    {
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _printer = printer;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    public event EventHandler<PrintFailure>? Failed;

    public IReadOnlyList<PrintFailure> RecentFailures
    {
        get
        {
            using (_gate.EnterScope())
            {
                return [.. _failures];
            }
        }
    }

    public async ValueTask EnqueueAsync(PrintJob job, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);

        Interlocked.Increment(ref _pending);
        try
        {
            await _jobs.Writer.WriteAsync(job, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Interlocked.Decrement(ref _pending);
            throw;
        }
    }

    public async Task DrainAsync(TimeSpan budget, CancellationToken cancellationToken = default)
    {
        var clock = Stopwatch.StartNew();
        while (Volatile.Read(ref _pending) > 0 && clock.Elapsed < budget)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(20), cancellationToken).ConfigureAwait(false);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _worker = Task.Run(() => RunAsync(_stopping.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>Takes no new jobs and waits for the queued ones until the host gives up, then abandons the rest.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _jobs.Writer.TryComplete();
        if (_worker is null)
        {
            return;
        }

        try
        {
            await _worker.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await _stopping.CancelAsync().ConfigureAwait(false);
        }
    }

    private int _disposed;

    public void Dispose()
    {
        // The one instance is handed out as itself, as IPrintQueue and as the hosted service, so the container
        // disposes it once for each.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stopping.Cancel();
        _stopping.Dispose();
    }

    private async Task RunAsync(CancellationToken stopping)
    {
        try
        {
            await foreach (var job in _jobs.Reader.ReadAllAsync(stopping).ConfigureAwait(false))
            {
                try
                {
                    await _printer.PrintAsync(job.Document, stopping).ConfigureAwait(false);
                    if (job.KickDrawer)
                    {
                        await _printer.OpenCashDrawerAsync(_options.DrawerPin, stopping).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (!stopping.IsCancellationRequested)
                {
                    Fail(job, ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // The host stopped with jobs still queued; they are not printed.
        }
    }

    private void Fail(PrintJob job, Exception ex)
    {
        var failure = new PrintFailure(job.JobId, job.SaleId, _clock.UnixMillisecondsUtc(), ex.Message);
        using (_gate.EnterScope())
        {
            _failures.Add(failure);
            if (_failures.Count > RecentFailureLimit)
            {
                _failures.RemoveAt(0);
            }
        }

        _logger.LogError(ex, "Receipt for sale {SaleId} (job {JobId}) did not print", job.SaleId, job.JobId);
        Failed?.Invoke(this, failure);
    }
}

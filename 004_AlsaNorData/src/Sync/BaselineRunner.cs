using Microsoft.Extensions.Logging;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Runs the baseline upload when one is owed: the gate says <c>awaiting_baseline</c> (the enrolment asked for
/// one) or the cloud sent <c>force_baseline</c>. A completed upload takes the gate the server answers with, which
/// reopens the push.
/// </summary>
public sealed class BaselineRunner : IBaselineRunner
{
    private readonly IBaselineUploader _uploader;
    private readonly IMainDbConnectionSource _reads;
    private readonly ISyncGateWriter _gateWriter;
    private readonly ILogger<BaselineRunner> _log;
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly SemaphoreSlim _one = new(1, 1);
    private int _requested;

    public BaselineRunner(IBaselineUploader uploader, IMainDbConnectionSource reads, ISyncGateWriter gateWriter, ILogger<BaselineRunner> log)
    {
        ArgumentNullException.ThrowIfNull(uploader);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(gateWriter);
        ArgumentNullException.ThrowIfNull(log);
        _uploader = uploader;
        _reads = reads;
        _gateWriter = gateWriter;
        _log = log;
    }

    /// <inheritdoc />
    public bool IsRequested => Volatile.Read(ref _requested) == 1;

    /// <inheritdoc />
    public void Request() => Volatile.Write(ref _requested, 1);

    /// <inheritdoc />
    public void Signal()
    {
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already signalled.
        }
    }

    /// <inheritdoc />
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) => _signal.WaitAsync(timeout, cancellationToken);

    /// <inheritdoc />
    public async Task<BaselineRunResult> RunOnceAsync(CancellationToken cancellationToken)
    {
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? gate = await OutboxFlusher.ReadGateStateAsync(_reads, cancellationToken).ConfigureAwait(false);
            bool owed = string.Equals(gate, "awaiting_baseline", StringComparison.Ordinal);
            if (!owed && !IsRequested)
            {
                return new BaselineRunResult(BaselineOutcome.NotRequested, string.Empty, 0, 0, 0, null);
            }

            BaselineRunResult result = await _uploader.UploadAsync(cancellationToken).ConfigureAwait(false);
            if (result.Outcome != BaselineOutcome.Completed)
            {
                _log.LogWarning("sync.baseline: the upload did not complete ({Code}); it is tried again later.", result.Failure?.Code);
                return result;
            }

            Volatile.Write(ref _requested, 0);
            string answered = _uploader.LastGate?.State ?? "normal";
            if (owed && SyncGateWriter.IsKnownGateState(answered) && answered != gate)
            {
                await _gateWriter.ApplyAsync(answered, string.Empty, cancellationToken).ConfigureAwait(false);
            }

            return result;
        }
        finally
        {
            _one.Release();
        }
    }
}

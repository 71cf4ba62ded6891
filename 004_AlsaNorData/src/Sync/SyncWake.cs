namespace AlsaNor.Data.Sync;

/// <summary>
/// The edge-triggered wake the write gate signals after a commit that queued outbox rows, and the sync loop
/// waits on between turns.
/// </summary>
public sealed class SyncWake : ISyncWake
{
    private readonly SemaphoreSlim _edge = new(0, 1);
    private int _pending;

    /// <inheritdoc />
    public void Signal()
    {
        if (Interlocked.Exchange(ref _pending, 1) == 0)
        {
            try
            {
                _edge.Release();
            }
            catch (SemaphoreFullException)
            {
                // Already released for this edge.
            }
        }
    }

    /// <inheritdoc />
    public void Consume()
    {
        Interlocked.Exchange(ref _pending, 0);
        while (_edge.Wait(0))
        {
        }
    }

    /// <inheritdoc />
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _pending) == 1)
        {
            return true;
        }

        return await _edge.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }
}

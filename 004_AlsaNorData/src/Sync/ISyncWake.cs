namespace AlsaNor.Data.Sync;

/// <summary>
/// One-shot, edge-triggered wake between the capture and cloud ends.
/// Signal() sets a pending bit and releases a blocked waiter at most once per edge.
/// Consume() MUST run only AFTER committed work is fully observed and before the next cycle's
/// sleep: a signal that lands mid-apply is then still pending and the very next sleep runs.
/// </summary>
public interface ISyncWake
{
    void Signal();
    void Consume();
    Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

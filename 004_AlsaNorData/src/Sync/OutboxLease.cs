namespace AlsaNor.Data.Sync;

/// <summary>
///     A batch that has been leased: the wire id, the BatchId, the outbox rows they were allocated to,
///     and whether the wire id was newly minted for this lease.
/// </summary>
public sealed record OutboxLease(
    OutboxBatchPlan Plan,
    Guid BatchId,
    string WireBatchId,
    bool Minted);

namespace AlsaNor.Data.Sync;

/// <summary>
/// Startup crash recovery. A process killed between Batching and Acked can
/// leave outbox_batch stuck in flight forever and summary counters
/// overcounted with phantom active batches; this export turns busy into
/// pending and resets the counters. Safe to run repeatedly.
/// </summary>
public sealed record InFlightRecoveryOutcome(
    int StaleRows,
    int BatchesResolved,
    int RowsReturnedToPending,
    bool WasOnline);

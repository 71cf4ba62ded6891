using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>Outcome of one baseline run.</summary>
/// <param name="Outcome">Terminal state.</param>
/// <param name="SessionId">The session id this run ended on.</param>
/// <param name="ChunksUploaded">Chunks this run uploaded.</param>
/// <param name="ChunksSkipped">Chunks skipped by this run.</param>
/// <param name="RowsIngested">Rows ingested by the run.</param>
/// <param name="Failure">The failure detail, if any.</param>
public sealed record BaselineRunResult(
    BaselineOutcome Outcome,
    string SessionId,
    int ChunksUploaded,
    int ChunksSkipped,
    long RowsIngested,
    SyncFailure? Failure);

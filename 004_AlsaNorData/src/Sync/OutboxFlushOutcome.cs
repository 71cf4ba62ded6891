namespace AlsaNor.Data.Sync;

using System;
using System.Collections.Generic;
using AlsaNor.Core.Sync.Wire;

/// <summary>
/// Aggregate result of one outbox flush attempt. Idle means no work or offline; the
/// other counters describe server-reported conflicts that WILL resurface from new
/// outbound rows after the next pull.
/// </summary>
public sealed record OutboxFlushOutcome(
    bool Attempted,
    SyncFailure? Failure,
    IReadOnlyList<ChainResult> ChainBreaks,
    bool PullRecommended,
    // Mutations THIS flush's server call set
    // aside as poison (APPLY/MZ_REVOKED - re-sending would only fail
    // identically forever), with a bounded operator-facing detail sample
    // for the health reporter. Distinct from NotUploaded (which counts
    // every time a set-aside row is later seen waiting, not once).
    IReadOnlyList<QuarantineNotice> Quarantines)
{
    /// <summary>
    /// Shared singleton for the no-work or offline case: nothing attempted, no failure, no pull
    /// suggested, and empty lists, so callers can test Attempted or iterate ChainBreaks and
    /// Quarantines without null checks.
    /// </summary>
    public static OutboxFlushOutcome Idle { get; } = new OutboxFlushOutcome(
        false,
        null,
        Array.Empty<ChainResult>(),
        false,
        Array.Empty<QuarantineNotice>());
}


/*
 * Holds the result of a recovery run as one immutable value: outcome, messages, actions, counts,
 * blocked tables and any failure.
 */
namespace AlsaNor.Data.Sync;

/// <summary>
/// As a positional record, equality compares every member, but the two lists compare by reference,
/// not by contents.
/// </summary>
public sealed record RecoveryResult(
    RecoveryOutcome Outcome,
    string MessageAr,
    IReadOnlyList<string> ActionsAr,
    string? RestoreSessionId,
    int ChunksApplied,
    int EventsImported,
    int EventsAlreadyHeld,
    int EventsRecordedWithoutProjection,
    int UnsentEvents,
    int QuarantinedMoneyEvents,
    IReadOnlyList<string> WriteBlockedTables,
    SyncFailure? Failure);

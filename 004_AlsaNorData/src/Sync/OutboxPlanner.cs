namespace AlsaNor.Data.Sync;

/// <summary>
/// One persisted outbox row, flattened to the exact members the wire
/// <c>ChangeEvent</c> envelope needs. Kept a plain record (not the persistence
/// model) so the planner stays a pure, unit-testable function.
/// </summary>
public sealed record OutboxRowSnapshot(
    long Sequence,
    Guid MessageId,
    string TxnId,
    Guid ChainDeviceId,
    long DeviceSeq,
    string IdempotencyKey,
    string Hlc,
    long OccurredAtUtc,
    string EntityType,
    Guid EntityId,
    string Operation,
    string LedgerClass,
    int SchemaVersion,
    string RowHash,
    string PrevHash,
    string PayloadJson,
    IReadOnlyList<string> DependsOn,
    int PartNo,
    int PartCount,
    Guid? BatchId,
    int AttemptCount,
    Guid DbInstanceId = default,
    Guid ActorUserId = default,
    // Hash-shape era the outbox row was authored under. Default 1 preserves
    // prior behaviour for any caller constructing without it.
    int RowHashVer = 1);

/// <summary>
/// A transaction-group's rows after the optional split, together with the group
/// invariants the drain checks before it begins a grant.
/// </summary>
public sealed record OutboxGroupSnapshot(
    string TxnId,
    long FirstDeviceSeq,
    long FirstSequence,
    string LedgerClass,
    long PayloadBytes,
    IReadOnlyList<OutboxRowSnapshot> Rows);

/// <summary>
/// The planner's product: the leading contiguous run of complete committed
/// groups that together fit the negotiated post caps, in device order. Empty
/// when the head transaction-group neither fits caps nor is an oversize
/// lone-split target that can make progress on its own.
/// </summary>
public sealed record OutboxBatchPlan(
    IReadOnlyList<OutboxGroupSnapshot> Groups,
    int EventCount,
    long PayloadBytes)
{
    /// <summary>Nothing was selectable (head not yet eligible, empty queue, or blocked).</summary>
    public static OutboxBatchPlan Empty { get; } = new(Array.Empty<OutboxGroupSnapshot>(), 0, 0);

    /// <summary>
    /// Emptiness is judged by Groups alone, so a plan built with no groups reads as empty even if
    /// nonzero EventCount or PayloadBytes were passed in, and one with groups never does. Empty
    /// itself has zero groups, events and bytes, so it always reports true. Because records compare
    /// by value and Groups holds a list reference, test IsEmpty rather than comparing a plan
    /// against Empty.
    /// </summary>
    public bool IsEmpty => Groups.Count == 0;
}

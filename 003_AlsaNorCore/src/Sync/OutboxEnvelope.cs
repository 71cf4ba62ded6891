using System.Diagnostics.CodeAnalysis;

namespace AlsaNor.Core.Sync;

/// <summary>
/// One entry of the outbox — the CONTRACT_Sync §2 change envelope without its per-log <c>seq</c>,
/// which is owned by <see cref="OutboxHashChain"/>.
///
/// <c>occurred_at_utc</c> is NOT the HLC: it materializes only in a payload where the entity has a
/// domain datetime, so it travels inside PayloadJson rather than as an envelope column.
///
/// Id is given explicitly and is never generated when the envelope is built. The server inserts the
/// event with its <c>event_id</c> EQUAL to the client's <c>id</c> (STORAGE_SERVER_POSTGRES), so
/// minting a second identifier at build time would mean the client names a row one way and the
/// server names it another — and the queue entry could never be marked sent.
/// </summary>
public sealed record OutboxEnvelope
{
    /// <summary>
    /// Callers supply this; it becomes the server's event_id, so the outbox row and the server row
    /// share one name.
    /// </summary>
    public required Guid Id { get; init; }

    public required string EntityType { get; init; }

    public required Guid EntityId { get; init; }

    public required OutboxOperation Operation { get; init; }

    public required string PayloadJson { get; init; }

    public required Guid DeviceId { get; init; }

    public required Guid DbInstanceId { get; init; }

    /// <summary>
    /// Hashed in both preimages; a changed value on an already-chained row breaks verification from
    /// that row on.
    /// </summary>
    public required long DeviceSeq { get; init; }

    public required Guid TxnId { get; init; }

    /// <summary>
    /// Hashed in v1 only; v2 leaves both HLC fields and the DbInstanceId out of its preimage.
    /// </summary>
    public required long HlcPhysicalMs { get; init; }

    public required int HlcLogical { get; init; }
}

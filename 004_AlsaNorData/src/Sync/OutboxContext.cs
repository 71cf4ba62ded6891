namespace AlsaNor.Data.Sync;

using System;

/// <summary>
/// Per-operation ids/timestamps a caller reserves up front (via
/// <see cref="ISyncMetadataRepository.ReserveTxnIdAsync"/> and
/// <c>DateTimeOffset.UtcNow</c>) and threads to the enqueue call.
/// </summary>
public sealed record OutboxContext(
    Guid DeviceId,
    string DeviceWireId,
    Guid BranchId,
    Guid DbInstanceId,
    Guid TxnId,
    long NowUtcMs,
    // 5E: the session user responsible for this change. Carried over the
    // wire as SyncMutation.ActorUserId so an admin device applies it under
    // the user's catalog (which can gate business-day backdating) instead
    // of the admin's own. Empty for setup bootstrap and device-only events.
    Guid ActorUserId = default)
{
    /// <summary>
    /// Returns this context with <see cref="ActorUserId"/> set when the
    /// caller did not supply it directly (the common case at send sites,
    /// which build the context as an inline argument). Lets the audit
    /// stamp on receive (<see cref="AuditRowFactory"/>) always see who
    /// made the change, without every call site plumbing the id by hand.
    /// A context that already carries an actor is returned unchanged.
    /// </summary>
    public OutboxContext WithActor(Guid actorUserId)
        => ActorUserId == Guid.Empty && actorUserId != Guid.Empty
            ? this with { ActorUserId = actorUserId }
            : this;
}

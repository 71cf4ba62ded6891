using AlsaNor.Core.Sync;

namespace AlsaNor.Data.Sync;

/// <summary>
/// One change a write hands to <see cref="OutboxWriter.AppendAsync"/>: the event's id, the entity it changes,
/// the operation, its ledger lane (<c>master</c>, <c>money</c> …), the parent it belongs to, the canonical
/// JSON payload, the events it depends on, and its priority.
/// </summary>
public sealed record OutboxRow(
    Guid Id,
    string EntityType,
    Guid EntityId,
    OutboxOperation Operation,
    string LedgerClass,
    string ParentType,
    Guid ParentId,
    string PayloadJson,
    IReadOnlyList<Guid> DependsOn,
    int Priority);

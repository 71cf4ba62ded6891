namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// One self-describing part of a transaction (Core/SYNC_DESIGN.md §4.1 §5).
/// A transaction may be split into PARTS sharing one <c>txn_id</c>; each
/// part carries its number and the part count. Each part repeats the group
/// metadata so a part (and a replayed part) is fully self-describing.
/// </summary>
public sealed record PushGroup(
    string TxnId,
    bool GroupComplete,
    int Part,
    int PartCount,
    string LedgerClass,
    IReadOnlyList<string> DependsOn,
    IReadOnlyList<PushEvent> Events);

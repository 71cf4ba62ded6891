namespace AlsaNor.Core.Sync;

/// <summary>
/// The write the outbox row replays at the server (Dictionary.md §L.4). The helper's '<c>op</c>' string, named once: three parties typed
/// this vocabulary independently (the desktop outbox constant, the HR helper's '<c>op: "INSERT"</c>',
/// the wire key '<c>op</c>') and a divergence would have surfaced only at the server's unknown-op refusal, for the
/// WHOLE group. INSERT upserts its key; UPDATE touches exactly the recorded columns so a row obsoleted
/// before its replay no-ops at the server instead of resurrecting a concurrent change. DELETE is retired:
/// no path issues one.
/// </summary>
public enum OutboxOperation
{
    /// <summary>
    /// The values start at 1, so a default of 0 names no operation. Delete stays defined even
    /// though no path issues one.
    /// </summary>
    Insert = 1,
    Update = 2,
    Delete = 3,

    /// <summary>
    /// Server-authored ledger event (Design-Corpus/Design.md §8.7) — the desktop outbox naming the write edge-side, not a
    /// SQLite operation. The ONE op that writes a LEDGER table.
    /// </summary>
    Event = 4,
}

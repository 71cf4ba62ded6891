// The acknowledgement gate and the acked-row retention rule (CONTRACT_Sync §5), named once.
namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// The acknowledgement gate and the acked-row retention rule — CONTRACT_Sync §5.
/// Only a positive server_seq is an acknowledgement.
/// </summary>
public static class AckRules
{
    /// <summary>7 days.</summary>
    public const long AckedRetentionMs = 604_800_000;

    /// <summary>
    /// May a changelog row be stamped synced with its server_seq, and may a returned event body
    /// be applied as authoritative?
    /// </summary>
    public static bool MayAck(long serverSeq) => serverSeq > 0;

    /// <summary>
    /// The same rule applied to a per-result row out of a batch or pull response — Pascal's
    /// FilterAckableResults and HandlePush:840 each do `if AckSeq <= 0 then Continue`.
    ///
    /// Named, not inlined, so that every call site applies the one rule. A null result throws
    /// rather than being read as <c>0</c>.
    /// </summary>
    public static bool MayAck(EventResult result)
    {
        // Throwing here keeps a missing result from being read as server_seq 0.
        ArgumentNullException.ThrowIfNull(result);
        // Zero and negative seqs are both non-acks, matching Pascal's AckSeq <= 0 skip.
        return MayAck(result.ServerSeq);
    }

    /// <summary>Whether an already-acked row may be deleted by the buffer sweep (7-day retention).</summary>
    public static bool MayDelete(long serverSeq, long ackedAtUnixMs, long nowUnixMs) =>
        MayAck(serverSeq) && ackedAtUnixMs < nowUnixMs - AckedRetentionMs;
}

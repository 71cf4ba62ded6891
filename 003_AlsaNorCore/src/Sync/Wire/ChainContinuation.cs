using System.Collections.Generic;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Chain inheritance mapping entry per protocol v2.0 §4.2.
/// Tells the pull client where each predecessor device's contiguous
/// device_seq range begins and ends.
/// </summary>
public sealed record InheritedChain(
    string ChainDeviceId,
    long LastContiguousDeviceSeq,
    string LastRowHash);

/// <summary>
/// Chain continuation link per protocol v2.0 §4.2.
/// Present only on the first batch of a new chain (continue=true).
/// Points back to the predecessor chain.
/// </summary>
public sealed record ChainContinuation(
    string ChainDeviceId,
    long DeviceSeqStart,
    string PrevHash,
    IReadOnlyList<InheritedChain> InheritsFrom);

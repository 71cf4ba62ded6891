/*
 * Immutable positional record for a push reply, carrying BatchId, server sequence values, a
 * cursor, server timing, per-chain and per-group results and a pull hint.
 */
using System.Collections.Generic;

namespace AlsaNor.Core.Sync.Wire;

public sealed record PushResponse(
    string BatchId,
    long ServerSeq,
    long SafeSeq,
    string Cursor,
    long ServerTimeUnixMs,
    long MeasuredOffsetMs,
    IReadOnlyList<ChainResult> ChainResults,
    IReadOnlyList<GroupResult> Results,
    bool PullRecommended);

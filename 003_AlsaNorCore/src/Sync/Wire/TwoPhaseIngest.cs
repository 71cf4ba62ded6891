using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;

namespace AlsaNor.Core.Sync.Wire;

// ---- GROUP / CHAIN RESULTS ----
public sealed record EventResult(string EventId, GroupStatus Status, long ServerSeq, long? ServerRowVersion, long? ServerUpdatedAtUtc, string? ServerValueJson, string? Warning = null);
/// <summary>
/// Outcome for one transaction id: a group-level status and a list of per-event results, while the
/// reason, missing, parts, retry-after and server sequence range members are nullable.
/// </summary>
public sealed record GroupResult(string TxnId, GroupStatus Status, IReadOnlyList<EventResult> Events, string? ReasonCode,
                                 IReadOnlyList<string>? Missing, IReadOnlyList<int>? PartsReceived, int? RetryAfterS,
                                 long? ServerSeqFrom, long? ServerSeqTo);
/// <summary>
/// Status here is a plain string rather than a GroupStatus. HashVerified defaults to false, so a
/// result built without it reports the hash as not verified.
/// </summary>
public sealed record ChainResult(string ChainDeviceId, string Status, long LastContiguousDeviceSeq,
                                 string? ExpectedPrevHash, string? Got, long? GapFrom, long? GapTo, bool HashVerified = false);

// ---- RESTORE ----
public sealed record OpenRestoreRequest(string DeviceId, long? AsOfServerSeq, long IncludeEventsFromSeq);

using System.Text.Json.Serialization;

namespace AlsaNor.Core.Sync.Wire;

// §7.4 Vendor Server ⇒ ADC: GET /pull response. NOT a plain event list:
// `safe_seq` is the pull watermark, and a group whose members are split
// across `safe_seq` is withheld whole until it becomes complete (decided
// server-side; the client only ever sees complete ledger transactions).
public sealed record PullPage(
    IReadOnlyList<PulledChange> Changes,
    string Cursor,
    long SafeSeq,
    bool HasMore,
    long ServerSeq,
    long ServerTimeUnixMs);

// §7.3 ⇒ §9 atomic-group flags: `group_complete` is true ONLY on a
// transaction's final part. `Origin` records how a server placed
// this change (ingested from a device vs. admin-authored control plane);
// it is part of the wire contract (§7.3, AlsaNor_Sync_Full_Blueprint.md).
public sealed record PulledChange(
    long ServerSeq,
    string TxnId,
    bool GroupComplete,
    int Part,
    int PartCount,
    ChangeOrigin Origin,
    string EventId,
    string EntityType,
    string EventType,
    string LedgerClass,
    long OccurredAtUtc,
    int SchemaVer,
    [property: JsonPropertyName("payload")]
    [property: JsonConverter(typeof(RawJsonStringConverter))] string PayloadJson,
    string Hlc);

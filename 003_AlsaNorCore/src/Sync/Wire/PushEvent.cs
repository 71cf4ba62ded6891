using System.Text.Json.Serialization;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// One member of a transaction's ordered event slice — the wire shape of a
/// <c>ledger_core::events</c> row (Core/SYNC_DESIGN.md §4.1).
/// </summary>
/// <remarks>
/// <see cref="PayloadJson"/> is carried under the <c>payload</c> key as raw
/// JSON through <see cref="RawJsonStringConverter"/>.
/// </remarks>
public sealed record PushEvent(
    string EventId,
    string ChainDeviceId,
    long DeviceSeq,
    string IdempotencyKey,
    string Hlc,
    long OccurredAtUtc,
    string EntityType,
    string Operation,
    string EventType,
    string LedgerClass,
    int SchemaVer,
    string RowHash,
    [property: JsonPropertyName("payload"), JsonConverter(typeof(RawJsonStringConverter))]
    string PayloadJson,
    IReadOnlyList<string> DependsOn,
    string PrevHash,
    EventActor Actor,
    long? RowVersion,
    long? UpdatedAtUtc,
    string? EntityId = null,
    string? DbInstanceId = null,
    int? RowHashVer = null);

using System.Text.Json.Serialization;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// The error envelope returned with HTTP status &gt;= 400 on every
/// clinic-sync cloud endpoint. The deviceSecret is intentionally
/// not part of this envelope on rejection (PRD s14, requirement #84).
/// </summary>
public sealed record ErrorEnvelope(
    string Code,
    string Message,
    string? MessageAr,
    string RequestId,
    bool Retriable,
    int? RetryAfterS = null,
    [property: JsonPropertyName("details")]
    [property: JsonConverter(typeof(RawJsonStringConverter))]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DetailsJson = null);

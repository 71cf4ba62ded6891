using System.Text.Json.Serialization;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Request body for opening a baseline upload session.
/// </summary>
public sealed record OpenBaselineRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("local_schema_version")] int LocalSchemaVersion,
    [property: JsonPropertyName("generated_at")] string GeneratedAt,
    [property: JsonPropertyName("manifest")] BaselineManifest Manifest);

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Response to opening a baseline upload session.
/// </summary>
public sealed record OpenBaselineResponse(
    [property: JsonPropertyName("baseline_session_id")] string BaselineSessionId,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("chunk_max_bytes")] int ChunkMaxBytes,
    [property: JsonPropertyName("received_chunks")] IReadOnlyList<int> ReceivedChunks,
    [property: JsonPropertyName("upload_order_required")] bool UploadOrderRequired);

/// <summary>
/// Per-chunk acknowledgement of an uploaded baseline chunk.
/// </summary>
public sealed record BaselineChunkAccepted(
    [property: JsonPropertyName("chunk")] int Chunk,
    [property: JsonPropertyName("rows_accepted")] long RowsAccepted,
    [property: JsonPropertyName("sha256_verified")] bool Sha256Verified,
    [property: JsonPropertyName("received_chunks_count")] int ReceivedChunksCount,
    [property: JsonPropertyName("next_expected")] IReadOnlyList<int> NextExpected,
    [property: JsonPropertyName("duplicate")] bool Duplicate);

/// <summary>
/// Server view of a baseline upload session.
/// </summary>
public sealed record BaselineSessionState(
    [property: JsonPropertyName("baseline_session_id")] string BaselineSessionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("received_chunks")] IReadOnlyList<int> ReceivedChunks,
    [property: JsonPropertyName("missing_chunks")] IReadOnlyList<int> MissingChunks,
    [property: JsonPropertyName("expires_at")] string ExpiresAt);

/// <summary>
/// Request body for completing a baseline upload session.
/// </summary>
public sealed record CompleteBaselineRequest(
    [property: JsonPropertyName("declared_total_rows")] long DeclaredTotalRows,
    [property: JsonPropertyName("sha256_of_manifest")] string Sha256OfManifest);

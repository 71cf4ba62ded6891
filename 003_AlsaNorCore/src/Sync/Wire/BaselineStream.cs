using System.Text.Json.Serialization;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Per-table bookkeeping for a baseline upload: the table name, its row count and the chunk range it spans.
/// </summary>
public sealed record BaselineStream(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("rows")] long Rows,
    [property: JsonPropertyName("chunk_from")] int ChunkFrom,
    [property: JsonPropertyName("chunk_to")] int ChunkTo);

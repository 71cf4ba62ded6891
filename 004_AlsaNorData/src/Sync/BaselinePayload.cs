using System.Collections.Immutable;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// One pre-built byte payload. <see cref="Manifest"/> is sent
/// first as a <c>BaselineManifest</c>; each <see cref="BaselineChunk"/> is sent in order as a
/// separate <c>BaselineChunk</c> message.
/// </summary>
public sealed record BaselinePayload(BaselineManifest Manifest, ImmutableArray<BaselineChunk> Chunks);

/// <summary>
/// One NDJSON chunk for one logical stream.
/// </summary>
public sealed record BaselineChunk(int Number, string Stream, byte[] Ndjson, long Rows, string Sha256Hex)
{
    /// <summary>
    /// Set with an initializer rather than the constructor, so it defaults to false; only chunks
    /// explicitly marked carry master data.
    /// </summary>
    public bool IsMaster { get; init; }
}

namespace AlsaNor.Data.Sync;

/// <summary>
/// Production backoff jitter backed by <see cref="Random.Shared"/>.
/// </summary>
public sealed class SyncRandom : ISyncRandom
{
    /// <summary>
    /// Random.Shared is thread-safe, so concurrent retry loops can share this instance.
    /// </summary>
    public double NextDouble() => Random.Shared.NextDouble();

    public int Next(int minInclusive, int maxExclusive) => Random.Shared.Next(minInclusive, maxExclusive);
}

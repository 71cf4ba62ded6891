namespace AlsaNor.Core.Sync;

/// <summary>
/// The '<c>origin_kind</c>' ledger column (Dictionary.md "Sync, and the foreign
/// keys it crosses"): '<c>device</c>' attributes to a client installation and
/// '<c>baseline</c>' to the shared backup — BaselineProjector stamps the latter.
/// </summary>
public static class SyncOriginKinds
{
    /// <summary>
    /// These exact lowercase strings are written into the origin_kind column.
    /// </summary>
    public const string Device = "device";

    public const string Baseline = "baseline";
}

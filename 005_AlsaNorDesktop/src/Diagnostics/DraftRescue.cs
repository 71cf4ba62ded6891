namespace AlsaNor.Desktop.Diagnostics;

/// <summary>What the crash-time cart rescue actually did.</summary>
public enum DraftRescue
{
    /// <summary>No cart in flight — nothing to save.</summary>
    NothingInFlight,
    /// <summary>The cart was saved.</summary>
    Saved,
    /// <summary>The last clean copy was kept.</summary>
    LastCleanCopyKept,
    /// <summary>The rescue failed.</summary>
    Failed
}

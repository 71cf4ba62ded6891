namespace AlsaNor.Core.Sync;

/// <summary>The policy's verdict for one failed group — RetryAsync's '<c>SyncAction</c>', returned for a group's error code.</summary>
public enum SyncAction
{
    /// <summary>
    /// The order of the members carries no priority, because the policy picks a single verdict per
    /// group.
    /// </summary>
    Retry,
    RetryWithBackoff,
    DeadLetterSafe,
    HaltAndAlert,
}

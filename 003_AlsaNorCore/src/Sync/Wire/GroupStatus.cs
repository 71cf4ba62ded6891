namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Parsed values of '<see cref="SyncResponse.StatusCode"/>'. A value outside the known set from a newer server fails CLOSED on the consumer (never mark-processed,
/// walks the retry ladder and eventually dead-letters).
/// </summary>
public enum GroupStatus
{
    /// <summary>
    /// The values start at 1, so 0 is not a known status and falls into the fail-closed path.
    /// </summary>
    Accepted = 1,
    Duplicate,
    Buffered,
    Deferred,
    RejectedLww,
    Quarantined,
}

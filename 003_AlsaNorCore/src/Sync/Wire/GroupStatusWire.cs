using System;

namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// JSON-adapter wire spelling for <see cref="GroupStatus"/> (CONTRACT LAW): the
/// push response's non-omittable <c>status</c> is one of the six fixed
/// lower-snake values. Exhaustive mapping; adding a status without updating
/// both directions is a load-bearing switch error.
/// </summary>
public static class GroupStatusWire
{
    /// <summary>
    /// Any status outside the six named members, such as a cast integer, throws rather than
    /// emitting an unknown code, so the response never carries a status the parser would reject.
    /// </summary>
    public static string ToWire(GroupStatus status) => status switch
    {
        GroupStatus.Accepted => "accepted",
        GroupStatus.Duplicate => "duplicate",
        GroupStatus.Buffered => "buffered",
        GroupStatus.Deferred => "deferred",
        GroupStatus.RejectedLww => "rejected_lww",
        GroupStatus.Quarantined => "quarantined",
        _ => throw new ArgumentOutOfRangeException(
            nameof(status), status, "Not one of the six group statuses spec §3.2/B.8.3 closes the list at."),
    };

    /// <summary>
    /// Returns false with status left at the enum default for any other text, including different
    /// casing or null, so callers must check the result before using status.
    /// </summary>
    public static bool TryParse(string wire, out GroupStatus status)
    {
        switch (wire)
        {
            case "accepted": status = GroupStatus.Accepted; return true;
            case "duplicate": status = GroupStatus.Duplicate; return true;
            case "buffered": status = GroupStatus.Buffered; return true;
            case "deferred": status = GroupStatus.Deferred; return true;
            case "rejected_lww": status = GroupStatus.RejectedLww; return true;
            case "quarantined": status = GroupStatus.Quarantined; return true;
            default: status = default; return false;
        }
    }
}

namespace AlsaNor.Data.Branches;

/// <summary>
/// The approval states a branch can carry, with their Arabic labels.
/// </summary>
public static class BranchApprovalStates
{
    /// <summary>The branch is awaiting approval.</summary>
    public const string PendingApproval = "PendingApproval";

    /// <summary>The branch has been approved.</summary>
    public const string Approved = "Approved";

    /// <summary>
    /// The Arabic label for a state; an unknown state is returned as is.
    /// </summary>
    public static string LabelAr(string state)
    {
        // Matching is ordinal and exact, so a differently cased state falls through and is shown
        // as its raw text.
        return state switch
        {
            PendingApproval => "بانتظار الموافقة",
            Approved => "معتمَد",
            _ => state,
        };
    }

    /// <summary>Every known approval state.</summary>
    public static IReadOnlySet<string> All { get; } =
        new HashSet<string>(StringComparer.Ordinal) { PendingApproval, Approved };
}

/// <summary>
/// One branch row offered to the branch selector. IsDefault identifies the
/// branch marked Default; IsThisDevice identifies the branch this device
/// belongs to. ApprovalState is the awaiting-approval or Approved flag: a
/// pending branch is not yet switchable.
/// </summary>
public sealed record BranchListing(
    Guid Id,
    string BranchCode,
    string NameAr,
    string Phone,
    string Address,
    bool IsDefault,
    bool IsActive,
    string ApprovalState,
    bool IsThisDevice)
{
    /// <summary>Whether this branch is awaiting approval.</summary>
    public bool IsPendingApproval => string.Equals(
        ApprovalState, BranchApprovalStates.PendingApproval, StringComparison.Ordinal);

    /// <summary>
    /// Whether this branch can be switched to right now: active and not
    /// awaiting approval.
    /// </summary>
    public bool CanBeSwitchedTo => IsActive && !IsPendingApproval;
}

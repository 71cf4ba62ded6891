using System.Globalization;

namespace AlsaNor.Data.Branches;

#region Switching and repair

/// <summary>
/// The requested branch does not exist.
/// </summary>
/// <remarks>
/// The id is kept so a caller can record which branch was asked for. Only
/// the id appears in the message, never the name.
/// </remarks>
public sealed class UnknownBranchException : Exception
{
    /// <summary>
    /// The id is formatted with the invariant culture so the message text does not vary with the
    /// current culture.
    /// </summary>
    public UnknownBranchException(Guid branchId)
        : base(
            string.Format(
                CultureInfo.InvariantCulture,
                "Branch {0} does not exist.",
                branchId))
    {
        BranchId = branchId;
    }

    /// <summary>
    /// Constructors without an id set BranchId to Guid.Empty, so a caller cannot tell which branch
    /// was asked for.
    /// </summary>
    public UnknownBranchException()
        : base("That branch does not exist.") => BranchId = Guid.Empty;

    public UnknownBranchException(string message)
        : base(message) => BranchId = Guid.Empty;

    public UnknownBranchException(string message, Exception inner)
        : base(message, inner) => BranchId = Guid.Empty;

    /// <summary>
    /// Guid.Empty whenever the exception was built from a message alone rather than from an id.
    /// </summary>
    public Guid BranchId { get; }
}

/// <summary>
/// A branch cannot become the active branch.
/// </summary>
public sealed class BranchNotSwitchableException : Exception
{
    /// <summary>
    /// The reason is placed in the message as given, after a colon and before a closing full stop,
    /// so it should not end with its own full stop.
    /// </summary>
    public BranchNotSwitchableException(Guid branchId, string reason)
        : base(
            string.Format(
                CultureInfo.InvariantCulture,
                "Branch {0} cannot become the active branch: {1}.",
                branchId,
                reason))
    {
        BranchId = branchId;
        Reason = reason;
    }

    /// <summary>
    /// Without an id and reason, BranchId is Guid.Empty and Reason is empty, never null.
    /// </summary>
    public BranchNotSwitchableException()
        : base("That branch cannot become the active branch.")
    {
        BranchId = Guid.Empty;
        Reason = string.Empty;
    }

    public BranchNotSwitchableException(string message)
        : base(message)
    {
        BranchId = Guid.Empty;
        Reason = string.Empty;
    }

    public BranchNotSwitchableException(string message, Exception inner)
        : base(message, inner)
    {
        BranchId = Guid.Empty;
        Reason = string.Empty;
    }

    public Guid BranchId { get; }

    /// <summary>Why the branch may not be opened.</summary>
    public string Reason { get; } = string.Empty;
}

/// <summary>
/// A branch cannot be hidden.
/// </summary>
public sealed class BranchNotDeletableException : Exception
{
    /// <summary>
    /// Same shape as the switch error: the id and reason go into both the message and the
    /// properties.
    /// </summary>
    public BranchNotDeletableException(Guid branchId, string reason)
        : base(
            string.Format(
                CultureInfo.InvariantCulture,
                "Branch {0} cannot be hidden: {1}.",
                branchId,
                reason))
    {
        BranchId = branchId;
        Reason = reason;
    }

    /// <summary>
    /// Without an id and reason, BranchId is Guid.Empty and Reason is empty, never null.
    /// </summary>
    public BranchNotDeletableException()
        : base("That branch cannot be hidden.")
    {
        BranchId = Guid.Empty;
        Reason = string.Empty;
    }

    public BranchNotDeletableException(string message)
        : base(message)
    {
        BranchId = Guid.Empty;
        Reason = string.Empty;
    }

    public BranchNotDeletableException(string message, Exception inner)
        : base(message, inner)
    {
        BranchId = Guid.Empty;
        Reason = string.Empty;
    }

    public Guid BranchId { get; }

    /// <summary>Why the branch must stay visible.</summary>
    public string Reason { get; } = string.Empty;
}

/// <summary>
/// What repairing the saved active branch yielded.
/// </summary>
public sealed record BranchRepairOutcome(
    bool Repaired,
    Guid PreviousBranchId,
    Guid CurrentBranchId)
{
    /// <summary>
    /// Whether uploading this change is not yet built.
    /// </summary>
    /// <remarks>
    /// Uploading the local active branch is not yet built, so this is always
    /// true.
    /// </remarks>
    public bool UploadNotBuilt => true;
}

#endregion Switching and repair

#region Transfer between branches

/// <summary>Stable transfer status values.</summary>
public static class BranchTransferStatuses
{
    /// <summary>
    /// Persisted and compared as raw strings, so changing a value breaks matching of stored
    /// statuses and the Arabic labels below.
    /// </summary>
    public const string Sent = "Sent";
    public const string Received = "Received";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Arabic label for a status, or the English value when it is unknown.
    /// </summary>
    public static string LabelAr(string status) => status switch
    {
        Sent => "مُرسَل",
        Received => "مُستلَم",
        Cancelled => "ملغى",
        _ => status,
    };
}

/// <summary>
/// One line to move between branches.
/// </summary>
/// <remarks>
/// Carries the batch rather than the product, and the exact quantity to move
/// in base units.
/// </remarks>
public sealed record BranchTransferLineRequest(
    Guid ItemBatchId,
    long QtyBase);

/// <summary>
/// One transfer in the history list.
/// </summary>
public sealed record BranchTransferListing(
    Guid Id,
    string TransferNumber,
    Guid FromBranchId,
    string FromBranchNameAr,
    Guid ToBranchId,
    string ToBranchNameAr,
    string Status,
    long SentAtUtcMs,
    string BusinessDate,
    int LineCount,
    long TotalCostMilli)
{
    /// <summary>The status as Arabic words.</summary>
    public string StatusAr => BranchTransferStatuses.LabelAr(Status);
}

/// <summary>
/// What sending a transfer yielded.
/// </summary>
public sealed record SentBranchTransfer(
    Guid TransferId,
    string TransferNumber,
    long TotalCostMilli);

#endregion Transfer between branches

namespace AlsaNor.Data.Branches;

/// <summary>
/// A transfer the rules refuse: to the sending branch itself, to a hidden or unapproved branch,
/// from a batch that is not the sender's, or a receipt of a transfer that is not in transit. The
/// message says why, and nothing of the transfer is written.
/// </summary>
public sealed class BranchTransferRefusedException : Exception
{
    public BranchTransferRefusedException(string reason)
        : base(reason)
    {
    }
}

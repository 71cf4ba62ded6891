namespace AlsaNor.Data.Audit;

/// <summary>
/// The result of replaying the audit hash chain.
///
/// <para><c>FirstBrokenChainSeq</c> is the <c>chain_seq</c> where replay diverged, or null
/// when the chain is intact.</para>
/// </summary>
public sealed record AuditChainVerification(
    bool IsIntact,
    long RowsChecked,
    long? FirstBrokenChainSeq);

namespace AlsaNor.Data.Integrity;

/// <summary>
/// The outcome of one <see cref="IntegrityAuditService.AuditAsync"/> pass: how many rows were
/// checked, which cached values disagreed with the ledger, which batches are below zero, whether
/// the drift was corrected, and how long the pass took.
/// </summary>
public sealed record IntegrityAuditResult(
    int RowsChecked,
    IReadOnlyList<BatchDrift> Discrepancies,
    IReadOnlyList<Guid> NegativeBatches,
    bool AutoCorrected,
    long DurationMs);

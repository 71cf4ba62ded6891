namespace AlsaNor.Data.Reports;

/// <summary>
/// One `audit_log` row as the audit-log viewer shows it: action, severity,
/// occurred-at timestamp, actor, entity type, amount impact, note, and whether
/// before/after data is present.
/// </summary>
public sealed record AuditLogEntry(
    long ChainSeq,
    long OccurredAtUtcMs,
    string Action,
    string Severity,
    string UserNameAr,
    string EntityType,
    long AmountImpactMinor,
    string Note,
    bool HasBeforeAfter);

/// <summary>The bounded page plus the FILTERED total (for "has more").</summary>
public sealed record AuditLogPage(
    IReadOnlyList<AuditLogEntry> Rows,
    long MatchingCount)
{
    /// <summary>
    /// For example, skip 50 with 20 rows and 75 matches gives 70 &lt; 75, so there is more; with 25
    /// rows, 75 is not less than 75.
    /// </summary>
    public bool HasMore(int skip) => skip + Rows.Count < MatchingCount;
}

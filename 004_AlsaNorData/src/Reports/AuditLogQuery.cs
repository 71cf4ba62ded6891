namespace AlsaNor.Data.Reports;

/// <summary>
/// A read-model query for the audit-log viewer: business-date range, action,
/// severity and user filters plus paging.
/// </summary>
public sealed record AuditLogQuery(
    string FromBusinessDate = "",
    string ToBusinessDate = "",
    string Action = "",
    string Severity = "",
    Guid? AppUserId = null,
    int Skip = 0,
    int Take = 50);

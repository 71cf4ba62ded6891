namespace AlsaNor.Data.Reports;

/// <summary>A page's rows plus whether unread rows remain past them.</summary>
/// <typeparam name="T">Row type.</typeparam>
/// <param name="Rows">The page, at most the cap the query took.</param>
/// <param name="PageIndex">Zero-based index, echoed back.</param>
/// <param name="PageSize">Page size, echoed back.</param>
/// <param name="HasMore">True when another row would be returned past this page's cap.</param>
public sealed record ReportPage<T>(IReadOnlyList<T> Rows, int PageIndex, int PageSize, bool HasMore);

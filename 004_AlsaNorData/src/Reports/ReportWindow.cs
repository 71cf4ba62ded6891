using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;

namespace AlsaNor.Data.Reports;

/// <summary>
/// The shared SQL surface the bounded report queries stand on: the branch scope, the
/// business-date window, and the paging clause. The caller supplies the scope, nothing is
/// stubbed, and the queries bind it as a parameter.
/// </summary>
internal static class ReportWindow
{
    /// <summary>Binds the scope + window every report WHERE clause filters on: the branch
    /// (as UUID_BE bytes), the inclusive business-date bounds, and the one-row
    /// lookahead LIMIT plus OFFSET the paging clause reads back.</summary>
    internal static void Bind(
        SqliteCommand command,
        Guid branchId,
        string fromBusinessDate,
        string toBusinessDate,
        int pageIndex,
        int pageSize)
    {
        // The branch id is bound as big-endian UUID bytes, so the stored branch column must use
        // the same byte order or nothing will match.
        command.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });
        // Both dates are bound as text, so they compare as strings against the stored business
        // date.
        command.Parameters.Add(new SqliteParameter("@from", fromBusinessDate));
        command.Parameters.Add(new SqliteParameter("@to", toBusinessDate));
        // The limit is pageSize + 1, the lookahead row that PageOf later trims. Widening to long
        // keeps this from overflowing int.
        command.Parameters.Add(new SqliteParameter("@limit", ReportPaging.LimitFor(pageSize)));
        // The offset is pageIndex × pageSize, computed in long so large indexes can't overflow.
        // Page 3 at size 100 skips 300 rows.
        command.Parameters.Add(new SqliteParameter("@offset", ReportPaging.OffsetFor(pageIndex, pageSize)));
    }
}

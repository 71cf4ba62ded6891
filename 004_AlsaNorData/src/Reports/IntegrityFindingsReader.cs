using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>One integrity-check row (an operator receipt). Only
/// non-<c>Ok</c> results are listed as findings; every recent check is
/// carried for the "last check" figure. Its full column set — every
/// audited value, including <c>finished_at_utc</c> and
/// <c>trigger_reason</c>, exported with the report.</summary>
public sealed record IntegrityCheckRow(
    string CheckType,
    string TriggerReason,
    long StartedAtUtcMs,
    long? FinishedAtUtcMs,
    string ResultCode,
    long RowsChecked,
    long DiscrepanciesFound,
    bool AutoCorrected,
    string DiscrepancyDetailJson,
    long DurationMs);

/// <summary>The integrity-findings dataset: every non-<c>Ok</c>
/// integrity check, newest first and capped, plus the recent-check
/// summary.</summary>
/// <param name="Findings">Non-<c>Ok</c> checks, newest first, capped at
/// the requested limit.</param>
/// <param name="RecentChecks">The most recent checks (every result),
/// newest first — the "last check" summary on the console.</param>
public sealed record IntegrityFindingsReport(
    ReportPage<IntegrityCheckRow> Findings,
    IReadOnlyList<IntegrityCheckRow> RecentChecks);

/// <summary>
/// Reads the integrity-findings dataset from the operator's read-only
/// connection.
/// </summary>
public sealed class IntegrityFindingsReader
{
    /// <summary>The recent-check summary size.</summary>
    public const int RecentCheckCount = 20;

    /// <summary>
    /// The two WHERE fragments are appended after this text by SqlFor, so it must end at the FROM
    /// clause with no trailing condition.
    /// </summary>
    private const string SelectSql =
        """
        SELECT check_type, trigger_reason, started_at_utc, finished_at_utc, result,
               rows_checked, discrepancies_found, auto_corrected, discrepancy_detail, duration_ms
          FROM integrity_checks
        """;

    // Both windows share one shape: ordered by the audited check time,
    // newest first, capped.
    internal const string FindingsWhere =
        "WHERE result <> 'Ok' ORDER BY started_at_utc DESC LIMIT @limit";

    /// <summary>
    /// No result filter here, so Ok checks appear too; an empty table yields an empty list, not an
    /// error.
    /// </summary>
    internal const string RecentWhere = "ORDER BY started_at_utc DESC LIMIT @limit";

    private readonly IMainDbConnectionSource _connections;

    /// <summary>Binds the reader to the operator's connections.</summary>
    public IntegrityFindingsReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>The two windows' SQL over the check columns.</summary>
    internal static string SqlFor(string where) =>
        $"{SelectSql} {where};";

    /// <summary>Reads the non-<c>Ok</c> checks (newest first, at most
    /// <paramref name="findingLimit"/>) and the most recent
    /// <see cref="RecentCheckCount"/> checks (all results).</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="findingLimit"/>
    /// is outside [1, 500].</exception>
    public async Task<IntegrityFindingsReport> ReadAsync(
        int findingLimit, CancellationToken cancellationToken = default)
    {
        // Bounds are checked before any connection opens, so 0, negative or over-500 limits never
        // reach the database.
        ArgumentOutOfRangeException.ThrowIfLessThan(findingLimit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(findingLimit, 500);

        await using SqliteConnection connection = _connections.OpenRead();
        // LimitFor may ask for more rows than findingLimit (for example one extra to detect
        // another page); PageOf then trims the list back to findingLimit, always starting at
        // offset 0.
        List<IntegrityCheckRow> findings = await QueryAsync(
            connection, FindingsWhere, ReportPaging.LimitFor(findingLimit), cancellationToken)
            .ConfigureAwait(false);
        // The recent window reuses the same open connection, so both reads run on one read-only
        // connection; the findings list is built before this query starts.
        IReadOnlyList<IntegrityCheckRow> recent = await QueryAsync(
            connection, RecentWhere, RecentCheckCount, cancellationToken).ConfigureAwait(false);
        // Findings are paged while recent checks are returned whole, capped at RecentCheckCount
        // (20) by the query itself.
        return new IntegrityFindingsReport(
            ReportPaging.PageOf(findings, pageIndex: 0, findingLimit), recent);
    }

    private static async Task<List<IntegrityCheckRow>> QueryAsync(
        SqliteConnection connection, string where, long limit, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        // Only the two internal constants are passed as where, so the statement text comes from
        // fixed strings.
        command.CommandText = SqlFor(where);
        // @limit bound, never spliced.
        command.Parameters.Add(new SqliteParameter("@limit", limit));

        var rows = new List<IntegrityCheckRow>();
        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column ordinals follow SelectSql's column order; reordering the SELECT list without
            // changing these indexes would misread columns.
            rows.Add(new IntegrityCheckRow(
                CheckType: reader.GetString(0),
                TriggerReason: reader.GetString(1),
                StartedAtUtcMs: reader.GetInt64(2),
                FinishedAtUtcMs: reader.IsDBNull(3) ? null : reader.GetInt64(3),
                ResultCode: reader.GetString(4),
                RowsChecked: reader.GetInt64(5),
                DiscrepanciesFound: reader.GetInt64(6),
                AutoCorrected: reader.GetInt64(7) != 0,
                DiscrepancyDetailJson: reader.GetString(8),
                DurationMs: reader.GetInt64(9)));
        }

        return rows;
    }
}

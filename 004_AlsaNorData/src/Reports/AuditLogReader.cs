using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Reports;

/// <summary>
/// Reads «سجل الرقابة» (D-111). «لا يحذف ولا يعدّل» (D-037) — this reader only selects.
/// </summary>
public sealed class AuditLogReader
{
    /// <summary>
    /// The WHERE shared by both statements. Kept as one literal body — not interpolated per statement — so a
    /// reading of the count and a reading of the page cannot quietly scope differently.
    /// </summary>
    internal const string Filter =
        "     -- *** a.chain_seq > 0 EXCLUDES NOTHING AND BUYS THE INDEX. *** ux_audit_chain_seq is\r\n"
        + "     -- PARTIAL — «WHERE chain_seq > 0» — and SQLite will not touch a partial index unless\r\n"
        + "     -- the query's own WHERE implies its predicate. Without this line the plan read\r\n"
        + "     -- «SCAN a … USE TEMP B-TREE FOR ORDER BY»: a full pass over a table that grows with\r\n"
        + "     -- every act in the shop, sorted in memory, to show fifty rows. With it:\r\n"
        + "     -- «SEARCH a USING INDEX ux_audit_chain_seq (chain_seq>?)» and no sort at all.\r\n"
        + "     --   And it drops no row: AuditLogWriter takes chain_seq from audit_chain.last_seq + 1,\r\n"
        + "     -- so the first is 1 and there is no zero. AuditLogReaderTests pins that the predicate\r\n"
        + "     -- is free — the unfiltered count equals COUNT(*) over the whole table.\r\n"
        + "     a.chain_seq > 0\r\n"
        + " AND (@from     = ''   OR a.business_date >= @from)\r\n"
        + " AND (@to       = ''   OR a.business_date <= @to)\r\n"
        + " AND (@action   = ''   OR a.action        = @action)\r\n"
        + " AND (@severity = ''   OR a.severity      = @severity)\r\n"
        + " AND (@user     IS NULL OR a.app_user_id  = @user)";

    /// <summary>
    /// One page, NEWEST FIRST, ordered by chain_seq rather than occurred_at_utc: the latter is millisecond
    /// precision, so two acts can tie and paging over it would be unstable.
    /// </summary>
    internal const string PageSql =
        "SELECT a.chain_seq, a.occurred_at_utc, a.action, a.severity,\r\n"
        + "       COALESCE(u.display_name, '')                       AS user_name,\r\n"
        + "       a.entity_type,\r\n"
        + "       COALESCE(a.amount_impact, 0)                       AS amount_impact,\r\n"
        + "       COALESCE(a.note, '')                               AS note,\r\n"
        + "       CASE WHEN COALESCE(a.before_json, '') <> ''\r\n"
        + "             OR COALESCE(a.after_json,  '') <> ''\r\n"
        + "            THEN 1 ELSE 0 END                             AS has_before_after\r\n"
        + "  FROM audit_log a\r\n"
        + "  LEFT JOIN app_users u ON u.id = a.app_user_id\r\n"
        + " WHERE" + Filter + "\r\n"
        + " -- BY chain_seq AND NOT BY occurred_at_utc, for two reasons that agree.\r\n"
        + " --   Meaning: chain_seq IS the order the acts happened in — it is the hash chain's own\r\n"
        + " -- position, assigned under the write lock — while two acts can share a millisecond.\r\n"
        + " --   Paging: OFFSET over a non-unique sort is how a row gets shown twice or skipped when\r\n"
        + " -- «التالي» is pressed. chain_seq is unique by ux_audit_chain_seq.\r\n"
        + " ORDER BY a.chain_seq DESC\r\n"
        + " LIMIT @take OFFSET @skip;";

    /// <summary>
    /// The count over the same filter. The SELECT carries no ORDER BY — sorting the rows that are then
    /// counted is wasted work.
    /// </summary>
    internal const string CountSql =
        "SELECT COUNT(*)\r\n"
        + "  FROM audit_log a\r\n"
        + " WHERE" + Filter + ";";

    private readonly IMainDbConnectionSource _connections;

    public AuditLogReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<AuditLogPage> ReadAsync(AuditLogQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentOutOfRangeException.ThrowIfNegative(query.Skip);
        // Take must be at least 1, since LIMIT 0 would return an empty page for every query. Skip
        // may be zero, and a Skip past the end gives an empty page with the full total still
        // reported.
        ArgumentOutOfRangeException.ThrowIfLessThan(query.Take, 1);

        // Page and count run on one connection, but nothing shown wraps them in a transaction, so
        // a row written between the two statements can make the total differ from what the pages
        // add up to.
        await using SqliteConnection connection = _connections.OpenRead();

        var rows = new List<AuditLogEntry>();
        await using (SqliteCommand page = connection.CreateCommand())
        {
            page.CommandText = PageSql;
            Bind(page, query);
            // Take and Skip are bound only on the page command; CountSql has no @take or @skip and
            // counts every row the filter matches.
            page.Parameters.Add(new SqliteParameter("@take", query.Take));
            page.Parameters.Add(new SqliteParameter("@skip", query.Skip));

            await using SqliteDataReader reader = await page.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column positions follow the SELECT list of PageSql, so reordering that list
                // means reordering these reads. The COALESCEs there make the user name, amount and
                // note readable even when the stored value is null or no user row matches.
                rows.Add(new AuditLogEntry(
                    reader.GetInt64(0),
                    reader.GetInt64(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetInt64(6),
                    reader.GetString(7),
                    reader.GetInt32(8) == 1));
            }
        }

        long total;
        await using (SqliteCommand count = connection.CreateCommand())
        {
            count.CommandText = CountSql;
            Bind(count, query);
            // COUNT(*) always returns exactly one row, even when nothing matches, so the scalar is
            // never null here. SQLite returns integers as Int64, which is why the cast is to long.
            total = (long)(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        }

        return new AuditLogPage(rows, total);
    }

    /// <summary>
    /// The five filter parameters on BOTH commands. A text blank means ANY and a null AppUserId means ANY.
    /// Business dates are TEXT, so the text comparison here is the right comparison.
    /// </summary>
    private static void Bind(SqliteCommand command, AuditLogQuery query)
    {
        // An empty string for a date, action or severity turns that filter off through «= ''» in
        // Filter. Dates compare as text, so they must share one zero-padded format for the range
        // to order correctly.
        command.Parameters.Add(new SqliteParameter("@from", query.FromBusinessDate));
        command.Parameters.Add(new SqliteParameter("@to", query.ToBusinessDate));
        command.Parameters.Add(new SqliteParameter("@action", query.Action));
        command.Parameters.Add(new SqliteParameter("@severity", query.Severity));
        // The user id is bound as a big-endian GUID blob so it compares byte for byte with
        // app_users.id. When no user is given, DBNull makes «@user IS NULL» true, which drops the
        // user filter.
        command.Parameters.Add(new SqliteParameter("@user", SqliteType.Blob)
        {
            Value = query.AppUserId is not null
                    ? (object)GuidBigEndian.ToBytes(query.AppUserId.Value)
                    : DBNull.Value,
        });
    }
}

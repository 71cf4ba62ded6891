/*
 * Stores and lists per-branch support tickets in the main database. RaiseAsync, StartAsync and
 * CloseAsync each run one statement through the write gate, and together they move a ticket from
 * Open to InProgress to Closed. The two updates carry the expected status in their WHERE clause,
 * so a change that matches no row is reported as SupportTicketRefusedException.
 * ListThisBranchAsync reads through a separate read connection and maps each row into a
 * SupportTicket record. GUIDs are stored as big-endian blobs on both the write side and the read
 * side.
 */
using Microsoft.Data.Sqlite;

using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

using static AlsaNor.Data.Sales.SaleContextReader;

namespace AlsaNor.Data.Support;
/// <summary>
/// These values must stay identical to the status literals written in this file's SQL ('Open',
/// 'InProgress', 'Closed'). Changing one without the other would break the status filters.
/// </summary>
public static class SupportTicketStatuses
{
    public const string Open = "Open";
    public const string InProgress = "InProgress";
    public const string Closed = "Closed";

    /// <summary>
    /// A status outside the three constants has no Arabic label and is returned unchanged.
    /// </summary>
    public static string LabelAr(string status) =>
        status switch
        {
            Open => "مفتوح",
            InProgress => "قيد المعالجة",
            Closed => "مغلق",
            _ => status,
        };
}
public sealed record SupportTicket(
    Guid Id,
    string Subject,
    string Body,
    string Status,
    string RaisedByUsername,
    long CreatedAtUtcMs,
    string BusinessDate,
    long? ClosedAtUtcMs,
    string ClosedByUsername,
    string AppVersion)
{
    public string StatusAr => SupportTicketStatuses.LabelAr(Status);

    /// <summary>
    /// Any status other than Closed counts as live, including one that is not among the three
    /// constants.
    /// </summary>
    public bool IsLive =>
        !string.Equals(Status, SupportTicketStatuses.Closed, StringComparison.Ordinal);
}
/// <summary>
/// Thrown when a start or close matches no row: the ticket is missing or is not in a status that
/// allows the change.
/// </summary>
public sealed class SupportTicketRefusedException : Exception
{
    public SupportTicketRefusedException(string message) : base(message)
    {
    }

    public SupportTicketRefusedException()
        : base("That change to the ticket is refused.")
    {
    }

    public SupportTicketRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
public sealed class SupportTicketService
{
    public const int MaxBodyLength = 4_000;
    public const int MaxSubjectLength = 200;
    /// <summary>
    /// Caps how many tickets ListThisBranchAsync returns. It does not cap the live count, which is
    /// computed separately.
    /// </summary>
    public const int ListLimit = 200;

    /// <summary>
    /// COALESCE yields an empty username when the user row is missing or the user id is NULL, so
    /// GetString on columns 4 and 8 never reads a NULL.
    /// </summary>
    internal const string ListSql = """
        SELECT t.id, t.subject, t.body, t.status,
               COALESCE((SELECT username FROM app_users WHERE id = t.raised_by_user_id), ''),
               t.created_at_utc, t.business_date, t.closed_at_utc,
               COALESCE((SELECT username FROM app_users WHERE id = t.closed_by_user_id), ''),
               t.app_version
          FROM support_tickets t
         WHERE t.branch_id = @branch
         ORDER BY t.created_at_utc DESC
         LIMIT @limit;
        """;

    /// <summary>
    /// Counts every live ticket for the branch with no LIMIT, so with 250 live tickets LiveCount is
    /// 250 while the list holds at most 200.
    /// </summary>
    internal const string LiveCountSql = """
        SELECT COUNT(*)
          FROM support_tickets t
         WHERE t.branch_id = @branch AND t.status IN ('Open','InProgress');
        """;

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;
    private readonly string _appVersion;

    public SupportTicketService(
        IMainDbWriteGate gate,
        IMainDbConnectionSource connections,
        IClock clock,
        string appVersion)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _connections = connections;
        _clock = clock;
        // A null version is stored as an empty string, so the app_version column always receives
        // text.
        _appVersion = appVersion ?? string.Empty;
    }

    /// <summary>
    /// Files a new open ticket for this branch and device, raised by the given user.
    /// </summary>
    public Task<Guid> RaiseAsync(
        string subject,
        string body,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // RaiseAsync is not async, so these argument checks throw at the call itself rather than
        // through the returned task, and nothing reaches the gate.
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentException.ThrowIfNullOrWhiteSpace(body);
        if (actingAppUserId == Guid.Empty)
        {
            throw new ArgumentException(
                "A ticket always names whoever raised it; Guid.Empty names nobody.",
                nameof(actingAppUserId));
        }

        string trimmedSubject = subject.Trim();
        string trimmedBody = body.Trim();
        // Lengths are checked after trimming, so a 205-character subject with 10 surrounding
        // spaces passes as 195 characters.
        if (trimmedSubject.Length > MaxSubjectLength)
        {
            throw new ArgumentException(
                $"A ticket subject is at most {MaxSubjectLength} characters.",
                nameof(subject));
        }

        if (trimmedBody.Length > MaxBodyLength)
        {
            throw new ArgumentException(
                $"A ticket body is at most {MaxBodyLength} characters.",
                nameof(body));
        }

        // The id and the timestamp are fixed before the gated write, and the lambda returns that
        // same id to the caller.
        Guid ticketId = Ids.NewId();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("support_tickets"),
            async (connection, ct) =>
            {
                // Tenant time-zone settings and this device's branch and device ids are read on
                // the gate's connection. The remaining identity fields are discarded.
                TenantSettings settings = await ReadTenantAsync(connection, ct).ConfigureAwait(false);
                (Guid deviceId, Guid branchId, string _, Guid _, string _) =
                    await ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // The business date a ticket carries is the branch's business date
                // at the moment it was raised.
                string businessDate = new BusinessCalendar(
                    new FixedInstantClock(nowUtcMs),
                    settings.TimeZoneId,
                    settings.DayCutoffMinutes).BusinessDate();

                await using SqliteCommand command = WriteGate.CreateCommand(connection);
                command.CommandText = """
                    INSERT INTO support_tickets
                        (id, branch_id, device_id, raised_by_user_id, subject, body, status,
                         created_at_utc, business_date, updated_at_utc, app_version)
                    VALUES
                        (@id, @branch, @device, @user, @subject, @body, 'Open',
                         @now, @date, @now, @version);
                    """;
                // Every id column is bound as a big-endian blob through Blob, matching how
                // ListThisBranchAsync decodes column 0.
                command.Parameters.Add(Blob("@id", ticketId));
                command.Parameters.Add(Blob("@branch", branchId));
                command.Parameters.Add(Blob("@device", deviceId));
                command.Parameters.Add(Blob("@user", actingAppUserId));
                command.Parameters.Add(new SqliteParameter("@subject", trimmedSubject));
                command.Parameters.Add(new SqliteParameter("@body", trimmedBody));
                // @now supplies both created_at_utc and updated_at_utc, so a new ticket starts
                // with equal values.
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                command.Parameters.Add(new SqliteParameter("@date", businessDate));
                command.Parameters.Add(new SqliteParameter("@version", _appVersion));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return ticketId;
            },
            cancellationToken);
    }

    /// <summary>Takes an open ticket on. An in-progress one is already taken.</summary>
    public Task StartAsync(Guid ticketId, CancellationToken cancellationToken = default) =>
        _gate.ExecuteAsync(
            WriteIntent.On("support_tickets"),
            async (connection, ct) =>
            {
                await using SqliteCommand command = WriteGate.CreateCommand(connection);
                command.CommandText = """
                    UPDATE support_tickets
                       SET status = 'InProgress', updated_at_utc = @now
                     WHERE id = @id AND status = 'Open';
                    """;
                // Each update reads the clock inside the gated operation, so updated_at_utc
                // reflects when the write ran.
                command.Parameters.Add(new SqliteParameter("@now", _clock.UnixMillisecondsUtc()));
                command.Parameters.Add(Blob("@id", ticketId));
                // The status condition makes the update a compare-and-set. Zero affected rows
                // means the id is unknown or the ticket is already InProgress or Closed, and
                // either case is refused.
                if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                {
                    throw new SupportTicketRefusedException(
                        "only an open ticket can be taken on");
                }

                // The gate's operation must return a value, but StartAsync exposes only completion
                // to its caller.
                return true;
            },
            cancellationToken);

    /// <summary>
    /// Closes a ticket that is still open or in progress.
    /// <paramref name="actingAppUserId"/> is whoever closes it.
    /// </summary>
    public Task CloseAsync(
        Guid ticketId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // As in RaiseAsync, this check throws synchronously before any write is attempted.
        if (actingAppUserId == Guid.Empty)
        {
            throw new ArgumentException(
                "Closing a ticket names whoever closed it; Guid.Empty names nobody.",
                nameof(actingAppUserId));
        }

        return _gate.ExecuteAsync(
            WriteIntent.On("support_tickets"),
            async (connection, ct) =>
            {
                await using SqliteCommand command = WriteGate.CreateCommand(connection);
                command.CommandText = """
                    UPDATE support_tickets
                       SET status = 'Closed',
                           closed_at_utc = @now,
                           closed_by_user_id = @user,
                           updated_at_utc = @now
                     WHERE id = @id AND status IN ('Open','InProgress');
                    """;
                command.Parameters.Add(new SqliteParameter("@now", _clock.UnixMillisecondsUtc()));
                command.Parameters.Add(Blob("@user", actingAppUserId));
                command.Parameters.Add(Blob("@id", ticketId));
                // A ticket that is already Closed, or an unknown id, affects no row and is
                // refused, so a second close never overwrites the first closer or time.
                if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                {
                    throw new SupportTicketRefusedException(
                        "only a ticket that is still open or in progress can be closed");
                }

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Every ticket this branch has raised, newest first, plus how many are still
    /// open or in progress. Bounded at <see cref="ListLimit"/>.
    /// </summary>
    public async Task<(IReadOnlyList<SupportTicket> Tickets, int LiveCount)>
        ListThisBranchAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        // ReadThisBranchAsync resolves the branch from the database, so the list always covers the
        // branch this install belongs to.
        Guid branchId = await ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);

        var tickets = new List<SupportTicket>();
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = ListSql;
            command.Parameters.Add(Blob("@branch", branchId));
            // The limit is bound as a long to match SQLite's integer type.
            command.Parameters.Add(new SqliteParameter("@limit", (long)ListLimit));

            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column 0 comes back as the raw blob and is decoded big-endian. A NULL
                // closed_at_utc becomes a null ClosedAtUtcMs.
                tickets.Add(new SupportTicket(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt64(5),
                    reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetInt64(7),
                    reader.GetString(8),
                    reader.GetString(9)));
            }
        }

        await using SqliteCommand count = connection.CreateCommand();
        count.CommandText = LiveCountSql;
        count.Parameters.Add(Blob("@branch", branchId));
        object? scalar = await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns COUNT(*) as a long. Any other result is treated as zero.
        int liveCount = scalar is long value ? (int)value : 0;

        return (tickets, liveCount);
    }

    /// <summary>
    /// A blob parameter holding the GUID's 16 bytes in big-endian order.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid value) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };

    /// <summary>A clock pinned to one instant.</summary>
    private sealed class FixedInstantClock : IClock
    {
        private readonly long _unixMs;

        /// <summary>
        /// Stores the single instant that UnixMillisecondsUtc returns on every call.
        /// </summary>
        public FixedInstantClock(long unixMs) => _unixMs = unixMs;

        public long UnixMillisecondsUtc() => _unixMs;
    }
}

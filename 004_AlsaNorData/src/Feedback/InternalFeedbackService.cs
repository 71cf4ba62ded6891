using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Feedback;

/// <summary>The two kinds of feedback note migration 027 admits.</summary>
public static class FeedbackKinds
{
    /// <summary>A suggestion.</summary>
    public const string Idea = "Idea";

    /// <summary>A problem report.</summary>
    public const string Problem = "Problem";

    /// <summary>The Arabic word for each kind.</summary>
    public static string LabelAr(string kind)
        => kind switch
        {
            Idea => "فكرة",
            Problem => "مشكلة",
            // An unknown kind shows its stored word.
            _ => kind,
        };
}

/// <summary>One internal feedback note, projected for a review surface.</summary>
/// <param name="Kind"><see cref="FeedbackKinds"/> — a suggestion or a problem.</param>
/// <param name="Body">The writer's words, at most <see cref="InternalFeedbackService.MaxBodyLength"/> chars.</param>
/// <param name="WrittenByUsername">
/// Who raised it, resolved at read time from <c>app_users</c>; empty when that user is gone.
/// </param>
/// <param name="AppVersion">The application version that wrote the note.</param>
public sealed record FeedbackNote(
    Guid Id,
    string Kind,
    string Body,
    string WrittenByUsername,
    long CreatedAtUtcMs,
    string BusinessDate,
    string AppVersion)
{
    /// <summary>The kind's Arabic word.</summary>
    public string KindAr => FeedbackKinds.LabelAr(Kind);
}

/// <summary>
/// Internal suggestions and problem reports.
///
/// <para>Writes one <c>internal_feedback</c> row under the main database's
/// <see cref="IMainDbWriteGate"/>, and lists this branch's notes newest first.</para>
/// </summary>
public sealed class InternalFeedbackService
{
    /// <summary>The hard ceiling on a note's length, enforced at the write boundary.</summary>
    public const int MaxBodyLength = 2000;

    /// <summary>
    /// How many notes the list surface reads, newest first.
    /// </summary>
    public const int ListLimit = 200;

    /// <summary>
    /// The branch-scoped read, newest first. The writer's username is resolved at read time;
    /// a writer row that is gone shows as an empty name.
    /// </summary>
    internal const string ListSql = @"SELECT f.id, f.kind, f.body,
       COALESCE((SELECT username FROM app_users WHERE id = f.app_user_id), ''),
       f.created_at_utc, f.business_date, f.app_version
  FROM internal_feedback f
 WHERE f.branch_id = @branch
 ORDER BY f.created_at_utc DESC
 LIMIT @limit;";

    /// <summary>
    /// The row takes its branch and device from the database's own identity, not from the caller,
    /// so a note is always filed under the writing device's branch.
    /// </summary>
    private const string InsertSql = @"INSERT INTO internal_feedback
    (id, branch_id, device_id, app_user_id, kind, body,
     created_at_utc, business_date, app_version)
VALUES
    (@id, @branch, @device, @user, @kind, @body, @now, @date, @version);";

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;
    private readonly string _appVersion;

    public InternalFeedbackService(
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
        // A null version is stored as an empty string, so the insert never binds null for
        // app_version.
        _appVersion = appVersion ?? string.Empty;
    }

    /// <summary>
    /// Raises one note, returning its id for the caller to name.
    /// </summary>
    /// <param name="kind"><see cref="FeedbackKinds.Idea"/> or <see cref="FeedbackKinds.Problem"/>.</param>
    /// <param name="body">
    /// The writer's words — required, and at most <see cref="MaxBodyLength"/> characters
    /// after trimming; never truncated.
    /// </param>
    /// <param name="actingAppUserId">
    /// Who wrote it. <see cref="Guid.Empty"/> is rejected.
    /// </param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentException"/>
    public Task<Guid> RaiseAsync(
        string kind,
        string body,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // Null and whitespace-only bodies are rejected before trimming, so the trimmed text is
        // never empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(body);
        if (kind is not (FeedbackKinds.Idea or FeedbackKinds.Problem))
        {
            throw new ArgumentException(
                $"'{kind}' is not a feedback kind; migration 027 admits Idea and Problem.",
                nameof(kind));
        }
        if (actingAppUserId == Guid.Empty)
        {
            throw new ArgumentException(
                "A feedback note always names its writer; Guid.Empty names nobody.",
                nameof(actingAppUserId));
        }

        // The length limit applies to the trimmed text, so surrounding whitespace never counts
        // towards the 2000 characters and is not stored.
        string trimmed = body.Trim();
        if (trimmed.Length > MaxBodyLength)
        {
            throw new ArgumentException(
                $"A feedback note is at most {MaxBodyLength} characters.", nameof(body));
        }

        // The id and the instant are fixed before the gate runs, so the id returned is the one
        // written, and the stored time reflects when the note was raised rather than when the gate
        // admitted the write.
        Guid noteId = Ids.NewId();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        // The business calendar reads this frozen clock, so the business date and created_at_utc
        // come from the same instant even if the write waits in the gate; near the day cutoff they
        // cannot disagree.
        FixedInstantClock clock = new(nowUtcMs);

        return _gate.ExecuteAsync(
            WriteIntent.On(new[] { "internal_feedback" }),
            async (connection, ct) =>
            {
                // Tenant settings and device identity are read on the gated connection, inside the
                // same write, so the time zone, cutoff and branch match the state the insert lands
                // in.
                TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct)
                    .ConfigureAwait(false);
                (Guid deviceId, Guid branchId, _, _, _) = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct)
                    .ConfigureAwait(false);

                string businessDate = new BusinessCalendar(
                    clock, settings.TimeZoneId, settings.DayCutoffMinutes).BusinessDate();

                // The command comes from the write gate's helper rather than
                // connection.CreateCommand, so it is bound the way the gate expects for writes.
                SqliteCommand cmd = WriteGate.CreateCommand(connection);
                await using (cmd.ConfigureAwait(false))
                {
                    cmd.CommandText = InsertSql;
                    cmd.Parameters.Add(Blob("@id", noteId));
                    cmd.Parameters.Add(Blob("@branch", branchId));
                    cmd.Parameters.Add(Blob("@device", deviceId));
                    cmd.Parameters.Add(Blob("@user", actingAppUserId));
                    cmd.Parameters.Add(new SqliteParameter("@kind", kind));
                    cmd.Parameters.Add(new SqliteParameter("@body", trimmed));
                    cmd.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    cmd.Parameters.Add(new SqliteParameter("@date", businessDate));
                    cmd.Parameters.Add(new SqliteParameter("@version", _appVersion));
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                return noteId;
            },
            cancellationToken);
    }

    /// <summary>
    /// The branch-scoped list, newest first — this device's own branch.
    /// </summary>
    public async Task<IReadOnlyList<FeedbackNote>> ListThisBranchAsync(
        CancellationToken cancellationToken = default)
    {
        // Reads use a separate read connection and do not take the write gate.
        SqliteConnection connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        List<FeedbackNote> notes = [];
        SqliteCommand cmd = connection.CreateCommand();
        await using var commandScope = cmd.ConfigureAwait(false);
        cmd.CommandText = ListSql;
        // The branch id is bound in the same big-endian byte layout used when writing, so the blob
        // comparison in the WHERE clause matches.
        cmd.Parameters.Add(new SqliteParameter("@branch", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(branchId),
        });
        // At most 200 rows come back; older notes beyond that are not listed.
        cmd.Parameters.Add(new SqliteParameter("@limit", (long)ListLimit));

        SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            notes.Add(new FeedbackNote(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetString(5),
                reader.GetString(6)));
        }
        return notes;
    }

    private static SqliteParameter Blob(string name, Guid value)
        => new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };

    /// <summary>
    /// Freezes the instant taken in RaiseAsync for the business calendar.
    /// </summary>
    private sealed class FixedInstantClock(long unixMs) : IClock
    {
        public long UnixMillisecondsUtc() => unixMs;
    }
}

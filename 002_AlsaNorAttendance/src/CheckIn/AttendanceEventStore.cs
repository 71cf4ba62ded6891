using Microsoft.Data.Sqlite;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Ids;
using AlsaNor.Data;

namespace AlsaNor.Attendance.CheckIn;

/// <summary>
/// Recorded punches. Table: <c>attendance_events</c>, one row per punch, never updated or deleted.
/// A token records one punch (<c>token_text</c> is unique), and the same direction again within
/// <see cref="DuplicateDirectionWindowMs"/> of the employee's last punch is refused.
/// </summary>
public sealed class AttendanceEventStore
{
    /// <summary>What this store writes into <c>source</c>.</summary>
    public const string KioskSource = "Kiosk";

    /// <summary>
    /// How long after a punch the same direction again counts as a repeat ("recorded a little
    /// while ago", as the duplicate page says) rather than a new shift: five minutes.
    /// </summary>
    public const long DuplicateDirectionWindowMs = 5 * 60_000;

    private const string CreateTableSql = """
        CREATE TABLE IF NOT EXISTS attendance_events (
            id                 BLOB(16) PRIMARY KEY,
            employee_id        BLOB(16) NOT NULL,
            employee_full_name TEXT     NOT NULL,
            direction          TEXT     NOT NULL,
            occurred_at_utc    INTEGER  NOT NULL,
            source             TEXT     NOT NULL,
            remote_ip          TEXT     NULL,
            token_text         TEXT     NOT NULL UNIQUE,
            token_slot         INTEGER  NOT NULL,
            punctuality_code   TEXT     NULL,
            minutes_late       INTEGER  NULL,
            departure_code     TEXT     NULL,
            minutes_early      INTEGER  NULL
        );
        """;

    private const string ByTimeSql =
        "CREATE INDEX IF NOT EXISTS ix_attendance_events_time ON attendance_events (occurred_at_utc);";

    private const string ByEmployeeSql =
        "CREATE INDEX IF NOT EXISTS ix_attendance_events_employee ON attendance_events (employee_id, occurred_at_utc);";

    private const string SelectColumns = """
        SELECT id, employee_id, employee_full_name, direction, occurred_at_utc, source, remote_ip,
               punctuality_code, minutes_late, departure_code, minutes_early
          FROM attendance_events
        """;

    private readonly ISqliteWriteGate _writeGate;

    public AttendanceEventStore(ISqliteWriteGate writeGate)
    {
        ArgumentNullException.ThrowIfNull(writeGate);
        _writeGate = writeGate;
    }

    /// <summary>Raised after a punch is committed, on the thread that wrote it.</summary>
    public event EventHandler<AttendanceRecordedEventArgs>? Recorded;

    public Task EnsureSchemaAsync(CancellationToken cancellationToken = default) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            foreach (string sql in new[] { CreateTableSql, ByTimeSql, ByEmployeeSql })
            {
                using var command = WriteGate.CreateCommand(connection);
                command.CommandText = sql;
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            return true;
        }, cancellationToken);

    /// <summary>
    /// Writes one kiosk punch. The token check and the direction check run in the same gate call as
    /// the insert, so two phones cannot both pass them.
    /// </summary>
    public async Task<AttendanceEventWriteOutcome> CheckInAsync(
        QrTokenV1 token,
        string tokenText,
        Guid employeeId,
        string fullName,
        AttendanceDirection direction,
        long nowMs,
        string? remoteIp,
        AttendancePunctualityStamp? punctuality,
        CancellationToken cancellationToken,
        AttendanceDepartureStamp? departure = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(tokenText);
        ArgumentException.ThrowIfNullOrWhiteSpace(fullName);

        AttendanceEventWriteOutcome outcome = await _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            using (var used = WriteGate.CreateCommand(connection))
            {
                used.CommandText = "SELECT 1 FROM attendance_events WHERE token_text = @token;";
                used.Parameters.Add(new SqliteParameter("@token", tokenText));
                if (await used.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null)
                    return AttendanceEventWriteOutcome.AlreadyUsedToken;
            }

            using (var last = WriteGate.CreateCommand(connection))
            {
                last.CommandText = """
                    SELECT direction, occurred_at_utc FROM attendance_events
                     WHERE employee_id = @employee
                     ORDER BY occurred_at_utc DESC LIMIT 1;
                    """;
                last.Parameters.Add(new SqliteParameter("@employee", GuidBigEndian.ToBytes(employeeId)));
                using var reader = await last.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await reader.ReadAsync(ct).ConfigureAwait(false)
                    && reader.GetString(0) == direction.ToString()
                    && nowMs - reader.GetInt64(1) < DuplicateDirectionWindowMs)
                {
                    return AttendanceEventWriteOutcome.DuplicateDirection;
                }
            }

            using var insert = WriteGate.CreateCommand(connection);
            insert.CommandText = """
                INSERT INTO attendance_events
                    (id, employee_id, employee_full_name, direction, occurred_at_utc, source, remote_ip,
                     token_text, token_slot, punctuality_code, minutes_late, departure_code, minutes_early)
                VALUES (@id, @employee, @name, @direction, @now, @source, @ip,
                        @token, @slot, @pCode, @late, @dCode, @early);
                """;
            insert.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(Ids.NewId())));
            insert.Parameters.Add(new SqliteParameter("@employee", GuidBigEndian.ToBytes(employeeId)));
            insert.Parameters.Add(new SqliteParameter("@name", fullName));
            insert.Parameters.Add(new SqliteParameter("@direction", direction.ToString()));
            insert.Parameters.Add(new SqliteParameter("@now", nowMs));
            insert.Parameters.Add(new SqliteParameter("@source", KioskSource));
            insert.Parameters.Add(new SqliteParameter("@ip", (object?)remoteIp ?? DBNull.Value));
            insert.Parameters.Add(new SqliteParameter("@token", tokenText));
            insert.Parameters.Add(new SqliteParameter("@slot", (long)token.Slot));
            insert.Parameters.Add(new SqliteParameter("@pCode", (object?)punctuality?.Code ?? DBNull.Value));
            insert.Parameters.Add(new SqliteParameter("@late", (object?)punctuality?.MinutesLate ?? DBNull.Value));
            insert.Parameters.Add(new SqliteParameter("@dCode", (object?)departure?.Code ?? DBNull.Value));
            insert.Parameters.Add(new SqliteParameter("@early", (object?)departure?.MinutesEarly ?? DBNull.Value));
            await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return AttendanceEventWriteOutcome.Success;
        }, cancellationToken).ConfigureAwait(false);

        if (outcome == AttendanceEventWriteOutcome.Success)
            Recorded?.Invoke(this, new AttendanceRecordedEventArgs(employeeId, fullName, direction, nowMs));

        return outcome;
    }

    /// <summary>The newest <paramref name="count"/> punches, newest first.</summary>
    public IEnumerable<AttendanceEventRecord> ListRecent(int count) =>
        _writeGate.Execute(connection =>
        {
            using var command = WriteGate.CreateCommand(connection);
            command.CommandText = SelectColumns + " ORDER BY occurred_at_utc DESC LIMIT @count;";
            command.Parameters.Add(new SqliteParameter("@count", count));
            using var reader = command.ExecuteReader();
            var rows = new List<AttendanceEventRecord>();
            while (reader.Read())
                rows.Add(ReadRecord(reader));
            return rows;
        });

    /// <summary>Every punch in [<paramref name="fromUnixMsInclusive"/>, <paramref name="toUnixMsExclusive"/>), oldest first.</summary>
    public Task<IReadOnlyList<AttendanceEventRecord>> ListAllBetweenAsync(
        long fromUnixMsInclusive,
        long toUnixMsExclusive,
        CancellationToken cancellationToken = default) =>
        ListBetweenAsync(null, fromUnixMsInclusive, toUnixMsExclusive, cancellationToken);

    /// <summary>One employee's punches in [<paramref name="fromUnixMsInclusive"/>, <paramref name="toUnixMsExclusive"/>), oldest first.</summary>
    public Task<IReadOnlyList<AttendanceEventRecord>> ListForEmployeeBetweenAsync(
        Guid employeeId,
        long fromUnixMsInclusive,
        long toUnixMsExclusive,
        CancellationToken cancellationToken = default) =>
        ListBetweenAsync(employeeId, fromUnixMsInclusive, toUnixMsExclusive, cancellationToken);

    private Task<IReadOnlyList<AttendanceEventRecord>> ListBetweenAsync(
        Guid? employeeId,
        long fromUnixMsInclusive,
        long toUnixMsExclusive,
        CancellationToken cancellationToken) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            using var command = WriteGate.CreateCommand(connection);
            command.CommandText = SelectColumns + """

                 WHERE occurred_at_utc >= @from AND occurred_at_utc < @to
                   AND (@employee IS NULL OR employee_id = @employee)
                 ORDER BY occurred_at_utc;
                """;
            command.Parameters.Add(new SqliteParameter("@from", fromUnixMsInclusive));
            command.Parameters.Add(new SqliteParameter("@to", toUnixMsExclusive));
            command.Parameters.Add(new SqliteParameter("@employee", SqliteType.Blob)
            {
                Value = employeeId is { } id ? GuidBigEndian.ToBytes(id) : DBNull.Value,
            });
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var rows = new List<AttendanceEventRecord>();
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                rows.Add(ReadRecord(reader));
            return (IReadOnlyList<AttendanceEventRecord>)rows;
        }, cancellationToken);

    /// <summary>Expects the column order of <see cref="SelectColumns"/>.</summary>
    private static AttendanceEventRecord ReadRecord(SqliteDataReader reader) => new(
        GuidBigEndian.FromBytes((byte[])reader[0]),
        GuidBigEndian.FromBytes((byte[])reader[1]),
        reader.GetString(2),
        Enum.Parse<AttendanceDirection>(reader.GetString(3)),
        reader.GetInt64(4),
        reader.GetString(5),
        reader.IsDBNull(6) ? null : reader.GetString(6),
        AttendancePunctualityRule.FromStored(reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetInt64(8)),
        AttendanceDepartureRule.FromStored(reader.IsDBNull(9) ? null : reader.GetString(9), reader.IsDBNull(10) ? null : reader.GetInt64(10)));
}

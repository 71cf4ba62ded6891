using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data;

namespace AlsaNor.Attendance.Devices;

/// <summary>
/// Enrolled phones and their public keys. Table: <c>employee_devices</c>, created by
/// <see cref="EnsureSchemaAsync"/>.
/// </summary>
public sealed class EmployeeDeviceStore
{
    readonly AlsaNor.Data.ISqliteWriteGate _writeGate;

    const string CreateTableSql = """
        CREATE TABLE IF NOT EXISTS employee_devices (
            id                BLOB(16) PRIMARY KEY,
            -- attendance.db's own employee id, NOT the HR one. The two are different tables in
            -- different databases and AttendanceEventRecord records why.
            employee_id       BLOB(16) NOT NULL REFERENCES employees(id),
            -- Raw SPKI. The only secret-adjacent thing in this row, and it is not a secret.
            public_key_spki   BLOB     NOT NULL,
            -- «هاتف حسن» — what the revoke list shows, so an owner can tell two phones apart.
            device_label      TEXT     NOT NULL,
            platform          TEXT     NOT NULL,
            enrolled_at_utc   INTEGER  NOT NULL,
            last_used_at_utc  INTEGER  NULL,
            -- Kept, never deleted: «who used to be able to clock in on which phone» is a fact
            -- somebody may be judged by, and a DELETE would erase the answer.
            revoked_at_utc    INTEGER  NULL,
            -- The phone's own monotonic counter. See AcceptAssertionAsync for what a stall means.
            signature_counter INTEGER  NOT NULL DEFAULT 0
        );
        """;

    /// <summary>
    /// Because the key is unique, enrolling a key already on file makes the INSERT in EnrolAsync
    /// throw. This holds even when the key is on a revoked row or belongs to another employee.
    /// </summary>
    const string UniqueKeySql = """
        CREATE UNIQUE INDEX IF NOT EXISTS ux_employee_devices_key
            ON employee_devices (public_key_spki);
        """;

    /// <summary>
    /// This is a partial index over unrevoked rows. Revoked phones stay in the table but add
    /// nothing to it.
    /// </summary>
    const string ByEmployeeSql = """
        CREATE INDEX IF NOT EXISTS ix_employee_devices_employee
            ON employee_devices (employee_id) WHERE revoked_at_utc IS NULL;
        """;

    public EmployeeDeviceStore(AlsaNor.Data.ISqliteWriteGate writeGate)
    {
        ArgumentNullException.ThrowIfNull(writeGate);
        _writeGate = writeGate;
    }

    public Task EnsureSchemaAsync(CancellationToken cancellationToken = default) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            // The table must come first because both indexes name it. Every statement is IF NOT
            // EXISTS, so running this again on an existing database does nothing.
            foreach (string sql in new[] { CreateTableSql, UniqueKeySql, ByEmployeeSql })
            {
                using var command = WriteGate.CreateCommand(connection);
                command.CommandText = sql;
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // The return value is a placeholder, needed only because the gate expects a result.
            return true;
        }, cancellationToken);

    /// <summary>
    /// Enrols a phone's public key. A private key never reaches the server, so there is nothing
    /// secret to protect here beyond the key not being silently swapped — which the
    /// <c>public_key_spki</c> uniqueness guards against.
    /// </summary>
    public Task<Guid> EnrolAsync(
        Guid employeeId,
        byte[] publicKeySpki,
        string deviceLabel,
        string platform,
        long nowUtcMs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(publicKeySpki);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(platform);
        // Null is checked above. A zero-length array would pass that check and become a stored key
        // that is always empty.
        if (publicKeySpki.Length == 0)
        {
            throw new ArgumentException("An empty public key is not a key.", nameof(publicKeySpki));
        }

        // The id is made before entering the gate, so the value returned is the one written.
        // Version 7 ids are time-ordered, which keeps new keys near the end of the primary key.
        Guid id = Guid.CreateVersion7();
        return _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            using var command = WriteGate.CreateCommand(connection);
            command.CommandText =
                """
                INSERT INTO employee_devices
                    (id, employee_id, public_key_spki, device_label, platform,
                     enrolled_at_utc, signature_counter)
                VALUES (@id, @employee, @key, @label, @platform, @now, 0);
                """;
            // Ids are stored with GuidBigEndian and read back through FromBytes. Any other byte
            // layout here would make the reads and the WHERE comparisons miss the row.
            command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(id)));
            command.Parameters.Add(new SqliteParameter("@employee", GuidBigEndian.ToBytes(employeeId)));
            command.Parameters.Add(new SqliteParameter("@key", publicKeySpki));
            // Labels and platforms are stored trimmed, so values that differ only by surrounding
            // spaces are saved the same.
            command.Parameters.Add(new SqliteParameter("@label", deviceLabel.Trim()));
            command.Parameters.Add(new SqliteParameter("@platform", platform.Trim()));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return id;
        }, cancellationToken);
    }

    public Task<IReadOnlyList<EnrolledDevice>> ListAsync(
        Guid employeeId,
        CancellationToken cancellationToken = default) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            var rows = new List<EnrolledDevice>();
            using var command = WriteGate.CreateCommand(connection);
            // Newest enrolment first, both here and in ListActiveAsync, which keeps this order.
            // Revoked rows are included so the history of phones can be shown.
            command.CommandText =
                """
                SELECT id, employee_id, public_key_spki, device_label, platform,
                       enrolled_at_utc, last_used_at_utc, revoked_at_utc, signature_counter
                  FROM employee_devices
                 WHERE employee_id = @employee
                 ORDER BY enrolled_at_utc DESC;
                """;
            command.Parameters.Add(new SqliteParameter("@employee", GuidBigEndian.ToBytes(employeeId)));
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                rows.Add(new EnrolledDevice(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    GuidBigEndian.FromBytes((byte[])reader[1]),
                    (byte[])reader[2],
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt64(5),
                    reader.IsDBNull(6) ? null : reader.GetInt64(6),
                    reader.IsDBNull(7) ? null : reader.GetInt64(7),
                    reader.GetInt64(8)));
            }
            // The cast gives the lambda an IReadOnlyList result, so the gate's result type matches
            // the method's return type.
            return (IReadOnlyList<EnrolledDevice>)rows;
        }, cancellationToken);

    public async Task<IReadOnlyList<EnrolledDevice>> ListActiveAsync(
        Guid employeeId,
        CancellationToken cancellationToken = default)
    {
        // Filtering happens in memory on IsActive, on top of the full list.
        IReadOnlyList<EnrolledDevice> all = await ListAsync(employeeId, cancellationToken)
            .ConfigureAwait(false);
        var active = new List<EnrolledDevice>();
        foreach (EnrolledDevice device in all)
        {
            if (device.IsActive)
            {
                active.Add(device);
            }
        }
        return active;
    }

    /// <summary>
    /// Revokes a phone. One way: a revoked row is never made active again.
    /// </summary>
    public Task<bool> RevokeAsync(
        Guid deviceId,
        long nowUtcMs,
        CancellationToken cancellationToken = default) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            using var command = WriteGate.CreateCommand(connection);
            // The revoked_at_utc IS NULL guard keeps the first revocation time. Revoking twice
            // returns false on the second call instead of moving the timestamp forward.
            command.CommandText =
                """
                UPDATE employee_devices
                   SET revoked_at_utc = @now
                 WHERE id = @id AND revoked_at_utc IS NULL;
                """;
            command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(deviceId)));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            int affected = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // An unknown id also gives false, so false means only that nothing was changed.
            return affected == 1;
        }, cancellationToken);

    /// <summary>
    /// Records a presence assertion's signature counter — rejecting an assertion that does not
    /// advance it.
    ///
    /// This is the one place «the key is live» and «this assertion is fresh» become the same
    /// question, and the line that does it is this:
    /// <code>SET signature_counter = @counter WHERE id = @id AND @counter > signature_counter</code>
    /// — a SECOND successful clock-in from the same phone cannot replay the first one, because
    /// its counter is not greater, and an UPDATE that changes nothing has no effect.
    ///
    /// One deliberate asymmetry: a device enrolled with counter 0 and an assertion whose counter
    /// is also 0 is accepted, because «this authenticator does not implement a monotonic
    /// counter» (WebAuthn §6.1.1) is a real answer and refusing it would lock the owner out of a
    /// phone whose platform reports 0.
    /// </summary>
    public Task<bool> AcceptAssertionAsync(
        Guid deviceId,
        long presentedCounter,
        long nowUtcMs,
        CancellationToken cancellationToken = default) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            using var command = WriteGate.CreateCommand(connection);
            // Accepts only a strictly larger counter, so a replayed assertion matches no row. With
            // 5 stored, presenting 5 or 4 changes nothing and returns false, while 7 is stored and
            // later needs 8 or more. The zero-and-zero branch lets a phone that always reports 0
            // sign in every time, and storing any non-zero counter closes that branch for good.
            command.CommandText =
                """
                UPDATE employee_devices
                   SET signature_counter = @counter,
                       last_used_at_utc  = @now
                 WHERE id = @id
                   AND revoked_at_utc IS NULL
                   AND (@counter > signature_counter
                        OR (@counter = 0 AND signature_counter = 0));
                """;
            command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(deviceId)));
            command.Parameters.Add(new SqliteParameter("@counter", presentedCounter));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            // The row count is the only verdict. An unknown id, a revoked phone and a stale
            // counter all return false, and the caller cannot tell which one it was.
            int affected = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return affected == 1;
        }, cancellationToken);
}

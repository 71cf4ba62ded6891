/*
 * Manages the point-of-sale user accounts in the app_users table: lists them, checks PINs, and
 * creates or edits users from the settings screen. Plain reads open a connection from the read
 * source. PIN checks and settings changes run as callbacks inside the write gate's ExecuteAsync. A
 * PIN check writes even when it fails, because every outcome leaves an audit entry. Inside the
 * gate, each callback first works out the business date and the device id, then (for settings
 * changes) checks the acting user's permission, writes the row and appends an audit entry. The
 * audit id and the timestamp are fixed before the gate is entered, so the row update and its audit
 * entry share one instant.
 */
using System.Globalization;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.Identity;

/// <summary>
/// <see cref="IPinAuthenticator"/> backed by the <c>app_users</c> table. Every method is its own
/// unit of work: reads go through the pooled read connection, the single mutation through the
/// write gate — no transaction ever spans the hop to the UI.
///
/// Sign-in (<see cref="VerifyPinAsync"/>) does more than verify: on success it clears the failure
/// counter and stamps the last-login columns; on failure it adds one and, once the PIN policy
/// calls for it, sets a timed lockout. Every outcome — including unknown user and inactive account —
/// writes one audit entry, attributed to the attempted user (the attempt is the
/// event) and to the sign-in's own device as data written by that device. Numbers survive an app
/// restart: the counter is a column, not memory.
/// </summary>
public sealed class AppUserStore : IPinAuthenticator
{
    /// <summary>
    /// Every write and every PIN check goes through this gate. Its callbacks receive the
    /// SqliteConnection that they must use for all of their commands.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    /// <summary>
    /// Source of read-only connections for the list, existence and role queries. Nothing read
    /// through it is written back.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;
    /// <summary>
    /// Sampled once per public call, before the gate is entered. That one value is then used for
    /// updated_at_utc, lockout arithmetic, the business date and the audit timestamp.
    /// </summary>
    private readonly IClock _clock;

    public AppUserStore(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        // Checked eagerly so that a missing dependency fails at construction rather than on the
        // first sign-in.
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>Active, non-deleted users that can sign in (non-null PIN), display-name order.</summary>
    public async Task<IReadOnlyList<SignedInUser>> ListActiveWithPinAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        // The three filters define who can sign in. A soft-deleted, inactive or PIN-less user
        // never appears, so the picker only offers users that VerifyPinAsync could accept.
        command.CommandText = """
            SELECT id, username, display_name, role
              FROM app_users
             WHERE is_deleted = 0 AND is_active = 1 AND pin_hash IS NOT NULL
             ORDER BY display_name;
            """;
        var users = new List<SignedInUser>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ids are stored as big-endian GUID byte blobs and converted back here. Role text goes
            // through ActorAuthority's parser, so an unrecognised value surfaces here rather than
            // later.
            users.Add(new SignedInUser(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                ParseRole(reader.GetString(3))));
        }
        return users;
    }

    public async Task<bool> AnyUserExistsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        // SQLite's EXISTS yields the integer 0 or 1. The check covers every row, including
        // soft-deleted and inactive ones, so any row ever inserted makes this true.
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM app_users);";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync returns the integer boxed as an object. Convert.ToInt64 unboxes it
        // whatever its boxed integer type.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// A sign-in is the PinPurpose.SignIn variant of the shared check. Only this purpose stamps
    /// last_login_at_utc and last_login_device_id on success.
    /// </summary>
    public Task<PinVerifyResult> VerifyPinAsync(
        Guid appUserId, string pin, CancellationToken cancellationToken = default)
        => VerifyAsync(appUserId, pin, PinPurpose.SignIn, cancellationToken);

    /// <summary>
    /// Approval-step check (POS18): verifies <paramref name="pin"/> for the manager named by
    /// <paramref name="appUserId"/>, without a sign-in — so it deliberately does not stamp
    /// last-login. Shares the sign-in's lockout rules, and its audit entries are tagged as an
    /// approval rather than a sign-in.
    /// </summary>
    public Task<PinVerifyResult> VerifyApprovalPinAsync(
        Guid appUserId, string pin, CancellationToken cancellationToken = default)
        => VerifyAsync(appUserId, pin, PinPurpose.Approval, cancellationToken);

    /// <summary>
    /// The user's ACTIVE role, read fresh (POS18): a gated click re-reads this at the moment of
    /// invocation, so a manager whose account is deactivated or whose role is lowered mid-session
    /// is denied on the next click — not at their next sign-in. Null: no such live user (unknown,
    /// soft-deleted, or inactive).
    /// </summary>
    public async Task<PosRole?> ReadActiveRoleAsync(
        Guid appUserId, CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT role FROM app_users
             WHERE id = @id AND is_deleted = 0 AND is_active = 1;
            """;
        // The id must be encoded with the same big-endian byte layout as the stored blobs. A Guid
        // bound as-is would not match any row.
        command.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
        // ExecuteScalarAsync yields null when the filters leave no row. The pattern match turns
        // that into a null result, while a string role is parsed.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string role
            ? ParseRole(role)
            : null;
    }

    private Task<PinVerifyResult> VerifyAsync(
        Guid appUserId, string pin, PinPurpose purpose, CancellationToken cancellationToken)
    {
        // A null PIN throws before the gate is entered. An empty string is not rejected here and
        // goes on to PinCredential.Verify like any other wrong PIN.
        ArgumentNullException.ThrowIfNull(pin);
        // The audit id and the time are fixed outside the callback. Whatever the callback does,
        // the audit entry and the row update carry this one id and timestamp.
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // Verification runs under the write gate, not the read connection, because every branch
        // appends to the audit log and the wrong-PIN and success branches also update the user
        // row.
        return _gate.ExecuteAsync(
            WriteIntent.On("app_users", "audit_log", "audit_chain"),
            (connection, ct) => VerifyCoreAsync(connection, appUserId, pin, purpose, auditId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<PinVerifyResult> VerifyCoreAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, Guid appUserId, string pin,
        PinPurpose purpose, Guid auditId, long nowUtcMs, CancellationToken ct)
    {
        // Both the business date and the device id are read on the gate's connection, so they come
        // from the same database state the callback writes to.
        var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
        var (deviceId, _, _, _, _) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

        // These defaults stay in place when no row matches. Only found is consulted on that path,
        // so their values are never reported.
        var username = "";
        var displayName = "";
        var role = "";
        string? pinHash = null;
        var failedAttempts = 0;
        long? lockedUntilUtc = null;
        var isActive = false;
        var found = false;

        await using var select = WriteGate.CreateCommand(connection);
        // The query filters out soft-deleted rows but not inactive ones. A deleted user therefore
        // reads as unknown, while an inactive user can be reported as Inactive.
        select.CommandText = """
            SELECT username, display_name, role, pin_hash, failed_attempts, locked_until_utc, is_active
              FROM app_users
             WHERE id = @id AND is_deleted = 0;
            """;
        select.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
        await using (var reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                found = true;
                username = reader.GetString(0);
                displayName = reader.GetString(1);
                role = reader.GetString(2);
                // pin_hash and locked_until_utc are nullable columns. A null value means no PIN or
                // no lock, and it drives the NoPinSet and lock branches below.
                pinHash = reader.IsDBNull(3) ? null : reader.GetString(3);
                failedAttempts = reader.GetInt32(4);
                lockedUntilUtc = reader.IsDBNull(5) ? null : reader.GetInt64(5);
                isActive = reader.GetInt32(6) == 1;
            }
        }

        PinVerifyResult result;

        // The branches are tested in a fixed order, and the first match wins: unknown, inactive,
        // no PIN, locked, wrong PIN, success. An inactive user who is also locked is reported as
        // Inactive, and the PIN is never checked for any of the first four outcomes.
        if (!found)
        {
            await FailureAuditAsync(connection, auditId, nowUtcMs, businessDate, deviceId,
                appUserId, "unknown user", ct).ConfigureAwait(false);
            // No row exists, so the attempt count reported is 0 and nothing is written to
            // app_users. The audit entry is the only trace.
            result = new PinVerifyResult(PinVerifyOutcome.UnknownUser, null, null, 0);
        }
        else if (!isActive)
        {
            await FailureAuditAsync(connection, auditId, nowUtcMs, businessDate, deviceId,
                appUserId, "inactive user", ct).ConfigureAwait(false);
            // The stored counter is reported unchanged. Inactive and no-PIN failures never
            // increment failed_attempts.
            result = new PinVerifyResult(PinVerifyOutcome.Inactive, null, null, failedAttempts);
        }
        else if (pinHash is null)
        {
            await FailureAuditAsync(connection, auditId, nowUtcMs, businessDate, deviceId,
                appUserId, "no pin set", ct).ConfigureAwait(false);
            result = new PinVerifyResult(PinVerifyOutcome.NoPinSet, null, null, failedAttempts);
        }
        else if (lockedUntilUtc is { } until && until > nowUtcMs)
        {
            await FailureAuditAsync(connection, auditId, nowUtcMs, businessDate, deviceId,
                appUserId, "locked out", ct).ConfigureAwait(false);
            // While locked, the PIN is not verified and the counter is not incremented. Repeated
            // tries during a lock therefore cannot extend it.
            result = new PinVerifyResult(PinVerifyOutcome.LockedOut, null, until, failedAttempts);
        }
        else if (!PinCredential.Verify(pin, pinHash))
        {
            // Wrong PIN: the one row-level write in the failure path — persisted, so the
            // attempt count survives a restart.
            var attempts = failedAttempts + 1;
            // PinCredential decides the lockout length from the new attempt count, and a result of
            // 0 means no lock yet. For example, if it returned 60000 for attempt 5 at now =
            // 1,000,000, locked_until becomes 1,060,000.
            var lockMs = PinCredential.LockoutMillisecondsFor(attempts);
            long? newLockedUntil = lockMs == 0 ? null : nowUtcMs + lockMs;
            await using (var bump = WriteGate.CreateCommand(connection))
            {
                bump.CommandText = """
                    UPDATE app_users
                       SET failed_attempts = @attempts, locked_until_utc = @lockedUntil,
                           updated_at_utc = @now, row_version = row_version + 1
                     WHERE id = @id;
                    """;
                bump.Parameters.Add(new SqliteParameter("@attempts", attempts));
                // A null lock is bound as DBNull.Value, because SqliteParameter needs a database
                // null rather than a CLR null.
                bump.Parameters.Add(new SqliteParameter("@lockedUntil", (object?)newLockedUntil ?? DBNull.Value));
                bump.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                bump.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
                await bump.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The note carries the new count, so the audit trail shows the progression, for
            // example "wrong pin, attempt 3".
            await FailureAuditAsync(connection, auditId, nowUtcMs, businessDate, deviceId,
                appUserId, $"wrong pin, attempt {attempts}", ct).ConfigureAwait(false);
            // The attempt that triggers a lock is reported as LockedOut straight away, with its
            // end time, instead of as WrongPin.
            result = newLockedUntil is null
                ? new PinVerifyResult(PinVerifyOutcome.WrongPin, null, null, attempts)
                : new PinVerifyResult(PinVerifyOutcome.LockedOut, null, newLockedUntil, attempts);
        }
        else
        {
            await using var clear = WriteGate.CreateCommand(connection);
            // Both variants reset the counter and lock, so a correct PIN also clears failures left
            // by earlier tries. Only the sign-in variant records when and on which device the user
            // last logged in.
            clear.CommandText = purpose == PinPurpose.SignIn
                ? """
                  UPDATE app_users
                     SET failed_attempts = 0, locked_until_utc = NULL,
                         last_login_at_utc = @now, last_login_device_id = @deviceId,
                         updated_at_utc = @now, row_version = row_version + 1
                   WHERE id = @id;
                  """
                : """
                  UPDATE app_users
                     SET failed_attempts = 0, locked_until_utc = NULL,
                         updated_at_utc = @now, row_version = row_version + 1
                   WHERE id = @id;
                  """;
            clear.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            // @deviceId is bound for both variants, although only the sign-in text references it.
            clear.Parameters.Add(new SqliteParameter("@deviceId", GuidBigEndian.ToBytes(deviceId)));
            clear.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
            await clear.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // Unlike the failure entries, success is attributed to the user as AppUserId, because
            // the PIN has now proven who they are. The note "approval" separates approval checks
            // from sign-ins under the same Login action.
            await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                auditId, nowUtcMs, businessDate,
                AppUserId: appUserId, DeviceId: deviceId,
                Action: "Login", Severity: "Info",
                EntityType: "app_users", EntityId: appUserId,
                BeforeJson: "", AfterJson: "", AmountImpactMinor: null, Note: purpose == PinPurpose.SignIn ? "" : "approval"), ct).ConfigureAwait(false);
            // A successful result reports zero attempts, matching the counter that was just reset.
            result = new PinVerifyResult(PinVerifyOutcome.Ok,
                new SignedInUser(appUserId, username, displayName, ParseRole(role)), null, 0);
        }

        return result;
    }

    /// <summary>
    /// Settings screen create (POS18): insert an <c>app_users</c> row with an encoded PIN as a
    /// ledger-accounted local write. Authorised
    /// (<see cref="PosPermission.UserManage"/>); the username's uniqueness
    /// pre-check maps a duplicate to <see cref="DuplicateUsernameException"/>.
    /// </summary>
    public Task<Guid> CreateAsync(
        string username, string displayNameAr, PosRole role, string pin,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace input is rejected before any database work or hashing.
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayNameAr);
        ArgumentException.ThrowIfNullOrWhiteSpace(pin);
        // The trimmed username is what the duplicate check compares and what is stored, so " anna"
        // and "anna" collide.
        var trimmed = username.Trim();
        var appUserId = Ids.NewId();
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        // The PIN is encoded before the gate is entered, so the hashing work is not done inside
        // the gated callback.
        var pinHash = PinCredential.Encode(pin);

        return _gate.ExecuteAsync(
            WriteIntent.On("app_users", "audit_log", "audit_chain",
                "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                // The acting user's UserManage permission is checked on the gate's connection
                // before anything is inserted. A refusal ends the callback with no write.
                await ActorAuthority.RequireAsync(
                        connection, actingAppUserId, PosPermission.UserManage, ct)
                    .ConfigureAwait(false);
                var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                var (deviceId, _, _, _, _) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // A null exceptId means every existing row counts, including soft-deleted and
                // inactive users, so their usernames stay taken.
                await RequireUsernameFreeAsync(connection, trimmed, exceptId: null, ct).ConfigureAwait(false);

                await using var insert = WriteGate.CreateCommand(connection);
                // New users start active, with must_change_password set to 0. The same algorithm
                // label is written for both the password and the PIN columns, and the PIN hash is
                // the value encoded earlier.
                insert.CommandText = """
                    INSERT INTO app_users (
                        id, username, display_name, role,
                        password_hash, password_algo, password_updated_at_utc, must_change_password,
                        pin_hash, pin_algo, pin_updated_at_utc,
                        is_active, created_at_utc, updated_at_utc, updated_by_user_id)
                    VALUES (
                        @id, @username, @displayName, @role,
                        '', @algo, @now, 0,
                        @pinHash, @algo, @now,
                        1, @now, @now, @actor);
                    """;
                insert.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
                insert.Parameters.Add(new SqliteParameter("@username", trimmed));
                // The display name is trimmed just like the username, though no uniqueness check
                // applies to it.
                insert.Parameters.Add(new SqliteParameter("@displayName", displayNameAr.Trim()));
                insert.Parameters.Add(new SqliteParameter("@role", role.ToString()));
                insert.Parameters.Add(new SqliteParameter("@pinHash", pinHash));
                insert.Parameters.Add(new SqliteParameter("@algo", "pbkdf2-sha256"));
                insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                insert.Parameters.Add(new SqliteParameter("@actor", GuidBigEndian.ToBytes(actingAppUserId)));
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // The row snapshot is queued on the same connection after the insert, so it sees
                // the freshly written row.
                await RowSnapshotWriter.QueueAsync(
                    connection, "app_users", appUserId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                // The creation is attributed to the acting user, with the new user as the entity.
                // The note records the username and role, for example "anna as Cashier".
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    auditId, nowUtcMs, businessDate,
                    AppUserId: actingAppUserId, DeviceId: deviceId,
                    Action: "UserCreated", Severity: "Warning",
                    EntityType: "app_users", EntityId: appUserId,
                    BeforeJson: "", AfterJson: "", AmountImpactMinor: null, Note: $"{trimmed} as {role}"), ct).ConfigureAwait(false);
                // The id generated before the gate is returned, so the caller learns it only after
                // the insert and its audit entry have been written.
                return appUserId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Settings screen edit (POS18): change a user's role and/or active flag as a
    /// ledger-accounted local write with its Warning audit entry (a role grant is
    /// privilege-changing). Authorised (<see cref="PosPermission.UserManage"/>); the last-owner
    /// guard refuses any change that would leave no active Owner. PIN and display name are not in
    /// reach of this method.
    /// </summary>
    public Task SetRoleAndActivationAsync(
        Guid appUserId, PosRole role, bool isActive,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // As in the other writes, the audit id and time are fixed before the gate.
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("app_users", "audit_log", "audit_chain",
                "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                        connection, actingAppUserId, PosPermission.UserManage, ct)
                    .ConfigureAwait(false);
                var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                var (deviceId, _, _, _, _) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // The guard is skipped only when the result keeps the target an active Owner. For
                // any other change it asks whether another active Owner exists. With Owners A and
                // B, deactivating A passes (one other remains), but a later deactivation of B
                // throws.
                if (!(isActive && role == PosRole.Owner)
                    && await IsLastActiveOwnerAsync(connection, appUserId, ct).ConfigureAwait(false))
                {
                    throw new LastOwnerException(appUserId);
                }

                await using var update = WriteGate.CreateCommand(connection);
                update.CommandText = """
                    UPDATE app_users
                       SET role = @role, is_active = @active,
                           updated_at_utc = @now, updated_by_user_id = @actor,
                           row_version = row_version + 1
                     WHERE id = @id;
                    """;
                update.Parameters.Add(new SqliteParameter("@role", role.ToString()));
                update.Parameters.Add(new SqliteParameter("@active", isActive ? 1 : 0));
                update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                update.Parameters.Add(new SqliteParameter("@actor", GuidBigEndian.ToBytes(actingAppUserId)));
                update.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
                // Zero affected rows means no row has this id, which is reported as an unknown
                // user. This update does not filter on is_deleted.
                if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 0)
                {
                    throw new UnknownAppUserException(appUserId);
                }

                await RowSnapshotWriter.QueueAsync(
                    connection, "app_users", appUserId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                // The note records the new state, for example "deactivated, role Manager" or "role
                // Owner". Before/after JSON is left empty.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    auditId, nowUtcMs, businessDate,
                    AppUserId: actingAppUserId, DeviceId: deviceId,
                    Action: "RoleChanged", Severity: "Warning",
                    EntityType: "app_users", EntityId: appUserId,
                    BeforeJson: "", AfterJson: "", AmountImpactMinor: null, Note: isActive ? $"role {role}" : $"deactivated, role {role}"), ct).ConfigureAwait(false);
                // The gate's callback returns a value, so a dummy 0 is returned. The public method
                // exposes the result only as a Task.
                return 0;
            },
            cancellationToken);
    }

    /// <summary>
    /// Every user, any status, for the Settings screen (POS18) — unlike
    /// <see cref="ListActiveWithPinAsync"/> which backs the sign-in picker. Active users first,
    /// then display-name order.
    /// </summary>
    public async Task<IReadOnlyList<AppUserAccount>> ListAllAsync(CancellationToken cancellationToken = default)
    {
        // No filter is applied, so soft-deleted rows are listed too. is_active DESC puts active
        // (1) rows ahead of inactive (0) ones.
        var rows = new List<AppUserAccount>();
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, username, display_name, role, is_active
              FROM app_users
             ORDER BY is_active DESC, display_name;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new AppUserAccount(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                Enum.Parse<PosRole>(reader.GetString(3)),
                reader.GetInt32(4) != 0));
        }

        return rows;
    }

    /// <summary>
    /// Throws DuplicateUsernameException when any other row already holds the username. exceptId
    /// lets an edit exclude the user's own row.
    /// </summary>
    private static async Task RequireUsernameFreeAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, string username, Guid? exceptId, CancellationToken ct)
    {
        await using var check = WriteGate.CreateCommand(connection);
        // Two query texts are used so that the @except parameter is bound only when the query
        // references it.
        check.CommandText = exceptId is null
            ? "SELECT COUNT(*) FROM app_users WHERE username = @username;"
            : "SELECT COUNT(*) FROM app_users WHERE username = @username AND id <> @except;";
        check.Parameters.Add(new SqliteParameter("@username", username));
        if (exceptId is { } except)
        {
            check.Parameters.Add(new SqliteParameter("@except", GuidBigEndian.ToBytes(except)));
        }

        if (Convert.ToInt64(await check.ExecuteScalarAsync(ct).ConfigureAwait(false),
                CultureInfo.InvariantCulture) > 0)
        {
            throw new DuplicateUsernameException(username);
        }
    }

    private static async Task<bool> IsLastActiveOwnerAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, Guid appUserId, CancellationToken ct)
    {
        await using var count = WriteGate.CreateCommand(connection);
        // Counts other active, non-deleted Owners.
        // The current user's own state does not matter; the question is whether anyone else would
        // remain.
        count.CommandText = """
            SELECT COUNT(*) FROM app_users
             WHERE role = 'Owner' AND is_active = 1 AND is_deleted = 0 AND id <> @id;
            """;
        count.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
        var others = Convert.ToInt64(await count.ExecuteScalarAsync(ct).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        // True means no other active Owner would remain. The caller combines this with its own
        // check of whether the target stays an active Owner.
        return others == 0;
    }

    /// <summary>
    /// Settings screen PIN reset (POS18): replaces the user's PIN (encoded) as a
    /// ledger-accounted local write, and clears the failed-attempt counter so the new PIN starts
    /// unlocked. A missing or deleted user is a mapped exception; Warning audit entry
    /// (a PIN reset is privilege-changing).
    /// </summary>
    public Task SetPinAsync(
        Guid appUserId, string pin, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // The PIN is validated and encoded before entering the gate, just as in CreateAsync.
        ArgumentException.ThrowIfNullOrWhiteSpace(pin);
        var encoded = PinCredential.Encode(pin);
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("app_users", "audit_log", "audit_chain",
                "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                        connection, actingAppUserId, PosPermission.UserManage, ct)
                    .ConfigureAwait(false);
                var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                var (deviceId, _, _, _, _) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                await using var update = WriteGate.CreateCommand(connection);
                // Resetting the counter and lock alongside the new hash means a user locked out
                // under the old PIN can sign in at once with the new one. Soft-deleted rows are
                // excluded by the is_deleted filter.
                update.CommandText = """
                    UPDATE app_users
                       SET pin_hash = @hash, pin_algo = @algo, pin_updated_at_utc = @now,
                           failed_attempts = 0, locked_until_utc = NULL,
                           updated_at_utc = @now, updated_by_user_id = @actor,
                           row_version = row_version + 1
                     WHERE id = @id AND is_deleted = 0;
                    """;
                update.Parameters.Add(new SqliteParameter("@hash", encoded));
                update.Parameters.Add(new SqliteParameter("@algo", "pbkdf2-sha256"));
                update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                update.Parameters.Add(new SqliteParameter("@actor", GuidBigEndian.ToBytes(actingAppUserId)));
                update.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
                // Anything other than exactly one row, either a missing or a soft-deleted user,
                // throws after the update has run and before the snapshot and audit entry are
                // written.
                if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException($"No live app_users row with id {appUserId}.");
                }

                await RowSnapshotWriter.QueueAsync(
                    connection, "app_users", appUserId, actingAppUserId, nowUtcMs, ct).ConfigureAwait(false);
                // The action RoleChanged is shared with SetRoleAndActivationAsync. The "pin set"
                // note is what distinguishes a PIN reset in the audit trail.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    auditId, nowUtcMs, businessDate,
                    AppUserId: actingAppUserId, DeviceId: deviceId,
                    Action: "RoleChanged", Severity: "Warning",
                    EntityType: "app_users", EntityId: appUserId,
                    BeforeJson: "", AfterJson: "", AmountImpactMinor: null, Note: "pin set"), ct).ConfigureAwait(false);
                return 0;
            },
            cancellationToken);
    }

    /// <summary>
    /// Settings screen unlock (POS18): clears the failed-attempt counter and the lockout as a
    /// ledger-accounted local write — the screen's "unlock" path. Authorised
    /// (<see cref="PosPermission.ResetLockout"/>); Warning audit entry.
    /// </summary>
    public Task ResetLockoutAsync(
        Guid appUserId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("app_users", "audit_log", "audit_chain",
                "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                // Here the business date and device are read before the permission check. As in
                // the other writes, the refusal still comes before the update.
                var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                var (deviceId, _, _, _, _) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // This method requires ResetLockout rather than UserManage, so a role may unlock
                // users without being able to create or edit them.
                await ActorAuthority.RequireAsync(
                        connection, actingAppUserId, PosPermission.ResetLockout, ct)
                    .ConfigureAwait(false);

                await using var update = WriteGate.CreateCommand(connection);
                update.CommandText = """
                    UPDATE app_users
                       SET failed_attempts = 0, locked_until_utc = NULL,
                           updated_at_utc = @now, updated_by_user_id = @actor,
                           row_version = row_version + 1
                     WHERE id = @id AND is_deleted = 0;
                    """;
                update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                update.Parameters.Add(new SqliteParameter("@actor", GuidBigEndian.ToBytes(actingAppUserId)));
                update.Parameters.Add(new SqliteParameter("@id", GuidBigEndian.ToBytes(appUserId)));
                // Only a live, non-deleted row can be unlocked. Zero affected rows raises the same
                // exception as SetPinAsync.
                if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException($"No live app_users row with id {appUserId}.");
                }

                // The audit entry records who unlocked which user. There is no note, because the
                // cleared columns are fixed.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    auditId, nowUtcMs, businessDate,
                    AppUserId: actingAppUserId, DeviceId: deviceId,
                    Action: "LockoutReset", Severity: "Warning",
                    EntityType: "app_users", EntityId: appUserId, BeforeJson: "", AfterJson: "", AmountImpactMinor: null, Note: ""), ct).ConfigureAwait(false);
                return 0;
            },
            cancellationToken);
    }

    // Failure outcomes carry no actor — no person was authenticated — but are still attributed
    // to the attempted user (the attempt is the event) and to the sign-in's own device, which is
    // data THIS device wrote.
    private static Task FailureAuditAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, Guid auditId, long nowUtcMs, string businessDate,
        Guid deviceId, Guid attemptedUserId, string note, CancellationToken ct) =>
        AuditLogWriter.AppendAsync(connection, new AuditEntry(
            auditId, nowUtcMs, businessDate,
            AppUserId: null, DeviceId: deviceId,
            Action: "LoginFailed", Severity: "Warning",
            EntityType: "app_users", EntityId: attemptedUserId, BeforeJson: "", AfterJson: "", AmountImpactMinor: null, Note: note), ct);

    /// <summary>
    /// The tenant's time zone and day cutoff come from the same connection. The business date is
    /// computed for the given instant, not for the wall clock.
    /// </summary>
    private static async Task<string> BusinessDateAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, long nowUtcMs, CancellationToken ct)
    {
        var tenant = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // The pinned clock makes the calendar use nowUtcMs, so the business date in an audit entry
        // always matches that entry's timestamp, even if the call crosses a day boundary while
        // waiting on the gate.
        return new BusinessCalendar(new FixedInstantClock(nowUtcMs), tenant.TimeZoneId,
            tenant.DayCutoffMinutes).BusinessDate();
    }

    /// <summary>role text → <see cref="PosRole"/>; parsing lives in <see cref="ActorAuthority.ParseRole"/>.</summary>
    private static PosRole ParseRole(string role) => ActorAuthority.ParseRole(role);

    /// <summary>Non-wall clock pinned to one instant, so a calculation's dates match its audit entry.</summary>
    private sealed class FixedInstantClock(long ms) : IClock
    {
        /// <summary>
        /// It returns the same captured value on every call.
        /// </summary>
        public long UnixMillisecondsUtc() => ms;
    }

    /// <summary>
    /// Which kind of PIN check is being recorded: a sign-in (stamps last-login columns) or an
    /// approval (does not) — both share the one lockout policy.
    /// </summary>
    private enum PinPurpose
    {
        /// <summary>
        /// Sign-in is the only purpose that writes the last-login columns on success.
        /// </summary>
        SignIn,
        /// <summary>
        /// An approval verifies a PIN and resets or advances the same counter, but it does not
        /// stamp the last-login columns.
        /// </summary>
        Approval,
    }
}

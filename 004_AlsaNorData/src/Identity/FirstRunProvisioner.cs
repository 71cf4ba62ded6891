using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Identity;

/// <summary>
/// Creates the first Owner account and the pharmacy's own details —
/// the procedure the first-run screen calls, and nothing else.
/// </summary>
/// <remarks>
/// <para>
/// One gate operation, not two: the account row and the tenant row
/// both have to exist, or the very next sign-in prints an invoice
/// under nothing, and a failure between the two must not leave an
/// owner row that a later "no users yet?" check would then see as
/// evidence that setup already happened.
/// </para>
/// <para>
/// Refuses when <c>app_users</c> already has a row, re-checking inside
/// the gate.
/// </para>
/// <para>
/// The password column gets the hash of a random secret that is never
/// written down, not an empty string: a blank here would mean the
/// sign-in box is a second way in for the one account meant to be safe.
/// </para>
/// </remarks>
public sealed class FirstRunProvisioner
{
    /// <summary>
    /// The first account's username. Fixed, because the first-run
    /// screen does not ask for one.
    /// </summary>
    public const string OwnerUsername = "owner";

    public const string OwnerDisplayNameAr = "المالك";

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public FirstRunProvisioner(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// The account that was just created. The first-run screen collects
    /// a PIN and only a PIN, so the password column holds a hash nobody
    /// can hand in, and <c>must_change_password</c> is set.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="details"/> fails <see cref="FirstRunDetails.ValidateAr"/>.
    /// </exception>
    /// <exception cref="FirstRunAlreadyCompletedException">
    /// <c>app_users</c> already holds a row.
    /// </exception>
    public Task<SignedInUser> ProvisionAsync(
        FirstRunDetails details,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(details);

        if (details.ValidateAr() is { } problem)
        {
            throw new ArgumentException(problem, nameof(details));
        }

        var ownerId = Ids.NewId();
        var userAuditId = Ids.NewId();
        var tenantAuditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // Hashed outside the gate: PBKDF2 at 100000 iterations is slow, and doing it here keeps
        // that cost out of the time the write gate is held.
        var pinHash = PinCredential.Encode(details.Pin);

        // A password column that cannot be signed in with, rather than
        // the PIN used twice.
        var passwordHash = PinCredential.Encode(UnusablePasswordSecret());

        // Every table written below is named in the intent; all reads and writes happen inside
        // this one callback, so they commit or fail together.
        return _gate.ExecuteAsync(
            WriteIntent.On("app_users", "tenant", "audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                // Checked again inside the gate because a check made before it could be overtaken
                // by another first run finishing in between; two owners would otherwise both be
                // created.
                await RefuseIfAnyUserExistsAsync(connection, ct).ConfigureAwait(false);

                // The business date is computed from the same instant stamped on the rows, so both
                // audit entries and the rows agree even if the day cutoff falls during the call.
                var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct)
                    .ConfigureAwait(false);

                var (deviceId, _, _, _, _) = await SaleContextReader
                    .ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // Read before any write so a missing tenant row throws before the owner row
                // exists, although the gate would undo it anyway.
                var tenantId = await ReadTenantIdAsync(connection, ct).ConfigureAwait(false);

                // The owner is inserted before the tenant update because the update records this
                // owner's id as the one who made the change.
                await InsertOwnerAsync(
                        connection, ownerId, pinHash, passwordHash, nowUtcMs, deviceId, ct)
                    .ConfigureAwait(false);

                await UpdateTenantAsync(
                        connection, details, nowUtcMs, ownerId, deviceId, ct)
                    .ConfigureAwait(false);

                // ActorAppUserId is null because nobody was signed in when the account was made;
                // the new owner is the target, not the actor.
                await AuditLogWriter.AppendAsync(
                        connection,
                        new AuditEntry(
                            Id: userAuditId,
                            OccurredAtUnixMs: nowUtcMs,
                            BusinessDate: businessDate,
                            AppUserId: null,
                            DeviceId: deviceId,
                            Action: AuditAction.UserCreated,
                            Severity: AuditSeverity.Warning,
                            EntityType: "app_users",
                            EntityId: ownerId,
                            BeforeJson: string.Empty,
                            AfterJson: string.Empty,
                            AmountImpactMinor: null,
                            Note: "first run: owner account created on an install with no users"),
                        ct)
                    .ConfigureAwait(false);

                await AuditLogWriter.AppendAsync(
                        connection,
                        new AuditEntry(
                            Id: tenantAuditId,
                            OccurredAtUnixMs: nowUtcMs,
                            BusinessDate: businessDate,
                            AppUserId: null,
                            DeviceId: deviceId,
                            Action: AuditAction.SettingChanged,
                            Severity: AuditSeverity.Warning,
                            EntityType: "tenant",
                            EntityId: tenantId,
                            BeforeJson: string.Empty,
                            AfterJson: string.Empty,
                            AmountImpactMinor: null,
                            Note: "first run: pharmacy name, phone and address"),
                        ct)
                    .ConfigureAwait(false);

                return new SignedInUser(
                    ownerId, OwnerUsername, OwnerDisplayNameAr, PosRole.Owner);
            },
            cancellationToken);
    }

    /// <summary>
    /// Random and never written down, for an account whose only
    /// credential is the PIN the owner just typed next to it.
    /// </summary>
    private static string UnusablePasswordSecret()
    {
        // 32 random bytes give a 44-character Base64 string that is never stored or returned, so
        // no caller can present it.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    }

    private static async Task RefuseIfAnyUserExistsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM app_users);
            """;

        // EXISTS yields 0 or 1 as an integer; Convert handles the boxed Int64 the provider
        // returns.
        var exists = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            System.Globalization.CultureInfo.InvariantCulture);

        if (exists == 1)
        {
            throw new FirstRunAlreadyCompletedException();
        }
    }

    private static async Task<Guid> ReadTenantIdAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT id FROM tenant WHERE singleton_guard = 1;
            """;

        // A missing row gives null, not a byte array, so the type pattern also catches an unseeded
        // database.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            is not byte[] idBytes)
        {
            throw new InvalidOperationException(
                "The tenant row is missing; the database was never seeded.");
        }

        // Ids are stored as big-endian blobs, and the same conversion is used for writing in
        // InsertOwnerAsync.
        return GuidBigEndian.FromBytes(idBytes);
    }

    private static async Task InsertOwnerAsync(
        SqliteConnection connection,
        Guid ownerId,
        string pinHash,
        string passwordHash,
        long nowUtcMs,
        Guid deviceId,
        CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        // must_change_password is 1 so the owner is asked for a real password later; both hashes
        // share the algo parameter since both come from PinCredential.
        command.CommandText = """
            INSERT INTO app_users (
                id, username, display_name, role,
                password_hash, password_algo, password_updated_at_utc, must_change_password,
                pin_hash, pin_algo, pin_updated_at_utc,
                is_active, created_at_utc, updated_at_utc, updated_by_device_id)
            VALUES (
                @id, @username, @displayName, 'Owner',
                @passwordHash, @algo, @now, 1,
                @pinHash, @algo, @now,
                1, @now, @now, @deviceId);
            """;

        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(ownerId),
        });
        command.Parameters.Add(new SqliteParameter("@username", OwnerUsername));
        command.Parameters.Add(new SqliteParameter("@displayName", OwnerDisplayNameAr));
        command.Parameters.Add(new SqliteParameter("@passwordHash", passwordHash));
        command.Parameters.Add(new SqliteParameter("@pinHash", pinHash));
        command.Parameters.Add(new SqliteParameter("@algo", PinCredential.Algorithm));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@deviceId", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(deviceId),
        });

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task UpdateTenantAsync(
        SqliteConnection connection,
        FirstRunDetails details,
        long nowUtcMs,
        Guid ownerId,
        Guid deviceId,
        CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);

        // The three lines the first-run screen collected — the rest of
        // the tenant row is left as it is.
        command.CommandText = """
            UPDATE tenant
               SET pharmacy_name_ar = @name, phone = @phone, address = @address,
                   updated_at_utc = @now, updated_by_user_id = @actor,
                   updated_by_device_id = @deviceId, row_version = row_version + 1
             WHERE singleton_guard = 1;
            """;

        // Nothing to mask: the operator is entering these in front of
        // them, and they are printed in the clear on every invoice.
        command.Parameters.Add(new SqliteParameter("@name", details.PharmacyNameAr.Trim()));
        command.Parameters.Add(new SqliteParameter("@phone", details.Phone.Trim()));
        command.Parameters.Add(new SqliteParameter("@address", details.Address.Trim()));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@actor", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(ownerId),
        });
        command.Parameters.Add(new SqliteParameter("@deviceId", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(deviceId),
        });

        // Exactly one row must match the singleton guard; zero means the seed row is absent, and
        // the whole gate operation fails with it.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException(
                "The tenant row is missing; the database was never seeded.");
        }
    }

    private static async Task<string> BusinessDateAsync(
        SqliteConnection connection,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        var tenant = await SaleContextReader
            .ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);

        // A fixed clock makes the calendar answer for nowUtcMs rather than for whenever it next
        // reads the time.
        var calendar = new BusinessCalendar(
            new FixedInstantClock(nowUtcMs), tenant.TimeZoneId, tenant.DayCutoffMinutes);

        return calendar.BusinessDate();
    }

    private sealed class FixedInstantClock : IClock
    {
        private readonly long _ms;

        public FixedInstantClock(long ms)
        {
            _ms = ms;
        }

        public long UnixMillisecondsUtc() => _ms;
    }
}

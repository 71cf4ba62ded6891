using System;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// Writes the initial rows a brand-new main database needs before anything can start: one
/// branch, one tenant and this device, through seed-once.sql, and catches up the default
/// settings through seed-settings.sql. Both run through the main database's write gate,
/// each declaring the tables it writes.
/// </summary>
public sealed class MainDatabaseSeeder
{
    /// <summary>
    /// All writes go through the gate, and each call names its tables in a WriteIntent before
    /// running.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    /// <param name="gate">The main database's write gate.</param>
    /// <param name="clock">Wall clock, used for the seeded rows' timestamps.</param>
    public MainDatabaseSeeder(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// The first-row defaults, or a no-op if the main database is already initialised.
    /// Safe to call unconditionally at startup.
    /// </summary>
    /// <returns>True if anything was written; false if the database was already initialised.</returns>
    public Task<bool> SeedIfEmptyAsync(CancellationToken cancellationToken = default)
    {
        // The timestamp, device ID and device code are fixed before the gate runs. Even when the
        // database turns out to be seeded already and nothing is written, a fresh device ID is
        // still generated and then thrown away.
        var now = _clock.UnixMillisecondsUtc();
        var deviceId = Ids.NewId();
        var deviceCode = DeviceCodeFor(deviceId);

        // Every table the seed inserts into or updates.
        string[] tables =
        [
            "branches", "tenant",
            "devices",
            "sync_gate", "sync_state",
            "number_sequences", "item_categories", "dosage_forms",
            "app_settings",
        ];
        // The seeded check and the insert run inside the same gate callback, so a second seeder
        // cannot get in between the check and the write.
        return _gate.ExecuteAsync(WriteIntent.On(tables), async (connection, ct) =>
        {
            // Returns false when every once-only table already has rows. It throws when only some
            // of them do, so a half-seeded database never reaches seed-once.sql.
            if (await AlreadySeededAsync(connection, ct).ConfigureAwait(false))
            {
                return false;
            }

            await using var command = WriteGate.CreateCommand(connection);
            command.CommandText = SchemaSql.Read("seed-once.sql");
            command.Parameters.Add(new SqliteParameter("@now", now));
            // Branch and tenant IDs are fixed constants shared by every install. The device ID is
            // new on each seed, which gives every database its own device identity.
            command.Parameters.Add(Blob("@branchId", SeedIds.DefaultBranch));
            command.Parameters.Add(Blob("@tenantId", SeedIds.Tenant));
            command.Parameters.Add(Blob("@deviceId", deviceId));
            command.Parameters.Add(new SqliteParameter("@deviceCode", deviceCode));
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Runs seed-settings.sql to fill in the default app_settings rows.
    /// Safe to call unconditionally at startup.
    /// </summary>
    /// <returns>The number of rows written.</returns>
    public Task<int> ApplySettingDefaultsAsync(CancellationToken cancellationToken = default)
    {
        var now = _clock.UnixMillisecondsUtc();

        // This runs without a seeded check, so it is called at every startup. seed-settings.sql
        // has to be safe to run again over rows that already exist.
        string[] tables = ["app_settings"];
        return _gate.ExecuteAsync(WriteIntent.On(tables), async (connection, ct) =>
        {
            await using var command = WriteGate.CreateCommand(connection);
            command.CommandText = SchemaSql.Read("seed-settings.sql");
            command.Parameters.Add(new SqliteParameter("@now", now));
            // A count of zero is the normal result once every default setting is present.
            return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// The tables whose once-only rows decide whether the database is seeded: all empty
    /// means not seeded, all filled means seeded, and anything in between is a half-seeded
    /// database that the seed refuses, naming every table involved.
    /// </summary>
    private static readonly string[] OnceOnlyTables = ["branches", "tenant", "devices", "sync_gate"];

    /// <summary>
    /// The tables are counted in the same order as OnceOnlyTables, because the results are matched
    /// to names by column index. A table added to the array needs a matching subquery in the same
    /// position.
    /// </summary>
    private static async Task<bool> AlreadySeededAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT (SELECT COUNT(*) FROM branches), (SELECT COUNT(*) FROM tenant),
                   (SELECT COUNT(*) FROM devices),  (SELECT COUNT(*) FROM sync_gate);
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);

        // Example: counts of 1, 1, 0, 0 give present as branches, tenant and missing as devices,
        // sync_gate, which leads to the exception below.
        var present = OnceOnlyTables.Where((_, i) => reader.GetInt64(i) > 0).ToArray();
        var missing = OnceOnlyTables.Where((_, i) => reader.GetInt64(i) == 0).ToArray();
        // Every table empty means a new database, and seeding goes ahead.
        if (missing.Length == OnceOnlyTables.Length)
        {
            return false;
        }

        if (present.Length == OnceOnlyTables.Length)
        {
            return true;
        }

        throw new InvalidOperationException(string.Format(
            CultureInfo.InvariantCulture,
            "This database is half seeded and cannot be repaired by seeding it again: {0} already hold their once-only rows while {1} are empty. Re-running the seed would collide on the first table that still has its row and fail with a UNIQUE constraint naming a table nobody deleted, at every launch. Restore the file from backup, or delete alsanor.db and let a fresh install seed it — noting that a new devices.id means a new device identity to the server.",
            string.Join(", ", present),
            string.Join(", ", missing)));
    }

    /// <summary>
    /// "D" followed by the first four Crockford Base32 characters of the last eight bytes
    /// of the device ID's big-endian binary.
    /// </summary>
    internal static string DeviceCodeFor(Guid deviceId)
    {
        // The bytes are put in big-endian order so the code depends only on the GUID value and not
        // on the platform's Guid byte layout. Skipping the first eight bytes also skips the
        // leading timestamp part of the ID.
        var bytes = GuidBigEndian.ToBytes(deviceId);
        var encoded = CrockfordBase32.Encode(bytes.AsSpan(8));
        // Four Base32 characters hold 20 bits, so two devices can end up with the same code. The
        // device ID, not this code, is what tells devices apart.
        return "D" + encoded[..4];
    }

    /// <summary>
    /// IDs are stored as 16-byte big-endian blobs, the same layout DeviceCodeFor reads.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    /// <summary>
    /// Every seeded database gets these same IDs, so changing them would make new installs disagree
    /// with existing ones about their branch and tenant.
    /// </summary>
    public static class SeedIds
    {
        /// <summary>The branch a newly seeded database starts with.</summary>
        public static readonly Guid DefaultBranch = new("01984a2c-0000-7000-a000-000000000001");

        public static readonly Guid Tenant = new("01984a2c-0000-7000-a000-000000000002");
    }
}

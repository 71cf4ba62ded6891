using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Sync.Wire;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>The till's current proof of subscription — just the parts the till acts on.</summary>
/// <remarks>
/// <see cref="Verified"/> is <see langword="true"/> when this snapshot came out of a JWS that verified against the stored
/// key, and <see langword="false"/> for the default published when a stored lease does not verify.
/// </remarks>
public sealed record LicenceSnapshot(
    string TenantId,
    string Status,
    long? PaidUntilUnixMs,
    long LeaseUntilUnixMs,
    long IssuedAtUnixMs,
    bool Verified);

/// <summary>
/// The persisted lease + the pinned server key, and the one read-through the till's enforcement points use.
/// </summary>
/// <remarks>
/// The two <c>app_settings</c> rows — <c>licence.lease</c> (the JWS) and <c>licence.server_key</c> (the key it verified
/// under) — are written together. Writes route through the shared <see cref="IMainDbWriteGate"/>.
/// </remarks>
public sealed class LicenceStore
{
    /// <summary><c>app_settings</c> key for the current signed lease.</summary>
    public const string LeaseKey = "licence.lease";

    /// <summary><c>app_settings</c> key for the pinned SPKI (standard base64).</summary>
    public const string ServerKeyKey = "licence.server_key";

    /// <summary>
    /// The IN filter matters, because the loop below treats every row that is not the lease as the
    /// key.
    /// </summary>
    private const string ReadSql =
        "SELECT setting_key, setting_value FROM app_settings WHERE setting_key IN ('licence.lease', 'licence.server_key');";

    /// <summary>
    /// On conflict only the value and the stamp change, so an existing row keeps its value_type,
    /// scope and is_secret.
    /// </summary>
    private const string UpsertSql = """
        INSERT INTO app_settings (setting_key, setting_value, value_type, scope, is_secret, updated_at_utc)
        VALUES ($key, $value, 'string', 'Device', 0, $now)
        ON CONFLICT(setting_key) DO UPDATE SET setting_value = excluded.setting_value, updated_at_utc = excluded.updated_at_utc;
        """;

    private readonly IMainDbConnectionSource _reads;
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;
    private readonly ILogger<LicenceStore> _log;
    /// <summary>
    /// Volatile so that readers on other threads see the newest published snapshot without taking a
    /// lock.
    /// </summary>
    private volatile LicenceSnapshot? _current;

    /// <summary>Creates a store over the till's read source and write gate, stamping each stored row from <paramref name="clock"/>.</summary>
    public LicenceStore(IMainDbConnectionSource reads, IMainDbWriteGate gate, IClock clock, ILogger<LicenceStore> log)
    {
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _reads = reads;
        _gate = gate;
        _clock = clock;
        _log = log;
    }

    /// <summary>Raised after a new snapshot has been published.</summary>
    public event EventHandler? Changed;

    /// <summary>The last published snapshot; <see langword="null"/> until one has been published.</summary>
    public LicenceSnapshot? Current => _current;

    /// <summary>
    /// Reads the stored lease and key (startup), verifies what it reads, and publishes it. A stored lease that does not
    /// verify publishes the unverified default.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Only SQLite and invalid-operation faults are swallowed, so cancellation still reaches
        // the caller.
        try
        {
            string? lease = null;
            string? key = null;
            await using (var connection = _reads.OpenRead())
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = ReadSql;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (reader.GetString(0) == LeaseKey)
                    {
                        lease = reader.GetString(1);
                    }
                    else
                    {
                        key = reader.GetString(1);
                    }
                }
            }

            // Current stays null here, which keeps "nothing stored" apart from a stored lease that
            // failed to verify.
            if (lease is null)
            {
                return; // nothing stored yet — nothing is published
            }

            // A stored lease whose key is missing, unreadable or does not verify it still
            // publishes the unverified default and raises Changed. That default says "active" with
            // a lease-until of 0, so consumers must look at Verified.
            Publish(Verify(lease, key) ?? Unverified());
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // A store that cannot be read publishes nothing — the till keeps whatever it was showing.
            _log.LogWarning(ex, "The stored licence could not be read; the till stays as it was.");
        }
    }

    /// <summary>
    /// Takes a lease exactly as the cloud returned it. Nothing is written and nothing is published unless the signature
    /// verifies under the key the response carried.
    /// </summary>
    /// <returns><see langword="true"/> when the lease was verified and stored.</returns>
    public async Task<bool> AcceptAsync(LicenceResponse response, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(response);

        byte[] spki;
        try
        {
            // A null key becomes the empty string and decodes to zero bytes without a
            // FormatException, and Verify then rejects it as empty. The decoded bytes only feed
            // the kid in the key-change log.
            spki = Convert.FromBase64String(response.PublicKey ?? string.Empty);
        }
        catch (FormatException)
        {
            _log.LogWarning("The licence answer carried an unreadable server key; the stored lease is kept.");
            return false;
        }

        // The lease is checked under the key carried in the same answer, not under the pinned one,
        // so a new server key is taken whenever its own lease verifies.
        var snapshot = Verify(response.Lease, response.PublicKey);
        if (snapshot is null)
        {
            _log.LogWarning("The licence answer did not verify under its own key; the stored lease is kept.");
            return false;
        }

        var pinned = await ReadPinnedKeyAsync(cancellationToken).ConfigureAwait(false);
        // A changed key is only logged, never refused. The comparison is on the base64 text, and a
        // first accept with nothing pinned logs nothing.
        if (pinned is not null && !string.Equals(pinned, response.PublicKey, StringComparison.Ordinal))
        {
            _log.LogWarning(
                "The server's licence key changed (kid {Kid}); it came on an authenticated answer, so it is re-pinned.",
                LicenceJws.KidOf(spki));
        }

        // Both rows get the same stamp.
        var now = _clock.UnixMillisecondsUtc();
        await _gate.ExecuteAsync(
            WriteIntent.On("app_settings"),
            async (connection, ct) =>
            {
                // Both rows are written inside one gate call, key first. Verify returned a
                // snapshot, so PublicKey is non-empty here.
                await UpsertAsync(connection, ServerKeyKey, response.PublicKey!, now, ct).ConfigureAwait(false);
                await UpsertAsync(connection, LeaseKey, response.Lease, now, ct).ConfigureAwait(false);
                return 0;
            },
            cancellationToken).ConfigureAwait(false);

        // Publishing comes after the write, so a write that throws publishes nothing.
        Publish(snapshot);
        return true;
    }

    // The pinned key, as the raw base64 text it was written from (or null).
    private async Task<string?> ReadPinnedKeyAsync(CancellationToken cancellationToken)
    {
        await using var connection = _reads.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT setting_value FROM app_settings WHERE setting_key = 'licence.server_key';";
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    private static async Task UpsertAsync(SqliteConnection connection, string key, string value, long now, CancellationToken cancellationToken)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = UpsertSql;
        command.Parameters.Add(new SqliteParameter("$key", key));
        command.Parameters.Add(new SqliteParameter("$value", value));
        command.Parameters.Add(new SqliteParameter("$now", now));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private void Publish(LicenceSnapshot snapshot)
    {
        // Assigned before the event so that handlers reading Current see the new snapshot.
        // Handlers run synchronously on the publishing thread.
        _current = snapshot;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // No tenant, no paid-until date, no lease, not verified.
    private static LicenceSnapshot Unverified() => new(
        TenantId: string.Empty, Status: "active", PaidUntilUnixMs: null,
        LeaseUntilUnixMs: 0, IssuedAtUnixMs: 0, Verified: false);

    // A missing or unreadable key, a lease that does not verify, or a lease without a readable lease-until date gives null.
    private static LicenceSnapshot? Verify(string lease, string? keyB64)
    {
        if (string.IsNullOrEmpty(keyB64))
        {
            return null;
        }

        byte[] key;
        try
        {
            key = Convert.FromBase64String(keyB64);
        }
        catch (FormatException)
        {
            return null;
        }

        // Lease-until is required, paid-until may be absent, and issued-at falls back to 0.
        // ParseMs reads a date without an offset as UTC and shifts one with an offset, so text
        // ending "+02:00" moves back two hours. A null claim gives null.
        if (!LicenceJws.TryVerify(lease, key, out var claims) || claims is null ||
            ParseMs(claims.LeaseUntil) is not { } leaseUntil)
        {
            return null;
        }

        return new LicenceSnapshot(
            TenantId: claims.TenantId,
            Status: claims.Status,
            PaidUntilUnixMs: ParseMs(claims.PaidUntil),
            LeaseUntilUnixMs: leaseUntil,
            IssuedAtUnixMs: ParseMs(claims.IssuedAt) ?? 0,
            Verified: true);
    }

    // Parses a claim date as UTC. Null when the text is not a date.
    private static long? ParseMs(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUnixTimeMilliseconds()
            : null;
}

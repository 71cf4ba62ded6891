using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Settings;

/// <summary>
/// Reads and writes the «الإعدادات» page's two kinds of setting — the single
/// pharmacy-identity row, and the key/value rows of <c>app_settings</c> — and audits every
/// write.
/// </summary>
/// <remarks>
/// <para>
/// <b>One identity, one row.</b> The pharmacy's name/phone/address/footer-thanks drive every
/// A4 document. They live on <c>tenant</c>, and <see cref="TenantProfileSync"/> queues the
/// edit for the cloud.
/// </para>
/// <para>
/// <b>What a settings edit changes about the outbox.</b> Nothing — a settings save writes
/// <c>app_settings</c> and its audit row only.
/// </para>
/// </remarks>
public sealed class PharmacySettingsStore
{
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;
    private readonly IWriteGuard _writeGuard;

    /// <summary>The keys «الإعدادات» may write — nothing else.</summary>
    /// <remarks>
    /// The value is stored as text even for a number, so a save can never fail one column's
    /// type affinity partway through a batch.
    /// </remarks>
    public static readonly ImmutableArray<string> WritableKeys =
    [
        "printer.paper_width_mm",
        "printer.open_drawer_on_print",
        "printer.name",
        "scanner.suffix_key",
        "sale.near_expiry_warn_days",
        "business.day_cutoff_minutes",
        "approval.large_expense_amount",
        "approval.stock_count_shortage_units",
        "approval.price_cut_percent",
        "backup.secondary_path",
        "import.price_jump_warn_percent",
        "pricing.default_margin_percent",
        "ui.theme",
        "sale.max_discount_percent",
        "sale.max_invoice_discount_percent",
    ];

    /// <summary>
    /// Keys whose value is tenant-wide behavior, not this device's — a pharmacist on a
    /// restricted device has no business changing how every branch computes expiry or the
    /// business day.
    /// </summary>
    public static readonly ImmutableArray<string> TenantScopedKeys =
    [
        "sale.near_expiry_warn_days",
        "business.day_cutoff_minutes",
        "approval.large_expense_amount",
        "approval.stock_count_shortage_units",
        "approval.price_cut_percent",
        "import.price_jump_warn_percent",
        "pricing.default_margin_percent",
        "sale.max_discount_percent",
        "sale.max_invoice_discount_percent",
    ];

    /// <summary>
    /// The complement of <see cref="TenantScopedKeys"/> within <see cref="WritableKeys"/> —
    /// a device knob: changing it here needs no cloud confirmation.
    /// </summary>
    public static ImmutableArray<string> DeviceScopedKeys { get; } =
        [.. WritableKeys.Where(k => !TenantScopedKeys.Contains(k))];

    /// <summary>
    /// All four dependencies are required; a null throws here rather than on the first save.
    /// </summary>
    public PharmacySettingsStore(
        IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock,
        IWriteGuard writeGuard)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(writeGuard);

        _gate = gate;
        _connections = connections;
        _clock = clock;
        _writeGuard = writeGuard;
    }

    /// <summary>
    /// The four <c>tenant</c> columns, as they stand. The «الهوية» screen baselines against
    /// this and every Save writes it back.
    /// </summary>
    public async Task<PharmacyIdentity> ReadIdentityAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT pharmacy_name_ar, phone, address, receipt_footer_thanks FROM tenant WHERE singleton_guard = 1;";

        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("The tenant row is missing; the database was never seeded.");

        return new PharmacyIdentity(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3));
    }

    /// <summary>
    /// The current value of every stored <see cref="WritableKeys"/> key, keyed by key. The
    /// «الإعدادات» page baselines against this and <see cref="SaveSettingsAsync"/>
    /// writes back a subset of it.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ReadSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        await using (var connection = _connections.OpenRead())
        await using (var command = connection.CreateCommand())
        {
            // One placeholder per writable key (@k0, @k1, …) keeps the IN list bound rather than
            // spliced into the SQL text.
            var parameters = WritableKeys
                .Select((_, i) => "@k" + i.ToString(CultureInfo.InvariantCulture))
                .ToArray();
            command.CommandText =
                "SELECT setting_key, setting_value FROM app_settings WHERE setting_key IN (" +
                string.Join(", ", parameters) + ");";
            for (var i = 0; i < WritableKeys.Length; i++)
                command.Parameters.Add(new SqliteParameter(parameters[i], WritableKeys[i]));

            await using var reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);

            // Keys with no stored row are simply absent from the result, so a caller must not
            // assume every writable key is present.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                values[reader.GetString(0)] = reader.GetString(1);
        }

        return values;
    }

    /// <summary>
    /// The «الهوية» screen's Save — the ONE writer of the four <c>tenant</c> columns
    /// (<c>pharmacy_name_ar</c>, <c>phone</c>, <c>address</c>, <c>receipt_footer_thanks</c>),
    /// together with the audit row naming what changed and the <c>outbox_messages</c> row
    /// that ships it.
    /// </summary>
    /// <remarks>
    /// Authorised on the database thread, inside the gate. Queues the tenant profile
    /// snapshot through <see cref="TenantProfileSync"/> after the update.
    /// </remarks>
    public Task SaveIdentityAsync(PharmacyIdentity identity, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // Validation runs before the gate is entered, so a blank field never takes the write gate
        // or reaches the permission check.
        var complaint = identity.ValidateAr();
        if (complaint is not null)
            throw new ArgumentException(complaint, nameof(identity));

        // The audit id and the instant are fixed before the gate call, so the tenant row, the
        // outbox snapshot and the audit row all carry the same time.
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // The declared tables cover everything written inside: tenant, the audit tables, the
        // outbox and its sync gate.
        return _gate.ExecuteAsync(
            WriteIntent.On("tenant", "audit_log", "audit_chain",
                "outbox_messages", "sync_gate", "app_settings"),
            async (connection, ct) =>
            {
                // Permission is checked inside the gate on the write connection, so a refusal
                // happens before any row is touched.
                await ActorAuthority.RequireAsync(
                    connection, actingAppUserId, PosPermission.ChangeSettings, ct)
                    .ConfigureAwait(false);

                // The business date comes from this connection's tenant zone and cutoff, not from
                // a cached calendar.
                var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);

                var (deviceId, _, _, _, _) = await SaleContextReader
                    .ReadDeviceIdentityAsync(connection, ct)
                    .ConfigureAwait(false);

                var tenantId = await ReadTenantIdAsync(connection, ct).ConfigureAwait(false);

                // The actor, the device, and the instant go in as BOUND VALUES — never
                // folded into the SQL text.
                await using (var update = WriteGate.CreateCommand(connection))
                {
                    update.CommandText = """
                        UPDATE tenant
                           SET pharmacy_name_ar = @name, phone = @phone, address = @address,
                               receipt_footer_thanks = @thanks,
                               updated_at_utc = @now, updated_by_user_id = @actor,
                               updated_by_device_id = @deviceId, row_version = row_version + 1
                         WHERE singleton_guard = 1;
                        """;
                    // Values are trimmed on write, so surrounding spaces never reach printed
                    // documents.
                    update.Parameters.Add(new SqliteParameter("@name", identity.PharmacyNameAr.Trim()));
                    update.Parameters.Add(new SqliteParameter("@phone", identity.Phone.Trim()));
                    update.Parameters.Add(new SqliteParameter("@address", identity.Address.Trim()));
                    update.Parameters.Add(new SqliteParameter("@thanks", identity.FooterThanks.Trim()));
                    update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    update.Parameters.Add(new SqliteParameter("@actor", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(actingAppUserId) });
                    update.Parameters.Add(new SqliteParameter("@deviceId", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(deviceId) });

                    // Exactly one row must change; zero means the singleton tenant row does not
                    // exist.
                    if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                        throw new InvalidOperationException("The tenant row is missing; the database was never seeded.");
                }

                // After the UPDATE: the snapshot must carry the committed row version.
                await TenantProfileSync.QueueAsync(connection, actingAppUserId, nowUtcMs, ct)
                    .ConfigureAwait(false);

            // The audit row is appended in the same gate call as the update and the outbox queue,
            // so a failure in any of them leaves none saved.
            await AuditLogWriter.AppendAsync(
                connection,
                new AuditEntry(
                    Id: auditId,
                    OccurredAtUnixMs: nowUtcMs,
                    BusinessDate: businessDate,
                    AppUserId: actingAppUserId,
                    DeviceId: deviceId,
                    Action: "SettingChanged",
                    Severity: "Warning",
                    EntityType: "tenant",
                    EntityId: tenantId,
                    BeforeJson: "",
                    AfterJson: "",
                    AmountImpactMinor: null, Note: "settings: pharmacy identity and receipt thank-you line"),
                ct)
                .ConfigureAwait(false);

                return 0;
            },
            cancellationToken);
    }

    /// <summary>
    /// The «الإعدادات» screen's Save — the ONE writer of a subset of <c>app_settings</c>,
    /// together with the audit row that names what changed.
    /// </summary>
    /// <remarks>
    /// <paramref name="values"/> is what to change and nothing else; every key must be one of
    /// <see cref="WritableKeys"/>, and values are stored verbatim. A restricted device refuses
    /// any <see cref="TenantScopedKeys"/> key.
    /// <para>
    /// <b>The whole save is one gate call.</b> One <c>ExecuteAsync</c> writes every changed
    /// key with one bound <c>updated_at_utc</c>/<c>updated_by_user_id</c> and appends ONE
    /// <c>SettingChanged</c> row inside the same transaction — a failure leaves none of them
    /// saved. The audit summaries are the previous and the new pairs, serialized ordinally.
    /// </para>
    /// </remarks>
    public Task SaveSettingsAsync(
        IReadOnlyDictionary<string, string> values, Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(values);

        // An empty edit is rejected before the gate so no audit row records a no-op save.
        if (values.Count == 0)
            throw new ArgumentException(
                "An empty settings edit would write an audit row saying nothing changed.",
                nameof(values));

        foreach (var key in values.Keys)
        {
            // Key matching is ordinal, so a key differing only in case is refused.
            if (!WritableKeys.Contains(key, StringComparer.Ordinal))
                throw new ArgumentException(
                    $"'{key}' is not a setting «الإعدادات» may write. See {nameof(PharmacySettingsStore)}.{nameof(WritableKeys)}.",
                    nameof(values));
        }

        // A restricted device may not change tenant-wide behavior.
        if (_writeGuard.Mode == WriteMode.Restricted)
        {
            // The offending keys are sorted so the Arabic message lists them in a stable order.
            var tenantScoped = values.Keys
                .Where(k => TenantScopedKeys.Contains(k, StringComparer.Ordinal))
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToArray();
            if (tenantScoped.Length > 0)
                throw new WriteBlockedException(
                    "إعدادات على مستوى الصيدليّة لا تُغيَّر على جهازٍ لا يبيع ("
                    + string.Join("، ", tenantScoped) + "): " + _writeGuard.Reason);
        }

        // Sorted ordinally so the audit Reason lists keys in the same order as the JSON summaries.
        var keyList = string.Join(", ", values.Keys.OrderBy(k => k, StringComparer.Ordinal));
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("app_settings", "audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                    connection, actingAppUserId, PosPermission.ChangeSettings, ct)
                    .ConfigureAwait(false);

                var businessDate = await BusinessDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);

                var (deviceId, _, _, _, _) = await SaleContextReader
                    .ReadDeviceIdentityAsync(connection, ct)
                    .ConfigureAwait(false);

                // The old values, before the update, for the audit trail: «what was it?» is
                // not answerable by anyone six months later if the update is the only place
                // the previous value was ever held.
                var before = new Dictionary<string, string>(StringComparer.Ordinal);
                // A key with no stored row or a non-text value is left out of «before»; the update
                // below then throws for a missing row anyway.
                foreach (var key in values.Keys)
                {
                    await using var read = WriteGate.CreateCommand(connection);
                    read.CommandText = "SELECT setting_value FROM app_settings WHERE setting_key = @key;";
                    read.Parameters.Add(new SqliteParameter("@key", key));

                    // Only string values are captured; a NULL setting_value leaves the key out of
                    // the old summary.
                    if (await read.ExecuteScalarAsync(ct).ConfigureAwait(false) is string current)
                        before[key] = current;
                }

                // Values are written exactly as given, with no trimming or parsing; range checks,
                // if any, belong to the caller.
                foreach (var (key, value) in values)
                {
                    await using var upsert = WriteGate.CreateCommand(connection);
                    upsert.CommandText = """
                        UPDATE app_settings
                           SET setting_value = @value, updated_at_utc = @now,
                               updated_by_user_id = @actor, row_version = row_version + 1
                         WHERE setting_key = @key;
                        """;
                    upsert.Parameters.Add(new SqliteParameter("@value", value));
                    upsert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    upsert.Parameters.Add(new SqliteParameter("@actor", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(actingAppUserId) });
                    upsert.Parameters.Add(new SqliteParameter("@key", key));

                    // A missed update here would mean app_settings has no row for the key:
                    // the seeder did not run against this file, not a race this method could
                    // recover from -- surface it rather than report a save that persisted nothing.
                    if (await upsert.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                        throw new InvalidOperationException(
                            $"app_settings has no row for '{key}'; seed-settings.sql is what creates one.");
                }

                // One audit row covers every key in this save, with Severity Info, unlike the
                // Warning used for identity edits.
                await AuditLogWriter.AppendAsync(
                    connection,
                    new AuditEntry(
                        Id: auditId,
                        OccurredAtUnixMs: nowUtcMs,
                        BusinessDate: businessDate,
                        AppUserId: actingAppUserId,
                        DeviceId: deviceId,
                        Action: "SettingChanged",
                        Severity: "Info",
                        EntityType: "app_settings",
                        EntityId: null,
                        BeforeJson: SettingsJson(before),
                        AfterJson: SettingsJson(values),
                        AmountImpactMinor: null, Note: $"settings: {keyList}"),
                    ct)
                    .ConfigureAwait(false);

                // The gate call expects a result; the 0 carries no meaning.
                return 0;
            },
            cancellationToken);
    }

    /// <summary>The key/value pairs as JSON, ordered by key ordinally.</summary>
    private static string SettingsJson(IReadOnlyDictionary<string, string> values) =>
        JsonSerializer.Serialize(new SortedDictionary<string, string>(
            new Dictionary<string, string>(values, StringComparer.Ordinal),
            StringComparer.Ordinal));

    /// <summary>The id of the single <c>tenant</c> row.</summary>
    private static async Task<Guid> ReadTenantIdAsync(
        SqliteConnection connection, CancellationToken ct)
    {
        // Runs on the gate's connection so the tenant id is read inside the same transaction as
        // the update.
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT id FROM tenant WHERE singleton_guard = 1;";

        // The id is stored as a blob; a missing row or a non-blob value both surface as an
        // unseeded database.
        if (await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not byte[] bytes)
            throw new InvalidOperationException(
                "The tenant row is missing; the database was never seeded.");

        // Decoded with the same big-endian layout used when binding user and device ids.
        return GuidBigEndian.FromBytes(bytes);
    }

    /// <summary>
    /// The business date over THIS connection's tenant zone and day cutoff, because the
    /// audit row's <c>business_date</c> must agree with the connection it is appended on.
    /// </summary>
    private async Task<string> BusinessDateAsync(
        SqliteConnection connection, long nowUtcMs, CancellationToken ct)
    {
        var tenant = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        // The clock is pinned to nowUtcMs so the business date matches the audited instant even if
        // the save crosses the cutoff while running.
        return new BusinessCalendar(new FixedInstantClock(nowUtcMs), tenant.TimeZoneId, tenant.DayCutoffMinutes)
            .BusinessDate();
    }

    /// <summary>A one-instant <see cref="IClock"/> for resolving the business date of the moment already read by the caller.</summary>
    private sealed class FixedInstantClock : IClock
    {
        /// <summary>
        /// Set once in the constructor and only returned afterwards.
        /// </summary>
        private long _ms;

        public FixedInstantClock(long ms) => _ms = ms;

        public long UnixMillisecondsUtc() => _ms;
    }
}

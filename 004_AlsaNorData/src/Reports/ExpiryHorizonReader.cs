using System.Globalization;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Reports;

/// <summary>
/// The one stock-warning surface — for the requested branch
/// (TP-22: never the app-device branch), every ACTIVE batch (non-deleted, on-hand &gt; 0)
/// on that branch whose <c>expiry_date</c> is on/before today+horizon, bucketed by proximity:
/// already-expired / ≤30 / ≤60 / beyond 60 up to the horizon — all from one query. Each
/// bucket nearest-first; expiry compared
/// CHRONOLOGICALLY via <see cref="BusinessCalendar.DaysUntilExpiry"/> (the local-day rule,
/// TP-19). Value-at-cost = <c>qty_on_hand_base ×
/// purchase_price</c> (the frozen per-unit cost of the receipt that created each batch,
/// TP-14/TP-17): milli-fils exact, overflow-checked.
/// <para>
/// The horizon is driven by <c>app_settings['alerts.expiry_days_ahead']</c>
/// (the value PARSED as a number, floored at <see cref="MidDays"/>):
/// the in-app value IS the authority when present and parseable. When the key is absent
/// (or the value is non-numeric) the set default <see cref="HorizonDays"/> applies. The
/// value is resolved ONCE per read and used for both the SQL cutoff and the bucketing.
/// Reads route through <see cref="IMainDbConnectionSource"/> + the
/// <see cref="SaleContextReader"/> tenant-TZ idiom — an app-edge reader, not a sync port.
/// </para>
/// </summary>
public sealed class ExpiryHorizonReader
{
    /// <summary>≤90-day FULL window (item 14 / TP-19) — the default horizon when the
    /// <c>alerts.expiry_days_ahead</c> setting is absent or non-numeric.</summary>
    public const int HorizonDays = 90;

    /// <summary>The setting key — <c>app_settings['alerts.expiry_days_ahead']</c>
    /// (the value PARSED as a number is the effective horizon, ≥<see cref="MidDays"/>;
    /// absent/non-numeric → the default <see cref="HorizonDays"/>).</summary>
    public const string HorizonSettingKey = "alerts.expiry_days_ahead";

    /// <summary>The ≤30 bucket boundary.</summary>
    public const int NearDays = 30;

    /// <summary>The ≤60 bucket boundary.</summary>
    public const int MidDays = 60;

    /// <summary>
    /// ORDER BY expiry_date is what makes every bucket nearest-first; rows are appended in read
    /// order and never re-sorted. Zero-qty and deleted batches are filtered here, so they never
    /// reach the buckets.
    /// </summary>
    internal const string SelectSql =
        "SELECT b.id, b.item_id, i.name_ar, b.batch_no, b.expiry_date, b.status,\r\n" +
        "       b.qty_on_hand_base, b.purchase_price\r\n" +
        "  FROM item_batches b\r\n" +
        "  JOIN items i ON i.id = b.item_id\r\n" +
        " WHERE b.is_deleted = 0 AND b.qty_on_hand_base > 0\r\n" +
        "   AND b.branch_id = @branch\r\n" +
        "   AND b.expiry_date <= @horizon\r\n" +
        " ORDER BY b.expiry_date;";

    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    /// <summary>
    /// Resolves the effective near-expiry horizon from the
    /// <c>alerts.expiry_days_ahead</c> setting row. The value PARSED as a number IS the
    /// effective horizon, floored at <see cref="MidDays"/> (the near buckets at ≤30/≤60 must
    /// stay inside the window). <c>null</c> or non-numeric → the default <see cref="HorizonDays"/>.
    /// </summary>
    public static int ResolveHorizonDays(string? settingValue)
        => settingValue is not null
           && int.TryParse(settingValue, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Max(parsed, MidDays)
            : HorizonDays;

    /// <summary>Own reader over the read pipeline (<see cref="IMainDbConnectionSource"/>) +
    /// the <see cref="IClock"/>.</summary>
    public ExpiryHorizonReader(IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _connections = connections;
        _clock = clock;
    }

    private static async Task<string?> ReadHorizonSettingAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT setting_value FROM app_settings WHERE setting_key = @key;";
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@key", HorizonSettingKey));
        // A missing row yields null, and a non-text value also becomes null through the as cast;
        // both then fall back to the default horizon.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Throws FormatException if today is not exactly yyyy-MM-dd.
    /// </summary>
    internal static string HorizonFrom(string today, int horizonDays) =>
        DateOnly.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture)
           .AddDays(horizonDays)
           .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal enum ExpiryBucket { AlreadyExpired, Within30, Within60, Within90, Beyond }

    /// <summary>
    /// Arms are tested in order, so each bucket is a half-open step: 0 falls in Within30 (expires
    /// today), 30 in Within30, 31 in Within60, 61 up to horizonDays in Within90. The horizon floor
    /// of MidDays keeps the first three buckets inside the window.
    /// </summary>
    internal static ExpiryBucket BucketFor(int daysUntilExpiry, int horizonDays) => daysUntilExpiry switch
    {
        < 0 => ExpiryBucket.AlreadyExpired,
        <= NearDays => ExpiryBucket.Within30,
        <= MidDays => ExpiryBucket.Within60,
        _ when daysUntilExpiry <= horizonDays => ExpiryBucket.Within90,
        _ => ExpiryBucket.Beyond,
    };

    /// <summary>Read this branch's expiry horizon.</summary>
    public async Task<ExpiryHorizonReport> ReadAsync(Guid branchId, CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();
        return await ReadOverAsync(connection, branchId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The dashboard's render form: resolve this device's own branch, then read
    /// over it.</summary>
    public async Task<ExpiryHorizonReport> ReadThisBranchAsync(CancellationToken cancellationToken = default)
    {
        // The branch is resolved on the same connection that the report then reads over.
        await using var connection = _connections.OpenRead();
        var branchId = await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
        return await ReadOverAsync(connection, branchId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ExpiryHorizonReport> ReadOverAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Guid branchId,
        CancellationToken cancellationToken)
    {
        // The tenant time zone and day cutoff define "today", so a batch's days-until-expiry
        // follows the business day rather than the UTC date.
        var tenant = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);
        var calendar = new BusinessCalendar(_clock, tenant.TimeZoneId, tenant.DayCutoffMinutes);
        var today = calendar.Today();
        // The setting is read once and the same horizonDays feeds both the SQL cutoff and
        // BucketFor, so the query and the bucketing cannot disagree within one read.
        var horizonRaw = await ReadHorizonSettingAsync(connection, cancellationToken).ConfigureAwait(false);
        var horizonDays = ResolveHorizonDays(horizonRaw);
        var alreadyExpired = new List<ExpiringBatchRow>();
        var within30 = new List<ExpiringBatchRow>();
        var within60 = new List<ExpiringBatchRow>();
        var within90 = new List<ExpiringBatchRow>();

        await using var command = connection.CreateCommand();
        command.CommandText = SelectSql;
        // Branch ids are stored as big-endian GUID bytes, so the parameter must be a Blob from
        // GuidBigEndian; a text or other byte order would match no rows.
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@branch", Microsoft.Data.Sqlite.SqliteType.Blob)
            { Value = GuidBigEndian.ToBytes(branchId) });
        // The cutoff is a yyyy-MM-dd string compared with <= against expiry_date, so it only
        // orders correctly while stored expiry dates use that same fixed-width format. Example:
        // today 2025-01-10 with a 90-day horizon gives 2025-04-10, and a batch expiring that day
        // is included.
        command.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@horizon", HorizonFrom(today, horizonDays)));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var expiryDate = reader.GetString(4);
            var qty = reader.GetInt64(6);
            var cost = reader.GetInt64(7);
            // checked makes an on-hand × cost product beyond long range throw OverflowException
            // instead of wrapping to a wrong value.
            var row = new ExpiringBatchRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                GuidBigEndian.FromBytes((byte[])reader[1]),
                reader.GetString(2),
                reader.GetString(3),
                expiryDate,
                reader.GetString(5),
                BusinessCalendar.DaysUntilExpiry(expiryDate, today),
                qty,
                cost,
                checked(qty * cost));
            // A row the query returned can still land in Beyond when DaysUntilExpiry exceeds
            // horizonDays; Beyond has no case here, so such a row is dropped rather than reported.
            switch (BucketFor(row.DaysUntilExpiry, horizonDays))
            {
                case ExpiryBucket.AlreadyExpired: alreadyExpired.Add(row); break;
                case ExpiryBucket.Within30: within30.Add(row); break;
                case ExpiryBucket.Within60: within60.Add(row); break;
                case ExpiryBucket.Within90: within90.Add(row); break;
            }
        }

        // SQL already nearest-first (expiry_date ASC); the four buckets preserve it.
        return new ExpiryHorizonReport(today, alreadyExpired, within30, within60, within90, horizonDays);
    }
}

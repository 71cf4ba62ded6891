using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Writes one audit-chained row when a blocked batch was sold anyway with a stated reason.
///
/// The row is appended through the main write gate, so it is stamped with the tenant's
/// business date and this device's identity.
/// </summary>
public sealed class BatchOverrideRecorder(IMainDbWriteGate gate, IClock clock)
{
    /// <summary>The audit row's entity type; the entity id is the batch.</summary>
    public const string EntityType = "ItemBatch";

    private readonly IMainDbWriteGate _gate = gate ?? throw new ArgumentNullException(nameof(gate));
    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    /// <summary>
    /// <paramref name="itemBatchId"/> is the batch that was blocked yet sold. An empty
    /// reason is refused before anything is written.
    /// </summary>
    public async Task RecordAsync(
        Guid itemId, Guid itemBatchId, string reasonAr,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only reasons all throw here, before the clock is read or the
        // gate entered.
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonAr);
        // Read once, so the audit row's timestamp and its business date describe the same instant.
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        var reason = reasonAr.Trim();
        // Generated outside the gate callback, so the callback creates no new event id.
        var auditId = Ids.NewId();
        var payload = System.Text.Json.JsonSerializer.Serialize(
            new { ItemId = itemId, ItemBatchId = itemBatchId });

        // The gate result is discarded; the callback returns true only because the gate expects a
        // value.
        await _gate.ExecuteAsync(WriteIntent.On(["audit_log", "audit_chain"]), async (connection, ct) =>
        {
            // The business date follows the tenant's time zone and day cutoff.
            var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
            var deviceId = (await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false)).DeviceId;
            // A clock fixed at nowUtcMs is passed so the date is not taken from a later instant,
            // e.g. a write just past the cutoff landing on the next business day.
            var businessDate = new BusinessCalendar(
                new FixedInstantOverrideClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes).BusinessDate();

            await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                Id: auditId,
                OccurredAtUnixMs: nowUtcMs,
                BusinessDate: businessDate,
                AppUserId: actingAppUserId,
                DeviceId: deviceId,
                Action: "BatchOverridden",
                Severity: "Warning",
                EntityType: EntityType,
                EntityId: itemBatchId,
                BeforeJson: string.Empty,
                AfterJson: payload,
                AmountImpactMinor: null,
                Note: $"تجاوز FEFO: {reason}"), ct).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A clock fixed at the recorded instant, so the business date is computed for the
    /// same moment the audit row carries.
    /// </summary>
    private sealed class FixedInstantOverrideClock(long ms) : IClock
    {
        public long UnixMillisecondsUtc() => ms;
    }
}

using System.Text.Json;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>
/// Records an admin approval of a line discount above the ceiling in the main audit log:
/// who approved it, who it was for, and how large the discount was against the line.
///
/// <para>The receipt says what was set; this says who approved it.</para>
/// </summary>
public sealed class LineDiscountApprovalRecorder
{
    /// <summary>The audit entity type for a discount applied to a line of the open basket.</summary>
    public const string EntityType = "BasketLine";

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public LineDiscountApprovalRecorder(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>Records the approval, signed by device and business date like every audit row.</summary>
    public async Task RecordAsync(
        Guid itemId, long discountMinor, long lineAmountMinor, int ceilingPercent,
        Guid cashierAppUserId, Guid approvedByAppUserId,
        CancellationToken cancellationToken = default)
    {
        var auditId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        // The payload is built before entering the gate so serialisation never runs while the
        // write is held.
        var payload = JsonSerializer.Serialize(new
        {
            itemId,
            discountMinor,
            lineAmountMinor,
            ceilingPercent,
            approvedByAppUserId,
        });

        // Both audit_log and audit_chain are declared because appending an entry also touches the
        // chain table.
        await ((ISqliteWriteGate)_gate).ExecuteAsync(
            WriteIntent.On(new[] { "audit_log", "audit_chain" }),
            async (connection, ct) =>
            {
                // Device and business date are read on the gated connection, so they reflect the
                // same database state the entry is written into.
                var context = await ReadDeviceAndDateAsync(connection, nowUtcMs, ct).ConfigureAwait(false);
                await AuditLogWriter.AppendAsync(
                    connection,
                    new AuditEntry(
                        auditId,
                        nowUtcMs,
                        context.BusinessDate,
                        cashierAppUserId,
                        context.DeviceId,
                        "DiscountOverride",
                        "Warning",
                        EntityType,
                        itemId,
                        string.Empty,
                        payload,
                        -discountMinor,
                        string.Create(
                            System.Globalization.CultureInfo.InvariantCulture,
                            $"خصم سطر {discountMinor} من {lineAmountMinor}")),
                    ct)
                    .ConfigureAwait(false);

                return true;
            },
            cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<(Guid DeviceId, string BusinessDate)> ReadDeviceAndDateAsync(
        SqliteConnection connection, long nowUtcMs, CancellationToken cancellationToken)
    {
        var tenant = await SaleContextReader.ReadTenantAsync(connection, cancellationToken).ConfigureAwait(false);

        var device = await SaleContextReader.ReadDeviceIdentityAsync(connection, cancellationToken).ConfigureAwait(false);
        // The business date is computed from the same instant as the entry timestamp, so a row
        // written just after the day cutoff gets the date that timestamp falls on, not a date read
        // from a later clock tick.
        var calendar = new BusinessCalendar(new FixedInstant(nowUtcMs), tenant.TimeZoneId, tenant.DayCutoffMinutes);

        return (device.Item1, calendar.BusinessDate());
    }

    /// <summary>
    /// Pins the calendar to one instant, so the business date cannot drift from nowUtcMs between
    /// calls.
    /// </summary>
    private sealed class FixedInstant(long unixMs) : IClock
    {
        public long UnixMillisecondsUtc() => unixMs;
    }
}

using System.Globalization;
using System.Text.Json;

using Microsoft.Data.Sqlite;

using AlsaNor.Core.Audit;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Hr;

/// <summary>
/// The supervisor confirms that a kiosk identity belongs to an employee, or removes that link.
/// The decision is written to the audit log.
/// </summary>
public sealed class KioskLinkRecorder
{
    /// <summary>The entity type of the kiosk identity's link audit: one row per link.</summary>
    public const string EntityType = "KioskIdentity";

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public KioskLinkRecorder(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>Refuses unless the actor can manage staff.</summary>
    public async Task RequireManageStaffAsync(Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        var connection = _connections.OpenRead();
        await using (connection.ConfigureAwait(false))
        {
            await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageStaff, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <param name="hrEmployeeId">Null unlinks the kiosk identity.</param>
    public async Task RecordAsync(
        Guid kioskEmployeeId,
        Guid? hrEmployeeId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // The instant is read once, before the write, so the audit timestamp and the business date
        // below come from the same moment.
        var now = _clock.UnixMillisecondsUtc();
        var auditId = AlsaNor.Core.Ids.Ids.NewId();
        // With default serializer options an unlink still writes HrEmployeeId, as JSON null.
        var payload = JsonSerializer.Serialize(new { KioskEmployeeId = kioskEmployeeId, HrEmployeeId = hrEmployeeId });

        await _gate.ExecuteAsync(
            WriteIntent.On("audit_log", "audit_chain"),
            async (connection, ct) =>
            {
                var tenant = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
                var device = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
                // The fixed clock makes the tenant's time zone and day cutoff apply to the audit's
                // own instant, not to a later reading, so an entry near the cutoff lands on the
                // day its timestamp implies.
                var businessDate = new BusinessCalendar(new FixedInstantLinkClock(now), tenant.TimeZoneId, tenant.DayCutoffMinutes).BusinessDate();

                // The message branches on link or unlink; the link text formats the employee id as
                // "D" (hyphenated, no braces) under the invariant culture.
                await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                    auditId, now, businessDate, actingAppUserId, device.DeviceId,
                    "AttendanceManual", "Warning", EntityType,
                    kioskEmployeeId, string.Empty,
                    payload, null,
                    hrEmployeeId is null
                        ? "فُكّ ارتباط هويّة جهاز الحضور — بصماتُها لم تعد تُنسَب لأحد."
                        : string.Create(CultureInfo.InvariantCulture, $"رُبطت هويّة جهاز الحضور بالموظّف {hrEmployeeId:D}.")),
                        ct).ConfigureAwait(false);

                // The gate's result is awaited and discarded.
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A clock held at the audit's instant, so the business date matches the audit's timestamp.
    /// </summary>
    private sealed class FixedInstantLinkClock : IClock
    {
        private readonly long _ms;
        public FixedInstantLinkClock(long ms) { _ms = ms; }
        /// <summary>
        /// Every call returns the same instant.
        /// </summary>
        public long UnixMillisecondsUtc() => _ms;
    }
}

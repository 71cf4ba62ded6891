using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Hr;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using OutboxOperation = AlsaNor.Core.Sync.OutboxOperation;

namespace AlsaNor.Data.Hr;

/// <summary>
/// Writes one rung of the discipline ladder (docx §2.3.3 «سماح, إنذار, عقوبة، خصم، إيقاف،
/// تحويل للمراجعة، فصل»).
/// </summary>
/// <remarks>
/// <para>
/// The write path needs <see cref="PosPermission.EditEmployeeRecord"/>, checked against the acting
/// user inside the write transaction. The ladder is judged over the recorded history in that same
/// transaction, so two rungs entered a moment apart cannot both skip ahead.
/// </para>
/// <para>
/// Each recorded rung is queued to the outbox and written to the audit log. The history reports,
/// per row, whether a payslip line already carries it.
/// </para>
/// </remarks>
public sealed class EmployeeDisciplineService
{
    /// <summary>Entity type recorded on the audit entry of each discipline event.</summary>
    public const string EntityType = "discipline_event";

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public EmployeeDisciplineService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// Rows come back ordered by occurred_at_utc, so the ladder sees the oldest rung first. Rows
    /// with the same millisecond have no fixed order between them. EXISTS yields 0 or 1, which the
    /// reader takes as Int64.
    /// </summary>
    internal const string HistorySql =
        "SELECT d.id, d.level, d.penalty_amount, d.reason_ar, d.business_date," + SqlLiteral.CrLf +
        "       EXISTS (SELECT 1 FROM payslip_lines l WHERE l.source_discipline_event_id = d.id)" + SqlLiteral.CrLf +
        "  FROM discipline_events d" + SqlLiteral.CrLf +
        " WHERE d.employee_id = @employee" + SqlLiteral.CrLf +
        " ORDER BY d.occurred_at_utc;";

    /// <summary>Oldest rung first: the ladder's own timeline, in the order «العامل» learns each
    /// consequence.</summary>
    public async Task<IReadOnlyList<DisciplineRecord>> ReadHistoryAsync(
        Guid employeeId, CancellationToken cancellationToken = default)
    {
        // This uses a read connection outside the write gate. It shows what is committed now; it
        // is not the snapshot the ladder check uses.
        await using SqliteConnection connection = _connections.OpenRead();
        return await ReadHistoryAsync(connection, employeeId, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<DisciplineRecord>> ReadHistoryAsync(
        SqliteConnection connection, Guid employeeId, CancellationToken ct)
    {
        List<DisciplineRecord> rows = new();
        await using SqliteCommand query = WriteGate.CreateCommand(connection);
        query.CommandText = HistorySql;
        // The employee id is bound as big-endian bytes through Blob, the same encoding the insert
        // uses. Both must stay the same or no rows will match.
        query.Parameters.Add(Blob("@employee", employeeId));
        await using SqliteDataReader reader =
            await query.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            rows.Add(new DisciplineRecord(
                Id: GuidBigEndian.FromBytes((byte[])reader[0]),
                Level: Enum.Parse<DisciplineLevel>(reader.GetString(1), ignoreCase: false),
                PenaltyMinor: reader.GetInt64(2),
                ReasonAr: reader.GetString(3),
                BusinessDate: reader.GetString(4),
                IsCharged: reader.GetInt64(5) != 0));
        }

        return rows;
    }

    /// <summary>
    /// Records one consequence against an employee.
    /// </summary>
    /// <returns>The written row's id.</returns>
    /// <exception cref="ArgumentException"><paramref name="reasonAr"/> is empty — «سبب الخصم مسجل»
    /// is the condition under which «الخصم يعتمد».</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="penaltyMinor"/> is negative,
    /// or carries money on any rung but «عقوبة».</exception>
    /// <exception cref="DisciplineOutOfOrderException">The ladder forbids this level: an extreme
    /// without a warning before it. The message is the Arabic text for the user.</exception>
    public Task<Guid> RecordAsync(
        Guid employeeId,
        DisciplineLevel level,
        long penaltyMinor,
        string reasonAr,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // A whitespace-only reason is rejected here. It is trimmed later, so the stored text never
        // has leading or trailing spaces.
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonAr);
        ArgumentOutOfRangeException.ThrowIfNegative(penaltyMinor);
        // Money belongs only to Penalty. Every other rung must carry exactly zero.
        if (level != DisciplineLevel.Penalty && penaltyMinor != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(penaltyMinor), penaltyMinor,
                "Only «عقوبة» carries money; a «سماح» or «إنذار» that cost pay would be a penalty wearing the name of a warning.");
        }

        // The ids, transaction id and time are fixed once, outside the delegate. Every run of the
        // gate's callback therefore writes the same values.
        string reason = reasonAr.Trim();
        Guid eventId = Ids.NewId();
        Guid messageId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("discipline_events", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            (connection, ct) => RecordCoreAsync(
                connection, employeeId, level, penaltyMinor, reason, actingAppUserId,
                eventId, messageId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<Guid> RecordCoreAsync(
        SqliteConnection connection,
        Guid employeeId,
        DisciplineLevel level,
        long penaltyMinor,
        string reasonAr,
        Guid actingAppUserId,
        Guid eventId,
        Guid messageId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        // @embedded-sql-audited: each statement is a literal string in this method, their parameters taken as typed C# values; no caller text enters the SQL.
        // {Charter §6.3.2: "لا يعتبر المستخدم آمنًا" — nothing above this method vouches for the
        // caller; this gate and no other is what governs «يملك صلاحية تسجيل الخصومات»}.
        await ActorAuthority.RequireAsync(
            connection, actingAppUserId, PosPermission.EditEmployeeRecord, ct).ConfigureAwait(false);
        // The business date follows the tenant's time zone and day cutoff.
        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        (Guid deviceId, Guid branchId, _, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // The business date comes from the same instant stored as occurred_at_utc, so the row's
        // date and timestamp always agree.
        BusinessCalendar calendar = new(new FixedInstantPayrollClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        string businessDate = calendar.BusinessDate();

        // {Charter §3 P11}: the ladder is judged over what is recorded, inside the transaction
        // that records it — two «إنذار» entered a minute apart cannot both be written.
        IReadOnlyList<DisciplineRecord> history = await ReadHistoryAsync(connection, employeeId, ct).ConfigureAwait(false);
        // The ladder is given only the levels, oldest first. Penalty amounts and dates play no
        // part in the verdict.
        List<DisciplineLevel> recorded = new(history.Count);
        foreach (DisciplineRecord prior in history)
        {
            recorded.Add(prior.Level);
        }

        DisciplineLadderVerdict verdict = DisciplineLadder.Check(recorded, level);
        if (!verdict.IsAllowed)
        {
            // Throwing here ends the transaction before the insert, so a refused rung leaves no
            // row, outbox message or audit entry.
            throw new DisciplineOutOfOrderException(verdict.ReasonAr);
        }

        // The row is filed under the recording device and its branch.
        await using SqliteCommand insert = WriteGate.CreateCommand(connection);
        insert.CommandText =
            "INSERT INTO discipline_events" + SqlLiteral.CrLf +
            "    (id, branch_id, employee_id, level, penalty_amount, reason_ar," + SqlLiteral.CrLf +
            "     occurred_at_utc, business_date, recorded_by_user_id, device_id, created_at_utc)" + SqlLiteral.CrLf +
            "VALUES" + SqlLiteral.CrLf +
            "    (@id, @branch, @employee, @level, @penalty, @reason," + SqlLiteral.CrLf +
            "     @now, @date, @user, @device, @now);";
        insert.Parameters.Add(Blob("@id", eventId));
        insert.Parameters.Add(Blob("@branch", branchId));
        insert.Parameters.Add(Blob("@employee", employeeId));
        // This is the enum name, which is the exact text ReadHistoryAsync parses back.
        insert.Parameters.Add(new SqliteParameter("@level", level.ToString()));
        insert.Parameters.Add(new SqliteParameter("@penalty", penaltyMinor));
        // reasonAr is the already-trimmed reason passed in by RecordAsync.
        insert.Parameters.Add(new SqliteParameter("@reason", reasonAr));
        insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        insert.Parameters.Add(new SqliteParameter("@date", businessDate));
        insert.Parameters.Add(Blob("@user", actingAppUserId));
        insert.Parameters.Add(Blob("@device", deviceId));
        await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // The event is queued for sync.
        string payload = new CanonicalJsonBuilder()
            .AddId("discipline_event_id", eventId)
            .AddId("employee_id", employeeId)
            .AddId("branch_id", branchId)
            .Add("level", level.ToString())
            .Add("penalty_amount", penaltyMinor)
            .Add("reason", reasonAr)
            .Add("business_date", businessDate)
            .AddId("recorded_by_user_id", actingAppUserId)
            .Build();
        OutboxContext outboxContext = new(deviceId, deviceWireId, branchId, dbInstanceId,
            txnId, nowUtcMs, actingAppUserId);
        await OutboxWriter.AppendAsync(
            connection, outboxContext,
            new OutboxRow(messageId, "DisciplineEvent", eventId, OutboxOperation.Insert,
                penaltyMinor > 0 ? "money" : "master",
                "Employee", employeeId, payload, Array.Empty<Guid>(), 100), ct)
            .ConfigureAwait(false);

        await AuditLogWriter.AppendAsync(
            connection,
            new AuditEntry(
                Id: SaleContextReader.DerivedId(eventId, nowUtcMs, "discipline-audit"),
                OccurredAtUnixMs: nowUtcMs,
                BusinessDate: businessDate,
                AppUserId: actingAppUserId,
                DeviceId: deviceId,
                Action: "EmergencyModeUsed",
                Severity: penaltyMinor > 0 ? "Warning" : "Info",
                EntityType: EntityType,
                EntityId: eventId,
                BeforeJson: string.Empty,
                AfterJson: payload,
                AmountImpactMinor: -penaltyMinor,
                Note: FormattableString.Invariant($"Discipline {level} recorded, penalty {penaltyMinor} milli: {reasonAr}")),
            ct).ConfigureAwait(false);
        return eventId;
    }

    private static SqliteParameter Blob(string name, Guid value) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };
}

/// <summary>
/// The recorder asked for a rung the ladder does not permit — a «عقوبة» with no warning on record.
/// The message is the docx wording for the person standing at the desk; the type is for code.
/// </summary>
public sealed class DisciplineOutOfOrderException : Exception
{
    /// <summary>
    /// ReasonAr keeps the verdict's text unchanged, so it can be shown to the user as it is.
    /// </summary>
    public DisciplineOutOfOrderException(string messageAr) : base(messageAr) => ReasonAr = messageAr;

    public DisciplineOutOfOrderException()
        : base("لا يجوز تخطّي درجة في سلّم الانضباط.")
    {
        // The parameterless form has a default message but leaves ReasonAr empty.
        ReasonAr = string.Empty;
    }

    public DisciplineOutOfOrderException(string message, System.Exception innerException)
        : base(message, innerException)
    {
        ReasonAr = message;
    }

    /// <summary>The refusal in Arabic, exactly as the verdict carried it.</summary>
    public string ReasonAr { get; }
}

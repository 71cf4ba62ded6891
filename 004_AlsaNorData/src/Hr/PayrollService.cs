/*
 * Issues, reverses and reads employee payslips stored in the main SQLite database. The public
 * write methods check their input, fix the new ids and the current instant, and then hand a core
 * method to the write gate, which supplies the connection. Each core method checks the actor's
 * money-correction permission, reads tenant and device context, inserts the payslip head and its
 * lines, and appends one outbox message and one audit entry that carry the same canonical JSON
 * payload. The read methods open their own read connection and use the same private query helpers
 * as the write paths. Unpaid penalties and the advance balance are worked out from ledger rows on
 * each call.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Hr;

public sealed class PayrollService
{
    /// <summary>
    /// Runs each write as a callback that receives the connection and cancellation token; the core
    /// methods do all their work on that connection.
    /// </summary>
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    /// <summary>
    /// Entity type recorded on both issue and reversal audit entries.
    /// </summary>
    public const string EntityType = "payslip";

    public PayrollService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// advances issued minus advance deductions already withheld. Exact, from the
    /// ledger rows themselves — payroll relies on this number being right, so it is
    /// never a cached column anyone could let drift.
    /// </summary>
    public async Task<long> ReadAdvanceBalanceAsync(Guid employeeId,
                                                    CancellationToken cancellationToken = default)
    {
        // Opens a separate read connection and disposes it when the query returns. Inside the
        // gate, IssueCoreAsync calls the private overload directly on the write connection
        // instead.
        await using SqliteConnection connection = _connections.OpenRead();
        return await ReadAdvanceBalanceAsync(connection, employeeId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the public read and by IssueCoreAsync. The SQL wraps both sums in COALESCE, so an
    /// employee with no advances and no deductions gets 0, never null.
    /// </summary>
    private static async Task<long> ReadAdvanceBalanceAsync(
        SqliteConnection connection, Guid employeeId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = AdvanceBalanceSql;
        command.Parameters.Add(Blob("@employee", employeeId));
        object? result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Worked example: advances of 500 and 300 give 800. Advance deduction lines are 200 on a
        // live payslip and 100 on a payslip that was later reversed. Only the 200 counts, so the
        // result is 800 - 200 = 600.
        return Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Issue a payslip for a closed period. Discipline penalties that have not yet
    /// reached a payslip are deducted; the advance deduction is the caller's amount,
    /// bounded by the running advance balance; additions and manual deductions are
    /// typed and noted.
    /// </summary>
    public Task<IssuedPayslip> IssueAsync(
        Guid employeeId, string periodStart, string periodEnd, long advanceDeductionMinor,
        IReadOnlyList<PayslipAddition> additions,
        IReadOnlyList<PayslipDeduction> deductionsTyped,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // All argument checks run before any id is generated or the gate is entered, so bad input
        // never opens a write.
        ArgumentException.ThrowIfNullOrWhiteSpace(periodStart);
        ArgumentException.ThrowIfNullOrWhiteSpace(periodEnd);
        ArgumentNullException.ThrowIfNull(additions);
        ArgumentNullException.ThrowIfNull(deductionsTyped);
        // Zero is allowed and means no advance line at all. Additions and manual deductions must
        // be strictly positive, and manual deductions also need a note. Addition notes may be
        // null.
        ArgumentOutOfRangeException.ThrowIfNegative(advanceDeductionMinor);
        foreach (PayslipAddition addition in additions)
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(addition.AmountMinor);
        foreach (PayslipDeduction deduction in deductionsTyped)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(deduction.AmountMinor);
            ArgumentException.ThrowIfNullOrWhiteSpace(deduction.NoteAr);
        }

        // The ids and the timestamp are fixed here and captured by the lambda, so the core method
        // makes no clock or id calls of its own. The payslip row, its lines, the outbox message
        // and the audit entry all share one instant.
        Guid payslipId = Ids.NewId();
        Guid messageId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        // The intent lists every table the core method writes to or reads through for this
        // operation.
        return _gate.ExecuteAsync(
            WriteIntent.On("payslips", "payslip_lines", "outbox_messages", "sync_gate",
                           "audit_log", "audit_chain"),
            (connection, ct) => IssueCoreAsync(connection, employeeId, periodStart, periodEnd,
                advanceDeductionMinor, additions, deductionsTyped, actingAppUserId,
                payslipId, messageId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<IssuedPayslip> IssueCoreAsync(
        SqliteConnection connection, Guid employeeId, string periodStart, string periodEnd,
        long advanceDeductionMinor, IReadOnlyList<PayslipAddition> additions,
        IReadOnlyList<PayslipDeduction> deductionsTyped, Guid actingAppUserId,
        Guid payslipId, Guid messageId, Guid txnId, long nowUtcMs, CancellationToken ct)
    {
        // The permission check runs first inside the gate, so an unauthorised actor fails before
        // anything is read or inserted.
        await ActorAuthority.RequireAsync(connection, actingAppUserId,
            PosPermission.MoneyCorrectionApproval, ct).ConfigureAwait(false);

        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        (Guid deviceId, Guid branchId, string _, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // The calendar is given a clock frozen at nowUtcMs. The business date therefore comes from
        // the same instant stamped on the rows, shifted by the tenant's time zone and day cutoff.
        string businessDate = new BusinessCalendar(new FixedInstantPayrollClock(nowUtcMs),
            settings.TimeZoneId, settings.DayCutoffMinutes).BusinessDate();

        // ReadBaseWageAsync returns null both for a missing employee and for a soft-deleted one,
        // and both cases end in UnknownEmployeeException.
        long baseMinor = await ReadBaseWageAsync(connection, employeeId, ct).ConfigureAwait(false)
            ?? throw new UnknownEmployeeException(employeeId);

        // every unreconciled penalty becomes a payroll deduction exactly once —
        // source_discipline_event_id is the link, and there is no way to reach a
        // second payslip line carrying the same one
        var penalties = new List<(Guid EventId, long AmountMinor, string Day)>();
        await using (SqliteCommand penaltyCommand = WriteGate.CreateCommand(connection))
        {
            penaltyCommand.CommandText = UnchargedPenaltiesSql;
            penaltyCommand.Parameters.Add(Blob("@employee", employeeId));
            await using SqliteDataReader reader = await penaltyCommand.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // The third tuple item comes from the query's third column, reason_ar, and it
                // becomes the line's note further down. Rows come back in occurred_at_utc order,
                // so discipline lines are inserted in the order the events happened.
                penalties.Add((GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetInt64(1), reader.GetString(2)));
            }
        }

        // The balance is read on the gated connection inside the same operation that inserts the
        // new Advance line, so the bound uses the ledger as it stands for this write.
        if (advanceDeductionMinor > 0)
        {
            long balance = await ReadAdvanceBalanceAsync(connection, employeeId, ct).ConfigureAwait(false);
            if (advanceDeductionMinor > balance)
                throw new ArgumentOutOfRangeException(nameof(advanceDeductionMinor), advanceDeductionMinor,
                    "An advance deduction cannot exceed the running balance; the surplus would be a deduction with nothing behind it.");
        }

        // Every total is computed before any insert. An OverflowException from the checked sums
        // therefore leaves no payslip row behind.
        long deductions = 0, additionsTotal = 0;
        var lines = new List<(string Kind, string Source, long Amount, string NoteAr, Guid? DisciplineEventId)>();
        // Line order is discipline penalties, then the advance, then manual deductions, then
        // additions. Worked example: base 100000, penalties 5000 and 2000, advance 10000, manual
        // 3000, one addition 4000. That gives deductions 20000, additionsTotal 4000 and net 84000.
        foreach ((Guid eventId, long amount, string day) in penalties)
        {
            deductions = checked(deductions + amount);
            lines.Add(("Deduction", "Discipline", amount, day, eventId));
        }
        if (advanceDeductionMinor > 0)
        {
            deductions = checked(deductions + advanceDeductionMinor);
            // The advance line carries no discipline event id. AdvanceBalanceSql recognises it
            // only by source 'Advance' and kind 'Deduction', so those two strings must stay in
            // step with that query.
            lines.Add(("Deduction", "Advance", advanceDeductionMinor, "قسط سلفة", null));
        }
        foreach (PayslipDeduction deduction in deductionsTyped)
        {
            deductions = checked(deductions + deduction.AmountMinor);
            lines.Add(("Deduction", "Manual", deduction.AmountMinor, deduction.NoteAr, null));
        }
        foreach (PayslipAddition addition in additions)
        {
            additionsTotal = checked(additionsTotal + addition.AmountMinor);
            // An addition's source is Bonus or Manual depending on IsBonus. A missing note is
            // stored as an empty string.
            lines.Add(("Addition", addition.IsBonus ? "Bonus" : "Manual", addition.AmountMinor, addition.NoteAr ?? string.Empty, null));
        }

        // Net can be negative when deductions exceed base plus additions. No check here prevents
        // that.
        long net = checked(baseMinor - deductions + additionsTotal);

        await InsertPayslipAsync(connection, payslipId, branchId, employeeId, periodStart, periodEnd,
            baseMinor, deductions, additionsTotal, net, nowUtcMs, businessDate, actingAppUserId, deviceId,
            reversesPayslipId: null, ct).ConfigureAwait(false);

        foreach ((string kind, string source, long amount, string noteAr, Guid? disciplineId) in lines)
        {
            // Each discipline line stores its event id in source_discipline_event_id. That link is
            // what makes UnchargedPenaltiesSql skip the event on any later payslip.
            await InsertLineAsync(connection, payslipId, kind, source, amount, noteAr, disciplineId, nowUtcMs, ct)
                .ConfigureAwait(false);
        }

        // The same payload string goes to both the outbox row and the audit entry, so the synced
        // record and the audit record describe identical amounts.
        string payload = new CanonicalJsonBuilder()
            .AddId("payslip_id", payslipId)
            .AddId("employee_id", employeeId)
            .AddId("branch_id", branchId)
            .Add("period_start", periodStart)
            .Add("period_end", periodEnd)
            .Add("base_amount", baseMinor)
            .Add("deductions_total", deductions)
            .Add("additions_total", additionsTotal)
            .Add("net_amount", net)
            .AddId("issued_by_user_id", actingAppUserId)
            .Build();

        var context = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs,
            actingAppUserId);
        await OutboxWriter.AppendAsync(connection, context,
            new OutboxRow(messageId, "Payslip", payslipId, OutboxOperation.Insert,
                "money", "Employee", employeeId, payload, Array.Empty<Guid>(), 100), ct)
            .ConfigureAwait(false);

        // The audit id is derived from the payslip id and the timestamp, not from a fresh random
        // id.
        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                SaleContextReader.DerivedId(payslipId, nowUtcMs, "payslip-audit"), nowUtcMs, businessDate,
                actingAppUserId, deviceId, "EmergencyModeUsed", "Warning", EntityType, payslipId, string.Empty,
                payload, net,
                FormattableString.Invariant($"Payslip issued {periodStart}..{periodEnd}: base {baseMinor} - deductions {deductions} + additions {additionsTotal} = net {net} milli, {penalties.Count} penalties charged.")),
            ct).ConfigureAwait(false);

        // The returned totals are the same values written to the payslip row.
        return new IssuedPayslip(payslipId, baseMinor, deductions, additionsTotal, net);
    }

    /// <summary>Reverse an issued payslip — a new payslip with every amount negated, pointing at the original. The original is never edited or deleted.</summary>
    public Task<IssuedPayslip> ReverseAsync(Guid payslipId, Guid actingAppUserId,
                                            CancellationToken cancellationToken = default)
    {
        // As in IssueAsync, the ids and the instant are captured before the gate, so every row of
        // the reversal shares one timestamp.
        Guid reversalId = Ids.NewId();
        Guid messageId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("payslips", "payslip_lines", "outbox_messages", "sync_gate",
                           "audit_log", "audit_chain"),
            (connection, ct) => ReverseCoreAsync(connection, payslipId, actingAppUserId,
                reversalId, messageId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<IssuedPayslip> ReverseCoreAsync(
        SqliteConnection connection, Guid originalId, Guid actingAppUserId,
        Guid reversalId, Guid messageId, Guid txnId, long nowUtcMs, CancellationToken ct)
    {
        // Three refusals apply before anything is written: an unknown payslip, a payslip that is
        // itself a reversal (its reverses_payslip_id is set), and a payslip that already has a
        // reversal pointing at it.
        PayslipDetail original = await ReadDetailAsync(connection, originalId, ct).ConfigureAwait(false)
            ?? throw new UnknownPayslipException(originalId);
        if (original.IsReversal)
            throw new PayslipAlreadyReversedException(originalId);

        await using (SqliteCommand command = WriteGate.CreateCommand(connection))
        {
            // ExecuteScalarAsync returns null when no row matches. Any row at all means a reversal
            // already exists.
            command.CommandText = "SELECT 1 FROM payslips WHERE reverses_payslip_id = @id;";
            command.Parameters.Add(Blob("@id", originalId));
            if (await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null)
                throw new PayslipAlreadyReversedException(originalId);
        }

        // Unlike in IssueCoreAsync, the permission check here comes after the existence checks. An
        // unknown or already reversed payslip therefore fails before the actor is checked.
        await ActorAuthority.RequireAsync(connection, actingAppUserId,
            PosPermission.MoneyCorrectionApproval, ct).ConfigureAwait(false);

        TenantSettings settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        (Guid deviceId, Guid branchId, string _, Guid dbInstanceId, string deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // The business date comes from the reversal's own instant, not the original's, while the
        // period fields are copied from the original.
        string businessDate = new BusinessCalendar(new FixedInstantPayrollClock(nowUtcMs),
            settings.TimeZoneId, settings.DayCutoffMinutes).BusinessDate();

        // a reversal is the same shape with every amount negated, pointing at the
        // original — a contra entry, never an edit of what was already issued
        await InsertPayslipAsync(connection, reversalId, branchId, original.EmployeeId,
            original.PeriodStart, original.PeriodEnd, 0, original.BaseMinor + original.AdditionsMinor,
            original.DeductionsMinor, -original.NetMinor, nowUtcMs, businessDate, actingAppUserId, deviceId,
            reversesPayslipId: originalId, ct).ConfigureAwait(false);
        // The reversal's lines have source Manual and no discipline id. The original's discipline
        // lines remain, so penalties charged on the original stay charged and will not reappear on
        // a new payslip.
        await InsertLineAsync(connection, reversalId, "Deduction", "Manual", original.BaseMinor + original.AdditionsMinor,
            "عكس كشف راتب", null, nowUtcMs, ct).ConfigureAwait(false);
        // The addition line is skipped when the original had no deductions. In that case the
        // reversal has only the single deduction line.
        if (original.DeductionsMinor > 0)
            await InsertLineAsync(connection, reversalId, "Addition", "Manual", original.DeductionsMinor,
                "ردّ خصومات كشف معكوس", null, nowUtcMs, ct).ConfigureAwait(false);

        // The payload adds reverses_payslip_id. Its amounts match the row inserted above, not a
        // negation of the original payload.
        string payload = new CanonicalJsonBuilder()
            .AddId("payslip_id", reversalId)
            .AddId("reverses_payslip_id", originalId)
            .AddId("employee_id", original.EmployeeId)
            .AddId("branch_id", branchId)
            .Add("period_start", original.PeriodStart)
            .Add("period_end", original.PeriodEnd)
            .Add("base_amount", 0L)
            .Add("deductions_total", original.BaseMinor + original.AdditionsMinor)
            .Add("additions_total", original.DeductionsMinor)
            .Add("net_amount", -original.NetMinor)
            .AddId("issued_by_user_id", actingAppUserId)
            .Build();

        var context = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs,
            actingAppUserId);
        await OutboxWriter.AppendAsync(connection, context,
            new OutboxRow(messageId, "Payslip", reversalId, OutboxOperation.Insert,
                "money", "Employee", original.EmployeeId, payload, Array.Empty<Guid>(), 100), ct)
            .ConfigureAwait(false);

        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                SaleContextReader.DerivedId(reversalId, nowUtcMs, "payslip-audit"), nowUtcMs, businessDate,
                actingAppUserId, deviceId, "EmergencyModeUsed", "Warning", EntityType, reversalId, string.Empty,
                payload, -original.NetMinor,
                FormattableString.Invariant($"Payslip {originalId:D} reversed; net {-original.NetMinor} milli.")),
            ct).ConfigureAwait(false);

        // The returned totals mirror the reversal row: base 0, swapped deductions and additions,
        // and the negated net.
        return new IssuedPayslip(reversalId, 0, original.BaseMinor + original.AdditionsMinor,
            original.DeductionsMinor, -original.NetMinor);
    }

    /// <summary>
    /// Returns null when no payslip has this id.
    /// </summary>
    public async Task<PayslipDetail?> ReadDetailAsync(Guid payslipId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        return await ReadDetailAsync(connection, payslipId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the head and the lines in two queries on one connection. The lines query runs only if
    /// the head exists.
    /// </summary>
    private static async Task<PayslipDetail?> ReadDetailAsync(
        SqliteConnection connection, Guid payslipId, CancellationToken ct)
    {
        PayslipDetail? head = null;
        await using (SqliteCommand command = WriteGate.CreateCommand(connection))
        {
            command.CommandText = PayslipHeadSql;
            command.Parameters.Add(Blob("@id", payslipId));
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // The head query joins employees, so a payslip whose employee row is missing comes
            // back as not found. The third column is the employee's full_name_ar.
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                head = new PayslipDetail(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    GuidBigEndian.FromBytes((byte[])reader[1]),
                    reader.GetString(2), reader.GetString(3), reader.GetString(4),
                    reader.GetInt64(5), reader.GetInt64(6), reader.GetInt64(7), reader.GetInt64(8),
                    IsReversal: !reader.IsDBNull(9),
                    Array.Empty<PayslipLine>());
            }
        }
        if (head is null)
            return null;

        var lines = new List<PayslipLine>();
        await using SqliteCommand linesCommand = WriteGate.CreateCommand(connection);
        linesCommand.CommandText = PayslipLinesSql;
        linesCommand.Parameters.Add(Blob("@id", payslipId));
        await using SqliteDataReader linesReader = await linesCommand.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await linesReader.ReadAsync(ct).ConfigureAwait(false))
        {
            lines.Add(new PayslipLine(linesReader.GetString(0), linesReader.GetString(1),
                linesReader.GetInt64(2), linesReader.GetString(3)));
        }
        // The head is built first with an empty line list, and the lines read here replace it
        // through the record's with copy.
        return head with { Lines = lines };
    }

    // ---- SQL ----------------------------------------------------------------------

    internal const string UnchargedPenaltiesSql = """
SELECT d.id, d.penalty_amount, d.reason_ar, d.business_date
  FROM discipline_events d
 WHERE d.employee_id = @employee
   AND d.level = 'Penalty'
   AND d.penalty_amount > 0
   AND NOT EXISTS (SELECT 1 FROM payslip_lines l
                    WHERE l.source_discipline_event_id = d.id)
 ORDER BY d.occurred_at_utc;
""";

    /// <summary>
    /// Advance deductions are counted only on payslips that are neither reversals nor reversed.
    /// Reversing a payslip therefore restores the advance amount it deducted to the balance.
    /// </summary>
    internal const string AdvanceBalanceSql = """
SELECT COALESCE((SELECT SUM(a.amount) FROM employee_advances a
                  WHERE a.employee_id = @employee), 0)
     - COALESCE((SELECT SUM(l.amount) FROM payslip_lines l
                  JOIN payslips p ON p.id = l.payslip_id
                 WHERE p.employee_id = @employee
                   AND l.source = 'Advance'
                   AND l.line_kind = 'Deduction'
                   AND p.reverses_payslip_id IS NULL
                   AND NOT EXISTS (SELECT 1 FROM payslips r
                                    WHERE r.reverses_payslip_id = p.id)), 0);
""";

    internal const string PayslipHeadSql = """
SELECT p.id, p.employee_id, e.full_name_ar, p.period_start, p.period_end,
       p.base_amount, p.deductions_total, p.additions_total, p.net_amount,
       p.reverses_payslip_id
  FROM payslips p
  JOIN employees e ON e.id = p.employee_id
 WHERE p.id = @id;
""";

    /// <summary>
    /// line_kind DESC puts Deduction lines before Addition lines. Lines of one payslip share one
    /// created_at_utc, so the query gives no further order within a kind.
    /// </summary>
    internal const string PayslipLinesSql = """
SELECT line_kind, source, amount, note_ar
  FROM payslip_lines
 WHERE payslip_id = @id
 ORDER BY line_kind DESC, created_at_utc;
""";

    /// <summary>
    /// Returns null when no row matches, which includes soft-deleted employees, and also when
    /// base_wage_amount is NULL.
    /// </summary>
    private static async Task<long?> ReadBaseWageAsync(SqliteConnection connection, Guid employeeId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT base_wage_amount FROM employees WHERE id = @id AND is_deleted = 0;";
        command.Parameters.Add(Blob("@id", employeeId));
        object? result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result is null or DBNull ? null : Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    private static async Task InsertPayslipAsync(
        SqliteConnection connection, Guid payslipId, Guid branchId, Guid employeeId,
        string periodStart, string periodEnd, long baseMinor, long deductions, long additions, long net,
        long nowUtcMs, string businessDate, Guid actingAppUserId, Guid deviceId,
        Guid? reversesPayslipId, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        // The same @now value fills both issued_at_utc and created_at_utc.
        command.CommandText = """
INSERT INTO payslips
    (id, branch_id, employee_id, period_start, period_end,
     base_amount, deductions_total, additions_total, net_amount,
     issued_at_utc, business_date, issued_by_user_id, device_id,
     reverses_payslip_id, created_at_utc)
VALUES
    (@id, @branch, @employee, @start, @end,
     @base, @deductions, @additions, @net,
     @now, @date, @user, @device, @reverses, @now);
""";
        command.Parameters.Add(Blob("@id", payslipId));
        command.Parameters.Add(Blob("@branch", branchId));
        command.Parameters.Add(Blob("@employee", employeeId));
        command.Parameters.Add(new SqliteParameter("@start", periodStart));
        command.Parameters.Add(new SqliteParameter("@end", periodEnd));
        command.Parameters.Add(new SqliteParameter("@base", baseMinor));
        command.Parameters.Add(new SqliteParameter("@deductions", deductions));
        command.Parameters.Add(new SqliteParameter("@additions", additions));
        command.Parameters.Add(new SqliteParameter("@net", net));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@date", businessDate));
        command.Parameters.Add(Blob("@user", actingAppUserId));
        command.Parameters.Add(Blob("@device", deviceId));
        // A null reversesPayslipId is stored as SQL NULL. ReadDetailAsync and both SQL queries
        // treat that NULL as the mark of an ordinary payslip.
        command.Parameters.Add(NullableBlob("@reverses", reversesPayslipId));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task InsertLineAsync(
        SqliteConnection connection, Guid payslipId, string kind, string source, long amount,
        string noteAr, Guid? disciplineEventId, long nowUtcMs, CancellationToken ct)
    {
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = """
INSERT INTO payslip_lines
    (id, payslip_id, line_kind, source, amount, note_ar,
     source_discipline_event_id, created_at_utc)
VALUES
    (@id, @slip, @kind, @source, @amount, @note, @discipline, @now);
""";
        // Each line gets its own fresh id. The payslip id, and the discipline id where there is
        // one, link it to the rest of the ledger.
        command.Parameters.Add(Blob("@id", Ids.NewId()));
        command.Parameters.Add(Blob("@slip", payslipId));
        command.Parameters.Add(new SqliteParameter("@kind", kind));
        command.Parameters.Add(new SqliteParameter("@source", source));
        command.Parameters.Add(new SqliteParameter("@amount", amount));
        command.Parameters.Add(new SqliteParameter("@note", noteAr));
        command.Parameters.Add(NullableBlob("@discipline", disciplineEventId));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every Guid stored or queried in this class goes through GuidBigEndian.ToBytes. Lookups match
    /// only bytes that were written with the same conversion.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid value) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };

    /// <summary>
    /// Writes DBNull when there is no value, so the column is SQL NULL rather than an empty blob.
    /// </summary>
    private static SqliteParameter NullableBlob(string name, Guid? value) =>
        value is { } bytes ? Blob(name, bytes) : new SqliteParameter(name, SqliteType.Blob) { Value = DBNull.Value };
}

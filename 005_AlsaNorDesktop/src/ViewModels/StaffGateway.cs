/*
 * Implements the staff screen's gateway by forwarding each call to one of the injected HR,
 * payroll, payslip, kiosk-identity, device or attendance services, so the screen depends on a
 * single interface. Most methods pass their arguments straight through. The rest add a step: some
 * stamp the clock's current Unix milliseconds, one copies kiosk rows into KioskIdentity records,
 * one checks permission before linking a kiosk identity and then records the link, and one turns a
 * month of stored attendance events into locally dated punches. The gateway keeps no state of its
 * own beyond the injected services.
 */
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Devices;
using AlsaNor.Attendance.Employees;
using AlsaNor.Core;
using AlsaNor.Core.Attendance;
using AlsaNor.Core.Hr;
using AlsaNor.Core.Time;
using AlsaNor.Data.Hr;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// هذا هو الجسر بين شاشة الموظفين وطبقات الملفات والرواتب والكشك،
///  ويعيد الشكل الذى تعرضه الشاشة.</summary>
public sealed class StaffGateway : IStaffGateway
{
    private readonly EmployeeFileStore _files;
    private readonly EmployeeDisciplineService _discipline;
    private readonly EmployeeAdvanceService _advances;
    private readonly PayrollService _payroll;
    private readonly PayslipDocumentComposer _payslips;
    /// <summary>
    /// Kiosk identities live in a store separate from the HR employee files; a kiosk row can point
    /// at an HR employee through HrEmployeeId.
    /// </summary>
    private readonly EmployeeStore _kioskIdentities;
    private readonly AttendanceEventStore _attendanceEvents;
    private readonly EmployeeDeviceStore _devices;
    /// <summary>
    /// Serves two purposes: checking the acting user's permission, and recording each kiosk link
    /// change.
    /// </summary>
    private readonly KioskLinkRecorder _kioskLinks;
    /// <summary>
    /// Converts between UTC Unix milliseconds and the local calendar, both for month bounds and for
    /// punch dates.
    /// </summary>
    private readonly BusinessCalendar _calendar;
    /// <summary>
    /// The single time source for creation and revocation stamps and for choosing the current
    /// month.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>
    /// Every dependency is required. All null checks run before any field is assigned, so a null
    /// argument throws ArgumentNullException and no partly built gateway exists. The parameter
    /// order differs from the field order (kioskLinks comes before attendanceEvents and devices),
    /// which matters to positional callers.
    /// </summary>
    public StaffGateway(
        EmployeeFileStore files,
        EmployeeDisciplineService discipline,
        EmployeeAdvanceService advances,
        PayrollService payroll,
        PayslipDocumentComposer payslips,
        EmployeeStore kioskIdentities,
        KioskLinkRecorder kioskLinks,
        AttendanceEventStore attendanceEvents,
        EmployeeDeviceStore devices,
        BusinessCalendar calendar,
        IClock clock)
    {
        ArgumentNullException.ThrowIfNull(kioskLinks);
        ArgumentNullException.ThrowIfNull(attendanceEvents);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(discipline);
        ArgumentNullException.ThrowIfNull(advances);
        ArgumentNullException.ThrowIfNull(payroll);
        ArgumentNullException.ThrowIfNull(payslips);
        ArgumentNullException.ThrowIfNull(kioskIdentities);
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
        _files = files;
        _discipline = discipline;
        _advances = advances;
        _payroll = payroll;
        _payslips = payslips;
        _kioskIdentities = kioskIdentities;
        _attendanceEvents = attendanceEvents;
        _devices = devices;
        _kioskLinks = kioskLinks;
        _calendar = calendar;
    }

    /// <summary>
    /// This method and those down to ClearRotaDayAsync pass straight through to the employee file
    /// store: listing, rota, shifts, employee creation, employment changes and clearing a rota day.
    /// </summary>
    public Task<IReadOnlyList<EmployeeFile>> ListEmployeesAsync(CancellationToken cancellationToken = default) =>
        _files.ListAsync(cancellationToken);

    public Task<EmployeeRota> ReadRotaAsync(Guid employeeId, CancellationToken cancellationToken = default) =>
        _files.ReadRotaAsync(employeeId, cancellationToken);

    public Task<IReadOnlyList<WorkShiftListing>> ListShiftsAsync(CancellationToken cancellationToken = default) =>
        _files.ListShiftsAsync(cancellationToken);

    public Task<Guid> CreateShiftAsync(
        string nameAr, int startMinuteOfDay, int graceMinutes, int? endMinuteOfDay, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _files.CreateShiftAsync(nameAr, startMinuteOfDay, graceMinutes, endMinuteOfDay, actingAppUserId, cancellationToken);

    public Task<bool> UpdateShiftAsync(
        Guid workShiftId, string nameAr, int startMinuteOfDay, int graceMinutes, int? endMinuteOfDay,
        Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _files.UpdateShiftAsync(workShiftId, nameAr, startMinuteOfDay, graceMinutes, endMinuteOfDay,
            actingAppUserId, cancellationToken);

    public Task<Guid> CreateEmployeeAsync(
        string employeeCode, string fullNameAr, string jobTitle, string departmentAr, string phone,
        long baseWageMilli, string wageType, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _files.CreateAsync(employeeCode, fullNameAr, jobTitle, departmentAr, phone, baseWageMilli,
            wageType, actingAppUserId, cancellationToken);

    public Task SetEmploymentAsync(
        Guid employeeId, string jobTitle, string departmentAr, long baseWageMilli, string wageType,
        Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _files.SetEmploymentAsync(employeeId, jobTitle, departmentAr, baseWageMilli, wageType,
            actingAppUserId, cancellationToken);

    public Task<Guid> AssignShiftAsync(
        Guid employeeId, DayOfWeek weekday, Guid workShiftId, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _files.AssignShiftAsync(employeeId, weekday, workShiftId, actingAppUserId, cancellationToken);

    public Task ClearRotaDayAsync(
        Guid employeeId, DayOfWeek weekday, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _files.ClearDayAsync(employeeId, weekday, actingAppUserId, cancellationToken);

    public Task<IReadOnlyList<DisciplineRecord>> ReadDisciplineAsync(
        Guid employeeId, CancellationToken cancellationToken = default) =>
        _discipline.ReadHistoryAsync(employeeId, cancellationToken);

    public Task<Guid> RecordDisciplineAsync(
        Guid employeeId, DisciplineLevel level, long penaltyMinor, string reasonAr, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _discipline.RecordAsync(employeeId, level, penaltyMinor, reasonAr, actingAppUserId, cancellationToken);

    /// <summary>
    /// The advance balance is read from the payroll service, not from the advance service that
    /// grants advances.
    /// </summary>
    public Task<long> ReadAdvanceBalanceAsync(Guid employeeId, CancellationToken cancellationToken = default) =>
        _payroll.ReadAdvanceBalanceAsync(employeeId, cancellationToken);

    public Task<GrantedAdvance> GrantAdvanceAsync(
        Guid employeeId, Guid cashSessionId, long amountMinor, string noteAr, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _advances.GrantAsync(employeeId, cashSessionId, amountMinor, noteAr, actingAppUserId, cancellationToken);

    /// <summary>
    /// The period bounds arrive as strings and are forwarded without being parsed or checked here.
    /// </summary>
    public Task<IssuedPayslip> IssuePayslipAsync(
        Guid employeeId, string periodStart, string periodEnd, long advanceDeductionMinor,
        IReadOnlyList<PayslipAddition> additions, IReadOnlyList<PayslipDeduction> deductions, Guid actingAppUserId,
        CancellationToken cancellationToken = default) =>
        _payroll.IssueAsync(employeeId, periodStart, periodEnd, advanceDeductionMinor,
            additions, deductions, actingAppUserId, cancellationToken);

    public Task<PayslipDetail> ReadPayslipAsync(Guid payslipId, CancellationToken cancellationToken = default) =>
        _payroll.ReadDetailAsync(payslipId, cancellationToken);

    /// <summary>
    /// Builds a printable document for a payslip that has already been issued; this method prints
    /// nothing.
    /// </summary>
    public Task<PrintedDocument> ComposePayslipAsync(Guid payslipId, CancellationToken cancellationToken = default) =>
        _payslips.ComposeAsync(payslipId, cancellationToken);

    /// <summary>
    /// Copies each store row into a KioskIdentity holding only the id, name, HR link and active
    /// flag, so the screen receives view records rather than store rows. An empty store gives an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<KioskIdentity>> ListKioskIdentitiesAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _kioskIdentities.ListAllAsync(cancellationToken).ConfigureAwait(false);
        var list = new List<KioskIdentity>(rows.Count);
        foreach (var row in rows)
            list.Add(new KioskIdentity(row.Id, row.FullName, row.HrEmployeeId, row.IsActive));
        return list;
    }

    public async Task LinkKioskIdentityAsync(
        Guid kioskEmployeeId, Guid? hrEmployeeId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // The permission check runs before the link is written, and the link record is written
        // only after the store update returns. If a later step throws, the earlier steps are not
        // undone here. A null hrEmployeeId is passed unchanged to both the store and the recorder.
        await _kioskLinks.RequireManageStaffAsync(actingAppUserId, cancellationToken).ConfigureAwait(false);
        await _kioskIdentities.LinkToHrEmployeeAsync(kioskEmployeeId, hrEmployeeId, cancellationToken).ConfigureAwait(false);
        await _kioskLinks.RecordAsync(kioskEmployeeId, hrEmployeeId, actingAppUserId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no acting user. The store receives the clock's current Unix milliseconds as the
    /// creation time.
    /// </summary>
    public Task<Guid> CreateKioskIdentityAsync(
        string fullNameAr, string pin, Guid hrEmployeeId, CancellationToken cancellationToken = default) =>
        _kioskIdentities.CreateLinkedAsync(fullNameAr, pin, hrEmployeeId, _clock.UnixMillisecondsUtc(), cancellationToken);

    public Task<bool> SetKioskPinAsync(Guid kioskEmployeeId, string pin, CancellationToken cancellationToken = default) =>
        _kioskIdentities.SetPinAsync(kioskEmployeeId, pin, cancellationToken);

    public Task<bool> SetKioskIdentityActiveAsync(Guid kioskEmployeeId, bool isActive, CancellationToken cancellationToken = default) =>
        _kioskIdentities.SetActiveAsync(kioskEmployeeId, isActive, cancellationToken);

    public Task<IReadOnlyList<EnrolledDevice>> ListDevicesAsync(
        Guid kioskEmployeeId, CancellationToken cancellationToken = default) =>
        _devices.ListAsync(kioskEmployeeId, cancellationToken);

    /// <summary>
    /// The revocation is stamped with the clock's current time; the bool result is whatever the
    /// device store returns.
    /// </summary>
    public Task<bool> RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default) =>
        _devices.RevokeAsync(deviceId, _clock.UnixMillisecondsUtc(), cancellationToken);

    /// <summary>
    /// الحركة الشهرية من المَصدر نفسه الذى يكتب فيه الكشك، بالتقويم المحلّى؛
    /// إن لم تُعطَ السنة أو الشهر فالشهر الجارى.</summary>
    public async Task<MonthlyAttendance> ReadAttendanceSheetAsync(
        Guid kioskEmployeeId, int? year, int? month, CancellationToken cancellationToken = default)
    {
        // The current month is read from the local calendar rather than UTC. For example, at 21:30
        // UTC on the last day of January with a local offset of +3 hours, local time is 00:30 on 1
        // February, so the default month is February.
        var now = _calendar.LocalCalendarOf(_clock.UnixMillisecondsUtc());
        // Year and month default independently. Passing only month = 3 reads March of the current
        // local year.
        var resolvedYear = year ?? now.Year;
        var resolvedMonth = month ?? now.Month;
        // The bounds are worked out for the local month and returned as UTC milliseconds, so
        // stored UTC events are matched against that local month.
        var (monthFromUtcMs, monthToUtcMs) = _calendar.LocalCalendarMonthRange(resolvedYear, resolvedMonth);
        var events = await _attendanceEvents
            .ListForEmployeeBetweenAsync(kioskEmployeeId, monthFromUtcMs, monthToUtcMs, cancellationToken)
            .ConfigureAwait(false);
        // Each event becomes a punch whose time is re-expressed in the local calendar. The punches
        // keep the order in which the store returned the events.
        var punches = new List<AttendancePunch>(events.Count);
        foreach (var e in events)
            punches.Add(new AttendancePunch(
                e.Id,
                _calendar.LocalCalendarOf(e.OccurredAtUnixMs),
                e.Direction,
                e.Punctuality,
                e.Departure));
        // Returns the resolved year and month rather than the nullable inputs, so callers can see
        // which month was actually read.
        return new MonthlyAttendance(resolvedYear, resolvedMonth, punches);
    }
}

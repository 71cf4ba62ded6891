using AlsaNor.Core.Attendance;
using AlsaNor.Core.Hr;
using AlsaNor.Data.Hr;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Staff management — the directory, the rota, work shifts, employment terms, the discipline
/// ledger, advances, payslips, and the kiosk <b>identity</b> records that attendance is recorded
/// against. A kiosk identity is one PERSON; the HR file is linked to it for payroll.
/// </summary>
public interface IStaffGateway
{
    /// <summary>Every employee file, oldest account first.</summary>
    Task<IReadOnlyList<EmployeeFile>> ListEmployeesAsync(CancellationToken cancellationToken = default);

    /// <summary>An employee's weekly rota; an unset or deleted row is a day off.</summary>
    Task<EmployeeRota> ReadRotaAsync(Guid employeeId, CancellationToken cancellationToken = default);

    /// <summary>Every shift — active first, then retired (retire-don't-delete).</summary>
    Task<IReadOnlyList<WorkShiftListing>> ListShiftsAsync(CancellationToken cancellationToken = default);

    /// <summary>A new shift; the new id is returned for the window to select.</summary>
    Task<Guid> CreateShiftAsync(string nameAr, int startMinuteOfDay, int graceMinutes,
        int? endMinuteOfDay, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Edits a shift; false when it is unknown OR RETIRED.</summary>
    Task<bool> UpdateShiftAsync(Guid workShiftId, string nameAr, int startMinuteOfDay,
        int graceMinutes, int? endMinuteOfDay, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a named employee and the payroll identity behind it.</summary>
    Task<Guid> CreateEmployeeAsync(string employeeCode, string fullNameAr, string jobTitle,
        string departmentAr, string phone, long baseWageMilli, string wageType,
        Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes an existing employee's job, department and wage terms. The wage is in thousandths of
    /// a unit (Milli), while advances, penalties and payslip amounts are in minor units; keep the
    /// two scales apart when converting between them.
    /// </summary>
    Task SetEmploymentAsync(Guid employeeId, string jobTitle, string departmentAr, long baseWageMilli,
        string wageType, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Assigns one weekday's shift; returns the rota row's id.</summary>
    Task<Guid> AssignShiftAsync(Guid employeeId, DayOfWeek weekday, Guid workShiftId,
        Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Clears one weekday (a day off).</summary>
    Task ClearRotaDayAsync(Guid employeeId, DayOfWeek weekday, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>The discipline record, oldest first.</summary>
    Task<IReadOnlyList<DisciplineRecord>> ReadDisciplineAsync(Guid employeeId, CancellationToken cancellationToken = default);

    /// <summary>Records a discipline event — a reprimand (no penalty) or a penalty on the account.</summary>
    Task<Guid> RecordDisciplineAsync(Guid employeeId, DisciplineLevel level, long penaltyMinor,
        string reasonAr, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>What an employee still OWES the pharmacy as advance recovery (minor units).</summary>
    Task<long> ReadAdvanceBalanceAsync(Guid employeeId, CancellationToken cancellationToken = default);

    /// <summary>Grants a cash advance to an employee, recovered against their next payslip.</summary>
    Task<GrantedAdvance> GrantAdvanceAsync(Guid employeeId, Guid cashSessionId, long amountMinor,
        string noteAr, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Issues one employee's period payslip.</summary>
    Task<IssuedPayslip> IssuePayslipAsync(Guid employeeId, string periodStart, string periodEnd,
        long advanceDeductionMinor, IReadOnlyList<PayslipAddition> additions,
        IReadOnlyList<PayslipDeduction> deductions, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads an issued payslip back by the id that IssuePayslipAsync returned. ComposePayslipAsync
    /// builds the printable slip from that same payslip, so what is read here and what is printed
    /// come from one record. Each payslip carries its period as start and end strings, and its
    /// advance deduction is applied against the balance that ReadAdvanceBalanceAsync reports,
    /// reducing what the employee still owes the pharmacy. The additions and deductions passed at
    /// issue stay attached to the slip, so a reprint shows the same figures as the original.
    /// </summary>
    Task<PayslipDetail> ReadPayslipAsync(Guid payslipId, CancellationToken cancellationToken = default);

    /// <summary>The payslip as a printable slip.</summary>
    Task<PrintedDocument> ComposePayslipAsync(Guid payslipId, CancellationToken cancellationToken = default);

    /// <summary>Every kiosk identity (active first) with its HR-file link resolved.</summary>
    Task<IReadOnlyList<KioskIdentity>> ListKioskIdentitiesAsync(CancellationToken cancellationToken = default);

    /// <summary>Links (or unlinks, with null) the kiosk identity to an HR file — payroll attaches
    /// AFTER time has been kept, without re-keying history.</summary>
    Task LinkKioskIdentityAsync(Guid kioskEmployeeId, Guid? hrEmployeeId, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Creates a kiosk identity with its pin.</summary>
    Task<Guid> CreateKioskIdentityAsync(string fullNameAr, string pin, Guid hrEmployeeId,
        CancellationToken cancellationToken = default);

    /// <summary>Retires or restores a kiosk identity — quit staff leave access paths, never history.</summary>
    Task<bool> SetKioskIdentityActiveAsync(Guid kioskEmployeeId, bool isActive,
        CancellationToken cancellationToken = default);

    /// <summary>The kiosk's ENROLLED DEVICES for a person — every row including
    /// revoked, with the status. The pin hash and anchor never arrive as data.</summary>
    Task<IReadOnlyList<AlsaNor.Attendance.Devices.EnrolledDevice>> ListDevicesAsync(
        Guid kioskEmployeeId, CancellationToken cancellationToken = default);

    /// <summary>Revokes one enrolled device through the aggregate — the next stamp
    /// re-enrols from zero. False for an unknown id or an already-revoked device.</summary>
    Task<bool> RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>Replaces a person's pin through the aggregate's central validation and
    /// hash: every enrolled device re-enrols once. False for an unknown or retired
    /// person; an invalid pin is refused with a readable sentence.</summary>
    Task<bool> SetKioskPinAsync(Guid kioskEmployeeId, string pin,
        CancellationToken cancellationToken = default);

    /// <summary>Reads the attendance sheet for one person over a calendar month; a missing
    /// <paramref name="year"/> or <paramref name="month"/> means the current calendar month.</summary>
    Task<MonthlyAttendance> ReadAttendanceSheetAsync(Guid kioskEmployeeId, int? year, int? month,
        CancellationToken cancellationToken = default);
}

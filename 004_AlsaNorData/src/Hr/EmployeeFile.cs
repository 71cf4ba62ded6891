using System;

namespace AlsaNor.Data.Hr;

/// <summary>One employee's record.</summary>
/// <remarks>
/// <para>
/// <see cref="BaseWageMilli"/> is held in whole milli and is read together with
/// <see cref="WageType"/>, which names the unit that wage is quoted for.
/// </para>
/// </remarks>
public sealed record EmployeeFile(
    Guid Id,
    string EmployeeCode,
    string FullNameAr,
    string JobTitle,
    string DepartmentAr,
    string Phone,
    string EmploymentStatus,
    long BaseWageMilli,
    string WageType,
    bool AttendanceRequired,
    string? HireDate = null,
    string? TerminationDate = null);

/*
 * Holds one payslip's employee, period, amounts, reversal flag and lines as an immutable value.
 */
namespace AlsaNor.Data.Hr;

/// <summary>
/// Record equality compares Lines with the list's own Equals, not item by item.
/// </summary>
public sealed record PayslipDetail(
    Guid PayslipId,
    Guid EmployeeId,
    string EmployeeNameAr,
    string PeriodStart,
    string PeriodEnd,
    long BaseMinor,
    long DeductionsMinor,
    long AdditionsMinor,
    long NetMinor,
    bool IsReversal,
    IReadOnlyList<PayslipLine> Lines);

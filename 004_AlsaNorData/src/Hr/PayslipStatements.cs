namespace AlsaNor.Data.Hr;

/// <summary>An amount added to a payslip: a bonus or an allowance.</summary>
public sealed record PayslipAddition(long AmountMinor, string NoteAr, bool IsBonus);

/// <summary>An amount deducted on a payslip.</summary>
public sealed record PayslipDeduction(long AmountMinor, string NoteAr);

/// <summary>
/// All amounts are minor currency units held as long, so sums stay whole numbers.
/// </summary>
public sealed record IssuedPayslip(Guid PayslipId, long BaseMinor, long DeductionsMinor, long AdditionsMinor, long NetMinor);

/// <summary>One line of the slip's breakdown, carrying the <c>Source</c> it was booked under.</summary>
public sealed record PayslipLine(string Kind, string Source, long AmountMinor, string NoteAr);

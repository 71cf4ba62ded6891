/*
 * An exception raised for a payslip id that does not exist; its PayslipId holds that id, or
 * Guid.Empty when the constructor is given none.
 */
using System;

namespace AlsaNor.Data.Hr;

/// <summary>
/// Thrown when a payslip id does not exist.
/// </summary>
public sealed class UnknownPayslipException : Exception
{
    public UnknownPayslipException(Guid payslipId)
        : base($"Payslip {payslipId} does not exist.")
    {
        PayslipId = payslipId;
    }

    public UnknownPayslipException()
        : base("That payslip does not exist.")
    {
        PayslipId = Guid.Empty;
    }

    public UnknownPayslipException(string message, Exception innerException)
        : base(message, innerException)
    {
        PayslipId = Guid.Empty;
    }

    /// <summary>
    /// Each constructor sets this once, and it cannot change afterwards.
    /// </summary>
    public Guid PayslipId { get; }
}

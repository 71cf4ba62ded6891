using System;

namespace AlsaNor.Data.Hr;

/// <summary>
/// Thrown when a reversal targets a payslip that already has one, or targets a reversal.
/// </summary>
public sealed class PayslipAlreadyReversedException : Exception
{
    /// <summary>
    /// The same exception covers both a second reversal of one payslip and a reversal aimed at a
    /// reversal slip; the message does not say which.
    /// </summary>
    public PayslipAlreadyReversedException(Guid payslipId)
        : base($"Payslip {payslipId} is already reversed, or is itself a reversal.")
    {
        PayslipId = payslipId;
    }

    public PayslipAlreadyReversedException()
        : base("That payslip is already reversed.")
    {
        // Without an id, PayslipId is Guid.Empty and names no payslip.
        PayslipId = Guid.Empty;
    }

    public PayslipAlreadyReversedException(string message, Exception innerException)
        : base(message, innerException)
    {
        PayslipId = Guid.Empty;
    }

    public Guid PayslipId { get; }
}

/*
 * Signals an employee id that matches no employee and carries that id in EmployeeId; the two
 * constructors without an id leave it Guid.Empty.
 */
using System.Globalization;

namespace AlsaNor.Data.Hr;

/// <summary>Raised when an employee id refers to no employee.</summary>
public sealed class UnknownEmployeeException : Exception
{
    /// <summary>
    /// Formats with the invariant culture, so the message text is the same under any current
    /// culture.
    /// </summary>
    public UnknownEmployeeException(Guid employeeId)
        : base(string.Format(CultureInfo.InvariantCulture, "Employee {0} does not exist.", employeeId))
    {
        EmployeeId = employeeId;
    }

    public UnknownEmployeeException()
        : base("That employee does not exist.")
    {
        EmployeeId = Guid.Empty;
    }

    public UnknownEmployeeException(string message, Exception innerException)
        : base(message, innerException)
    {
        EmployeeId = Guid.Empty;
    }

    public Guid EmployeeId { get; }
}

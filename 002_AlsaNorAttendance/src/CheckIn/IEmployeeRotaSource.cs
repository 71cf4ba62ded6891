/*
 * Abstracts where an employee's rota comes from, keyed by HR employee id.
 */
using AlsaNor.Core.Attendance;

namespace AlsaNor.Attendance.CheckIn;

public interface IEmployeeRotaSource
{
    Task<EmployeeRota> ReadRotaAsync(Guid hrEmployeeId, CancellationToken cancellationToken = default);
}

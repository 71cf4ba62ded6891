/*
 * Reads an employee's rota by handing the call and cancellation token straight to the HR employee
 * file store; the constructor throws ArgumentNullException when no store is given.
 */
using AlsaNor.Core.Attendance;
using AlsaNor.Data.Hr;

namespace AlsaNor.Attendance.CheckIn;

public sealed class EmployeeFileRotaSource(EmployeeFileStore files) : IEmployeeRotaSource
{
    private readonly EmployeeFileStore _files = files ?? throw new ArgumentNullException(nameof(files));

    public Task<EmployeeRota> ReadRotaAsync(Guid hrEmployeeId, CancellationToken cancellationToken = default)
        => _files.ReadRotaAsync(hrEmployeeId, cancellationToken);
}

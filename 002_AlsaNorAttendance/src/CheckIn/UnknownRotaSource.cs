/*
 * Fallback rota source that ignores the employee id and cancellation token and returns an already
 * completed task, so callers never wait.
 */
using AlsaNor.Core.Attendance;
using AlsaNor.Data.Hr;

namespace AlsaNor.Attendance.CheckIn;

//Default source: always an empty rota.
public sealed class UnknownRotaSource : IEmployeeRotaSource
{
    public Task<EmployeeRota> ReadRotaAsync(Guid hrEmployeeId, CancellationToken cancellationToken = default)
        => Task.FromResult(EmployeeRota.Empty);
}

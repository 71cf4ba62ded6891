/*
 * Keeps an in-memory count of failed PIN attempts per employee and locks an employee once five
 * failures fall inside a sliding 60-second window. All reads and writes of the shared dictionary
 * are serialized on one lock object.
 */
namespace AlsaNor.Attendance.Employees;

/// <summary>
/// Per-employee failed-PIN throttle. 5 failures inside 60 s locks the
/// employee for 60 s. The counter and lockout live on the device so they
/// still work when the workstation is offline.
/// </summary>
public sealed class EmployeePinAttemptLimiter
{
    private const int MaxFailuresPerWindow = 5;
    private const long WindowMs = 60_000;
    private const long LockDurationMs = 60_000;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, State> _states = new();

    public bool IsLocked(Guid employeeId, long nowUnixMs)
    {
        lock (_gate)
        {
            // The lock holds only while now is strictly before LockedUntilUnixMs, so it lifts at
            // exactly that instant. An employee with no entry is never locked.
            return _states.TryGetValue(employeeId, out var state)
                && state.LockedUntilUnixMs > nowUnixMs;
        }
    }

    /// <summary>
    /// This method does not check IsLocked, so failures reported during a lockout still count.
    /// </summary>
    public void RecordFailure(Guid employeeId, long nowUnixMs)
    {
        lock (_gate)
        {
            var state = GetOrAdd(employeeId);
            // This drops failures 60 s or older. With failures at 0, 10, 20, 30 and 50 s, the
            // fifth triggers a lock until 110 s. A failure at 60 s would first drop the one at 0.
            state.FailureTimestampsUnixMs.RemoveAll(t => nowUnixMs - t >= WindowMs);
            state.FailureTimestampsUnixMs.Add(nowUnixMs);

            if (state.FailureTimestampsUnixMs.Count >= MaxFailuresPerWindow)
            {
                state.LockedUntilUnixMs = nowUnixMs + LockDurationMs;
                // Clearing the timestamps means that, once the lock expires, five new failures are
                // needed to lock again.
                state.FailureTimestampsUnixMs.Clear();
            }
        }
    }

    public void RecordSuccess(Guid employeeId)
    {
        lock (_gate)
        {
            // Removes both the failure history and any active lock for this employee.
            _states.Remove(employeeId);
        }
    }

    private State GetOrAdd(Guid employeeId)
    {
        if (!_states.TryGetValue(employeeId, out var state))
        {
            state = new State();
            _states[employeeId] = state;
        }
        return state;
    }

    private sealed class State
    {
        public long LockedUntilUnixMs;
        public readonly List<long> FailureTimestampsUnixMs = new();
    }
}

using AlsaNor.Core.Time;

namespace AlsaNor.Data.Hr;

/// <summary>
/// An <see cref="IClock"/> that always returns one fixed instant.
/// </summary>
internal sealed class FixedInstantPayrollClock : IClock
{
    private readonly long _unixMillisecondsUtc;

    public FixedInstantPayrollClock(long unixMillisecondsUtc)
    {
        _unixMillisecondsUtc = unixMillisecondsUtc;
    }

    public long UnixMillisecondsUtc() => _unixMillisecondsUtc;
}

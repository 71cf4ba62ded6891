using AlsaNor.Core.Time;

namespace AlsaNor.Desktop.Composition;

/// <summary>Process-local launch origin passed explicitly to ready surfaces.</summary>
public sealed class StartupStamp
{
    public StartupStamp(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // Read once at construction, so every consumer sees the same launch origin.
        StartedAtUnixMs = clock.UnixMillisecondsUtc();
    }

    public long StartedAtUnixMs { get; }
}

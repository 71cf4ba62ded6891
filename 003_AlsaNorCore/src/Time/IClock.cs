namespace AlsaNor.Core.Time;

/// <summary>The source of the current instant.</summary>
public interface IClock
{
    /// <summary>The current instant as Unix milliseconds, UTC.</summary>
    long UnixMillisecondsUtc();
}

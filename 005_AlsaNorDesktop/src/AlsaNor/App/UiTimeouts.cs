namespace AlsaNor.App;

/// <summary>
/// Owns the one-shot timer inside its own code, so the single thing a caller must
/// remember - stopping it once it has run - is something that can no longer be missed.
/// It fires once and then stops, on the creating context like everything else here.
/// </summary>
public static class UiTimeouts
{
    /// <summary>
    /// Calls <paramref name="onElapsed"/> once, <paramref name="delay"/> from now, on
    /// the synchronisation context this was called from. Disposing the returned handle
    /// before then cancels it.
    /// </summary>
    public static IDisposable Schedule(TimeSpan delay, Action onElapsed)
    {
        ArgumentNullException.ThrowIfNull(onElapsed);

        // The delay serves as both the first due time and the period, but the tick handler below
        // disposes after the first firing.
        var timer = new UiTimer(delay);
        // The timer is stopped before the callback runs, so it fires only once.
        timer.Tick += (_, _) =>

        {
            // Disposing first means onElapsed can throw or take long without a second tick
            // following it.
            timer.Dispose();
            onElapsed();
        };
        timer.Start();
        // The timer is returned as the handle; disposing it before the first tick makes the queued
        // tick see IsEnabled false and drop it.
        return timer;
    }
}

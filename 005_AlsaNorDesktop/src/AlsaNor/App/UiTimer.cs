using System.Threading;

namespace AlsaNor.App;

/// <summary>
/// A timer whose callback runs on the synchronisation context it was created on, so
/// a view-model can put its changed notifications on the screen without marshalling.
/// </summary>
public sealed class UiTimer : IDisposable
{
    private readonly SynchronizationContext? _context;
    private readonly Lock _gate = new();
    private Timer? _timer;
    private TimeSpan _interval;

    public UiTimer(TimeSpan interval)
    {
        _interval = interval;
        // The context is captured at construction, so create the timer on the screen's thread for
        // ticks to land there.
        _context = SynchronizationContext.Current;
    }

    /// <summary>
    /// Raised on the creating thread's synchronisation context, or on a thread-pool
    /// thread when there was none.
    /// </summary>
    public event EventHandler? Tick;

    public TimeSpan Interval
    {
        get => _interval;
        set
        {
            _interval = value;
            // The interval field is written before the lock, but the running timer only changes
            // under it, so it cannot race Start or Stop.
            using (_gate.EnterScope())
            {
                var timer = _timer;
                // The same value is used for the due time and the period, so a new interval
                // restarts the count from now.
                timer?.Change(value, value);
            }
        }
    }

    public bool IsEnabled
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _timer is not null;
            }
        }
    }

    public void Start()
    {
        using (_gate.EnterScope())
        {
            // Starting twice is harmless: a running timer is kept rather than replaced.
            if (_timer is not null)
            {
                return;
            }
            _timer = new Timer(OnElapsed, null, _interval, _interval);
        }
    }

    public void Stop()
    {
        using (_gate.EnterScope())
        {
            // Disposing under the lock means a later IsEnabled sees the stop at once.
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void Dispose() => Stop();

    private void OnElapsed(object? state)
    {
        if (_context is null)
        {
            // Without a context the event fires directly on the thread-pool thread the timer uses.
            Raise(null);
            return;
        }
        // Post queues the tick, so it may run after Stop has been called.
        _context.Post(Raise, null);
    }

    private void Raise(object? state)
    {
        // A tick queued before Stop is discarded here instead of being raised late.
        if (!IsEnabled)
        {
            return;
        }
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

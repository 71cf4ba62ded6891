using System.Threading;

namespace AlsaNor.Attendance.Hosting;

/// <summary>
/// Thread-safe, read-only record of whether the attendance LAN hosted service
/// managed to bind its port at startup. The sales window can read this to show
/// a soft, Arabic-worded message instead of the QR code when the feature is
/// degraded - the service itself never throws a bind failure out of
/// <see cref="AttendanceLanHostedService.StartAsync"/>, so the rest of the app
/// always keeps running.
/// </summary>
public sealed class AttendanceStatus
{
    /// <summary>
    /// One lock guards all three fields, so a reader never sees IsRunning true paired with a null
    /// port or a stale message.
    /// </summary>
    private readonly Lock _gate = new();
    private bool _isRunning;
    private int? _boundPort;
    private string? _failureMessageArabic;

    /// <summary>
    /// Whether the hosted service successfully bound its port and is serving
    /// check-in requests.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _isRunning;
            }
        }
    }

    /// <summary>
    /// The TCP port Kestrel actually bound, after any fallback to the next
    /// try, or <see langword="null"/> while not running.
    /// </summary>
    public int? BoundPort
    {
        get
        {
            lock (_gate)
            {
                return _boundPort;
            }
        }
    }

    /// <summary>
    /// A soft Arabic description of why the feature is currently unavailable,
    /// or <see langword="null"/> while running normally.
    /// </summary>
    public string? FailureMessageArabic
    {
        get
        {
            lock (_gate)
            {
                return _failureMessageArabic;
            }
        }
    }

    /// <summary>Records a successful Kestrel bind on <paramref name="port"/>.</summary>
    public void ReportRunning(int port)
    {
        lock (_gate)
        {
            _isRunning = true;
            _boundPort = port;
            // A successful start clears any earlier failure message, so the window shows the QR
            // again.
            _failureMessageArabic = null;
        }
    }

    /// <summary>
    /// Records a bind failure and the soft Arabic message shown instead of a
    /// QR code.
    /// </summary>
    public void ReportFailed(string arabicMessage)
    {
        lock (_gate)
        {
            _isRunning = false;
            _boundPort = null;
            // The port is nulled together with the flag, so BoundPort is non-null only while
            // running.
            _failureMessageArabic = arabicMessage;
        }
    }

    /// <summary>Records a clean shutdown.</summary>
    public void ReportStopped()
    {
        lock (_gate)
        {
            // The failure message is deliberately left alone here. After a failed start followed
            // by a shutdown, FailureMessageArabic is still readable.
            _isRunning = false;
            _boundPort = null;
        }
    }
}

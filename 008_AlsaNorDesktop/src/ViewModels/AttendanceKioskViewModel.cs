using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using AlsaNor.Attendance;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Networking;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Time;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The attendance kiosk's live state: the rotating QR for the reception desk to show, the status of the LAN
/// listener, and the on-screen notification whenever an employee checks in.
///
/// Rotation is driven by a single-shot timer that recomputes the delay to the next token slot from the wall
/// clock on every tick rather than counting fixed intervals, so drift cannot build up on a kiosk left open for
/// a long time. The QR is rendered once per slot, not continuously.
/// </summary>
public sealed partial class AttendanceKioskViewModel : ObservableObject, IDisposable
{
    private readonly IClock _clock;
    private readonly QrTokenIssuer _issuer;
    private readonly IDeviceKeyStore _keyStore;
    private readonly AttendanceStatus _status;
    private readonly ILanEndpointProvider _lanEndpointProvider;
    private readonly AttendanceEventStore _eventStore;
    private readonly ILogger<AttendanceKioskViewModel> _logger;
    private readonly DispatcherTimer _timer;

    /// <summary>How many recently-recorded check-ins the kiosk column shows.</summary>
    private const int RecentEventsCount = 10;

    /// <summary>
    /// Device pixels across the rendered QR. Large enough that a phone at arm's length resolves every module
    /// on a projected screen.
    /// </summary>
    private const int TargetQrPixelSize = 420;

    /// <summary>How long a check-in notification stays on screen before it is dismissed.</summary>
    public static readonly TimeSpan NotificationDismissDelay = TimeSpan.FromSeconds(6);

    /// <summary>The check-in notifications currently on screen, in the order they arrived.</summary>
    public ObservableCollection<AttendanceNotificationItem> Notifications { get; } = [];

    /// <summary>
    /// The most recent check-ins, read back from the database (<see cref="AttendanceEventStore.ListRecent" />)
    /// rather than grown by this view model appending to the list - so the list always matches what was actually
    /// recorded, and it is not lost when the kiosk window is reopened.
    /// </summary>
    public ObservableCollection<AttendanceRecentEventItem> RecentEvents { get; } = [];

    [ObservableProperty]
    private BitmapImage? _qrImage;

    /// <summary>The square bitmap's edge in device pixels - its display size is this divided by the DPI, so it stays sharp.</summary>
    [ObservableProperty]
    private int _qrPixelSize;

    [ObservableProperty]
    private string _statusMessage = "جارٍ التحضير...";

    /// <summary>True while the attendance listener is not running or has no bound port.</summary>
    [ObservableProperty]
    private bool _isDegraded;

    public AttendanceKioskViewModel(
        IClock clock,
        QrTokenIssuer issuer,
        IDeviceKeyStore keyStore,
        AttendanceStatus status,
        ILanEndpointProvider lanEndpointProvider,
        AttendanceEventStore eventStore,
        ILogger<AttendanceKioskViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(issuer);
        ArgumentNullException.ThrowIfNull(keyStore);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(lanEndpointProvider);
        ArgumentNullException.ThrowIfNull(eventStore);
        ArgumentNullException.ThrowIfNull(logger);

        _clock = clock;
        _issuer = issuer;
        _keyStore = keyStore;
        _status = status;
        _lanEndpointProvider = lanEndpointProvider;
        _eventStore = eventStore;
        _logger = logger;

        // Fires at the token slot, not on a fixed interval - ScheduleNextTick recomputes the delay every time.
        _timer = new DispatcherTimer(DispatcherPriority.Normal);
        _timer.Tick += OnTick;

        // The listener may bind after this window has opened, and the address the QR carries can change with it,
        // so the kiosk refreshes as soon as the endpoint changes instead of waiting for the next slot.
        _lanEndpointProvider.Changed += OnLanEndpointChanged;

        // A committed check-in may be raised on any thread, so the notification is handed over to the UI thread below.
        _eventStore.Recorded += OnAttendanceRecorded;
    }

    /// <summary>
    /// Invoke is synchronous: the thread raising Changed waits until Refresh has run on the UI
    /// thread, where the bound properties must be set.
    /// </summary>
    private void OnLanEndpointChanged(object? sender, EventArgs e) => _timer.Dispatcher.Invoke(Refresh);

    /// <summary>
    /// Runs on whichever thread committed the check-in. Nothing thrown here reaches the recorder,
    /// because the check-in is already stored and only its display is at stake.
    /// </summary>
    private void OnAttendanceRecorded(object? sender, AttendanceRecordedEventArgs e)
    {
        try
        {
            // BeginInvoke so the recording thread never waits on the UI. The inner catch covers
            // failures while showing the notification, and the outer one covers failures while
            // posting it.
            DispatcherOperation operation = _timer.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    HandleRecorded(e);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "A committed attendance check-in for {EmployeeFullName} could not be shown on the kiosk screen.", e.EmployeeFullName);
                }
            });

            // BeginInvoke does not wait; an aborted operation means the dispatcher is already shutting down.
            if (operation.Status == DispatcherOperationStatus.Aborted)
                _logger.LogWarning("A committed attendance check-in for {EmployeeFullName} was not shown on the kiosk screen: the UI thread has already shut down.", e.EmployeeFullName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A committed attendance check-in for {EmployeeFullName} could not be posted to the kiosk UI thread.", e.EmployeeFullName);
        }
    }

    private void HandleRecorded(AttendanceRecordedEventArgs e)
    {
        var item = new AttendanceNotificationItem(e.EmployeeFullName, e.Direction, e.OccurredAtUnixMs);
        // The notification comes from the event arguments, not from a database read, so it still
        // appears even when the recent-events refresh below fails.
        Notifications.Add(item);
        ScheduleDismiss(item);

        RefreshRecentEventsFromDatabase();
    }

    private void ScheduleDismiss(AttendanceNotificationItem item)
    {
        // Each notification gets its own timer, so each one leaves six seconds after its own
        // arrival, whatever the order. Removal goes by item reference.
        var dismissTimer = new DispatcherTimer { Interval = NotificationDismissDelay };
        dismissTimer.Tick += (_, _) =>
        {
            // Stopped in its own first tick so it fires once; the timer is then unreferenced.
            dismissTimer.Stop();
            Notifications.Remove(item);
        };
        dismissTimer.Start();
    }

    /// <summary>
    /// Rebuilds <see cref="RecentEvents" /> from the latest check-ins stored in the database.
    /// A database read failure is logged and leaves the previous list in place rather than blanking it - losing an
    /// already-shown log to a transient read error would be worse than having the previous one on screen.
    /// </summary>
    private void RefreshRecentEventsFromDatabase()
    {
        IReadOnlyList<AttendanceRecentEventItem>? items = ReadRecentEventsSafely();
        if (items is null)
            return;

        // Cleared only after a successful read, so a failed read never empties the list.
        RecentEvents.Clear();
        foreach (AttendanceRecentEventItem item in items)
            RecentEvents.Add(item);
    }

    private IReadOnlyList<AttendanceRecentEventItem>? ReadRecentEventsSafely()
    {
        try
        {
            // ToList runs inside the try, so a failure while enumerating the records is caught
            // here as well.
            return _eventStore.ListRecent(RecentEventsCount).Select(AttendanceRecentEventItem.FromRecord).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The kiosk's recent-events list could not be read from the database.");
            return null;
        }
    }

    public void Start()
    {
        // Start may be called more than once; stopping first means only one pending tick ever
        // exists.
        _timer.Stop(); // let Refresh() -> ScheduleNextTick() below be the single source of timer truth
        Refresh();
        ScheduleNextTick();

        // Cold start: pick up what was already recorded without waiting for the next check-in.
        RefreshRecentEventsFromDatabase();
    }

    /// <summary>
    /// Only halts rotation. The Changed and Recorded subscriptions stay until Dispose, so check-ins
    /// still show.
    /// </summary>
    public void Stop() => _timer.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        // Single-shot by design: every tick recalculates the next one from the wall clock instead of
        // accumulating a fixed interval, so drift cannot compound over a long-running kiosk.
        _timer.Stop();
        Refresh();
        ScheduleNextTick();
    }

    private void ScheduleNextTick()
    {
        long now = _clock.UnixMillisecondsUtc();
        // Recomputed from the current clock reading, so a late tick still lands on the following
        // slot boundary.
        _timer.Interval = TimeSpan.FromMilliseconds(QrTokenIssuer.MillisecondsUntilNextSlotBoundary(now));
        _timer.Start();
    }

    private void Refresh()
    {
        // Both conditions are required: a running listener with no bound port takes the degraded
        // branch.
        if (_status is { IsRunning: true, BoundPort: { } port })
        {
            // Fetched fresh every time rather than cached, so a replaced device key is picked up without
            // restarting the window.
            DeviceKeys keys = _keyStore.GetOrCreate();
            IssuedAttendanceQr qr = _issuer.Issue(keys, port);
            (byte[] png, int pixelSize, _) = QrImageRenderer.RenderPngFitting(
                qr.Url ?? qr.TokenText, TargetQrPixelSize, 6);
            IsDegraded = false;
            QrImage = LoadBitmap(png);
            QrPixelSize = pixelSize;
            // A null Url means no LAN address yet; an endpoint change calls Refresh again and
            // replaces this message.
            StatusMessage = qr.Url is null
                ? "بانتظار اكتشاف عنوان الشبكة المحلية..."
                : "امسح هذا الرمز بكاميرا الهاتف لتسجيل الحضور.";
            return;
        }

        IsDegraded = true;
        // Cleared so a QR issued while the listener was up is not left on screen while degraded.
        QrImage = null;
        StatusMessage = _status.FailureMessageArabic ?? "الحضور عبر الشبكة المحلية غير متاح حاليًا على هذا الجهاز.";
    }

    private static BitmapImage LoadBitmap(byte[] pngBytes)
    {
        using var stream = new MemoryStream(pngBytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad; // read fully, so `stream` can be disposed right after EndInit
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze(); // cross-thread safe too, should anything ever need it; saves WPF re-checking on every render pass
        return image;
    }

    public void Dispose()
    {
        // Unsubscribing stops the provider and store from calling into this instance after
        // disposal and from keeping it reachable.
        _timer.Stop();
        _timer.Tick -= OnTick;
        _lanEndpointProvider.Changed -= OnLanEndpointChanged;
        _eventStore.Recorded -= OnAttendanceRecorded;
    }
}

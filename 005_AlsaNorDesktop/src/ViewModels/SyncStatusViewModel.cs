using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.App;
using AlsaNor.Core.Time;
using AlsaNor.Data.Sync;
using AlsaNor.Desktop.Composition;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The always-visible sync-status widget.
/// </summary>
/// <remarks>
/// <para>
/// <b>Reads the status source, never the database:</b>
/// <see cref="ISyncStatusSource"/> exposes the current snapshot, and
/// <see cref="ISyncStatusGateway"/> captures a fresh one on request.
/// </para>
/// <para>
/// <b>Throttled re-reads, never per-frame:</b> a UI-thread
/// <see cref="UiTimer"/> pumps every 250 ms, but the gateway
/// refresh only FIRES every 8th tick — ~2 s — via its own
/// non-reentrant guard.
/// </para>
/// <para>
/// <b>A shell, not a second owner:</b> every text rule lives in
/// <see cref="SyncStatusText"/>; the emergency bypass lives in
/// <see cref="IEmergencyBypassGateway"/>.
/// </para>
/// </remarks>
public sealed partial class SyncStatusViewModel : ObservableObject, IDisposable
{
    /// <summary>The pump's cadence for re-reading the status source.</summary>
    public static readonly TimeSpan CoalesceInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Pump ticks per gateway refresh — every 8th, ~2 s.
    /// </summary>
    public const int RefreshEveryTicks = 8;

    private readonly ISyncStatusSource _source;
    private readonly ISyncStatusGateway _gateway;
    private readonly IEmergencyBypassGateway _bypass;
    private readonly IClock _clock;
    private readonly ILogger<SyncStatusViewModel> _log;
    private UiTimer? _timer;
    private int _ticks;
    private int _refreshing;
    private bool _disposed;

    [ObservableProperty]
    private int _pendingCount;

    [ObservableProperty]
    private bool _hasPendingBadge;

    [ObservableProperty]
    private bool _hasBanner;

    [ObservableProperty]
    private bool _isBannerDismissible;

    [ObservableProperty]
    private bool _isBlocking;

    [ObservableProperty]
    private bool _canAuthoriseEmergencyBypass;

    [ObservableProperty]
    private bool _isUnderEmergencyBypass;

    [ObservableProperty]
    private string _statusTextAr = "غير متصل — العمل محفوظ محليًا وسيُرفع تلقائيًا";

    [ObservableProperty]
    private SyncSeverity _severity = SyncSeverity.Info;

    [ObservableProperty]
    private string _pendingBadgeAr = string.Empty;

    [ObservableProperty]
    private string _lastPushAr = string.Empty;

    [ObservableProperty]
    private string _lastPullAr = string.Empty;

    [ObservableProperty]
    private string _oldestPendingAr = string.Empty;

    [ObservableProperty]
    private string _bannerAr = string.Empty;

    [ObservableProperty]
    private string _projectionWarningAr = string.Empty;

    [ObservableProperty]
    private string _emergencyConfirmation = string.Empty;

    [ObservableProperty]
    private string _emergencyMessageAr = string.Empty;

    public SyncStatusViewModel(
        ISyncStatusSource source,
        ISyncStatusGateway gateway,
        IEmergencyBypassGateway bypass,
        IClock clock,
        ILogger<SyncStatusViewModel> log)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(bypass);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _source = source;
        _gateway = gateway;
        _bypass = bypass;
        _clock = clock;
        _log = log;

        // Paint the current snapshot before the first refresh.
        Apply(_source.Current);
    }

    /// <summary>
    /// Supplies the approver/reason pair for the emergency bypass.
    /// Returns <c>null</c> when cancelled. The operator's confirmation
    /// phrase rides in <see cref="EmergencyConfirmation"/>.
    /// </summary>
    public Func<Task<(Guid User, string Reason)?>>? ApprovalPrompt { get; set; }

    /// <summary>Raised when the indicator is invoked for details.</summary>
    public Action? DetailsRequested { get; set; }

    [RelayCommand]
    public void ShowDetails() => DetailsRequested?.Invoke();

    /// <summary>
    /// Starts the pump and fires one immediate refresh.
    /// </summary>
    public void Start()
    {
        // A second Start is a no-op, so one view model never runs two pumps; after Dispose it
        // never restarts.
        if (_disposed || _timer is not null) return;
        _timer = new UiTimer(CoalesceInterval);
        _timer.Tick += OnTick;
        _timer.Start();
        // Fire-and-forget: RefreshAsync catches its own failures, so the discarded task does not
        // fault unobserved except on cancellation.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Asks the gateway to capture a fresh snapshot.
    /// Non-reentrant: an already-running refresh wins.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Atomic swap to 1: a caller that finds 1 already set returns at once instead of queueing
        // a second capture.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        try
        {
            // ConfigureAwait(false) is fine here because nothing after the await touches bound
            // properties; the snapshot reaches the screen on the next tick's Apply.
            await _gateway.CaptureAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failure leaves the previous snapshot painted; the next 8th tick retries.
            _log.LogWarning(ex, "The sync indicator could not read its status; the last snapshot stands.");
        }
        finally
        {
            // Released in finally so a throwing capture cannot leave the guard stuck at 1 and
            // silence every later refresh.
            Volatile.Write(ref _refreshing, 0);
        }
    }

    [RelayCommand]
    public async Task AuthoriseEmergencyBypassAsync()
    {
        EmergencyMessageAr = string.Empty;
        // Only a Required recovery enables the bypass; the flag is recomputed from the snapshot on
        // every tick.
        if (!CanAuthoriseEmergencyBypass) return;
        try
        {
            // With no prompt wired, the bypass behaves as cancelled rather than proceeding without
            // an approver.
            var prompt = ApprovalPrompt ?? CancelledPrompt;
            // ConfigureAwait(true) keeps the resumption on the UI thread, since the following
            // lines set bound properties.
            var approval = await prompt().ConfigureAwait(true);
            if (approval is null)
            {
                EmergencyMessageAr = "أُلغيت العملية.";
                return;
            }
            var result = await _bypass
                .AuthoriseAsync(approval.Value.User, approval.Value.Reason, EmergencyConfirmation)
                .ConfigureAwait(true);
            EmergencyMessageAr = result.MessageAr;
            if (result.Outcome == EmergencyBypassOutcome.Authorised)
            {
                // The confirmation phrase is cleared only on success, so a rejected attempt keeps
                // it for correction.
                EmergencyConfirmation = string.Empty;
                _log.LogWarning(
                    "sync.recovery_bypassed: authorised from the sync screen. {Banner}",
                    "تم تجاوز الاسترجاع مؤقتًا — بانتظار بيانات السحابة");
            }
            // Refresh at once so the Bypassed state shows without waiting up to ~2 s for the pump.
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "The emergency bypass could not be authorised");
            EmergencyMessageAr = "تعذّر تنفيذ العملية. راجع السجل أو أعد المحاولة.";
        }
    }

    public void Dispose()
    {
        // Idempotent; also blocks a later Start from recreating the timer.
        if (_disposed) return;
        _disposed = true;
        if (_timer is not null)
        {
            // Unhooked before stopping so a tick already queued cannot re-enter OnTick.
            _timer.Tick -= OnTick;
            _timer.Stop();
            _timer = null;
        }
    }

    /// <summary>Test seam: drives exactly one tick.</summary>
    internal void PumpOnce() => OnTick(this, EventArgs.Empty);

    private void OnTick(object? sender, EventArgs e)
    {
        // The source is re-read on every tick (250 ms); only the gateway capture is throttled.
        Apply(_source.Current);
        // Counts 1..8: with RefreshEveryTicks = 8, ticks 1–7 return, the 8th resets to 0 and
        // refreshes, i.e. 8 × 250 ms = 2 s.
        if (++_ticks < RefreshEveryTicks) return;
        _ticks = 0;
        _ = RefreshAsync();
    }

    private void Apply(SyncSnapshot snapshot)
    {
        // One clock reading is shared by every relative-time text, so they agree within a single
        // Apply.
        var now = DateTimeOffset.FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc());
        StatusTextAr = SyncStatusText.Status(snapshot);
        PendingCount = snapshot.PendingCount;
        Severity = snapshot.Severity;
        PendingBadgeAr = SyncStatusText.PendingBadge(snapshot.PendingCount);
        // The badge shows exactly when the text rule yields a non-empty string, so zero pending
        // can hide it.
        HasPendingBadge = PendingBadgeAr.Length > 0;
        LastPushAr = SyncStatusText.LastPush(snapshot, now);
        LastPullAr = SyncStatusText.LastPull(snapshot);
        // Oldest-pending age appears only at Warning or a higher severity.
        OldestPendingAr = snapshot.Severity >= SyncSeverity.Warning
            ? SyncStatusText.OldestPending(snapshot, now)
            : string.Empty;
        BannerAr = SyncStatusText.Banner(snapshot, now);
        HasBanner = BannerAr.Length > 0;
        // A blocking banner is never dismissible, even at Warning.
        IsBannerDismissible = snapshot.Severity == SyncSeverity.Warning && !snapshot.IsBlocking;
        IsBlocking = snapshot.IsBlocking;
        CanAuthoriseEmergencyBypass = snapshot.Recovery == RecoveryState.Required;
        IsUnderEmergencyBypass = snapshot.Recovery == RecoveryState.Bypassed;
        // The warning appears only while recovery is active and some area remains unprojected.
        ProjectionWarningAr =
            snapshot.Recovery == RecoveryState.NotNeeded
            || SyncProjectionCoverage.UnprojectedAreasAr.Length == 0
                ? string.Empty
                : SyncProjectionCoverage.WarningBodyAr;
    }

    private static Task<(Guid User, string Reason)?> CancelledPrompt() =>
        Task.FromResult<(Guid, string)?>(null);
}

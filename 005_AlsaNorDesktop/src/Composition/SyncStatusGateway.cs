/*
 * Builds one SyncSnapshot per CaptureAsync call from persisted sync facts, the worker heartbeat,
 * the circuit breaker and the attendance local API status, then publishes it through
 * SyncStatusService. The snapshot is first assembled with a placeholder Ok severity.
 * SyncSeverityLadder then evaluates it together with heartbeat liveness, the current time and
 * whether a tenant is configured, and its result replaces that severity. Connectivity is decided
 * in order: authentication gate state first, then recent push or pull contact, then circuit state.
 */
using AlsaNor.Attendance.Hosting;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sync;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// Turns durable local facts and the in-process worker heartbeat into the single
/// <see cref="SyncSnapshot"/> every Owner surface consumes.
/// </summary>
public sealed class SyncStatusGateway : ISyncStatusGateway
{
    private readonly SyncStatusReader _reader;
    private readonly SyncStatusService _status;
    private readonly ISyncHeartbeat _heartbeat;
    private readonly ISyncCircuitBreaker _circuit;
    private readonly AttendanceStatus _localApi;
    private readonly AlsaNor.Core.Time.IClock _clock;
    private readonly SyncClientOptions _options;
    /// <summary>
    /// This is optional; when it is absent, only the options tenant decides whether cloud is
    /// configured.
    /// </summary>
    private readonly ICloudCredentialStore? _credentials;

    public SyncStatusGateway(
        SyncStatusReader reader,
        SyncStatusService status,
        ISyncHeartbeat heartbeat,
        ISyncCircuitBreaker circuit,
        AttendanceStatus localApi,
        AlsaNor.Core.Time.IClock clock,
        SyncClientOptions options,
        ICloudCredentialStore? credentials = null)
    {
        // The credential store is the one dependency allowed to be null.
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(heartbeat);
        ArgumentNullException.ThrowIfNull(circuit);
        ArgumentNullException.ThrowIfNull(localApi);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(options);

        _reader = reader;
        _status = status;
        _heartbeat = heartbeat;
        _circuit = circuit;
        _localApi = localApi;
        _clock = clock;
        _options = options;
        _credentials = credentials;
    }

    /// <summary>
    /// Cloud is configured when a tenant is known, either from the stored
    /// credential or from the client options.
    /// </summary>
    private bool CloudConfigured =>
        !string.IsNullOrWhiteSpace(_credentials?.Current.TenantId)
        || !string.IsNullOrWhiteSpace(_options.TenantId);

    /// <summary>Gathers one snapshot, derives its severity and publishes it.</summary>
    public async Task<SyncSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
    {
        var facts = await _reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        // now is read once and shared by connectivity, pull lag and severity; the heartbeat age
        // below takes its own clock reading.
        var now = DateTimeOffset.FromUnixTimeMilliseconds(_clock.UnixMillisecondsUtc());

        var liveness = new SyncLiveness(
            HeartbeatAge: TimeSpan.FromMilliseconds(
                Math.Max(0, _clock.UnixMillisecondsUtc() - _heartbeat.LastBeatUnixMs)),
            FlusherEverBeat: _heartbeat.HasEverBeaten,
            OpenSyncAlertType: facts.OpenSyncAlertType);

        var snapshot = new SyncSnapshot(
            Connectivity: Connectivity(facts, now),
            PendingCount: facts.PendingCount,
            FailedCount: facts.FailedCount,
            DeadLetteredCount: facts.DeadLetteredCount,
            DeadLetteredValueMinor: facts.DeadLetteredValueMinor,
            LastPushSuccessUtc: Moment(facts.LastPushSuccessAtUtc),
            LastPullSuccessUtc: Moment(facts.LastPullSuccessAtUtc),
            OldestPendingUtc: Moment(facts.OldestPendingAtUtc),
            PullLag: facts.LastPullSuccessAtUtc is { } pull
                ? now - DateTimeOffset.FromUnixTimeMilliseconds(pull)
                : null,
            ConsecutiveFailures: _circuit.ConsecutiveFailures,
            ClockSkew: null,
            LastErrorMessageAr: string.IsNullOrWhiteSpace(facts.LastErrorText) ? null : facts.LastErrorText,
            Recovery: facts.Recovery,
            LocalApi: LocalApi(),
            Severity: SyncSeverity.Ok,
            GateState: facts.GateState);

        var derived = snapshot with
        {
            Severity = SyncSeverityLadder.Evaluate(snapshot, liveness, now, CloudConfigured),
        };

        // Published after severity is derived, so subscribers never see the placeholder Ok
        // value.
        _status.Publish(derived);
        return derived;
    }

    private ConnectivityState Connectivity(SyncStatusFacts facts, DateTimeOffset now)
    {
        // Authentication state dominates ordinary circuit state.
        if (facts.GateState is "sync_unauthenticated" or "sync_revoked")
        {
            return ConnectivityState.Unauthenticated;
        }

        // The later of the two success times counts as contact, and either may be null: push 5000
        // with pull null gives 5000.
        var contact = Max(facts.LastPushSuccessAtUtc, facts.LastPullSuccessAtUtc);
        // Contact younger than 360 seconds means Online.
        if (contact is { } at && now - DateTimeOffset.FromUnixTimeMilliseconds(at) < RecentContact)
        {
            return ConnectivityState.Online;
        }

        // Without recent contact, a circuit that is not Open and has no consecutive failures reads
        // as Disconnected. An Open circuit or any recorded failure reads as Degraded.
        return _circuit.State != SyncCircuitState.Open && _circuit.ConsecutiveFailures <= 0
            ? ConnectivityState.Disconnected
            : ConnectivityState.Degraded;
    }

    private LocalApiState LocalApi()
    {
        // The port is shown only when the API is running and reports a bound port. Otherwise its
        // Arabic failure message, if any, fills the endpoint text, and failing that the state is
        // Unknown.
        if (_localApi.IsRunning && _localApi.BoundPort is { } port)
        {
            return new LocalApiState(Listening: true, EndpointText: $":{port}");
        }

        return _localApi.FailureMessageArabic is { } failure
            ? new LocalApiState(Listening: false, EndpointText: failure)
            : LocalApiState.Unknown;
    }

    private static DateTimeOffset? Moment(long? unixMs) =>
        unixMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;

    /// <summary>
    /// Returns the larger value, or whichever one is non-null, or null when both are null.
    /// </summary>
    private static long? Max(long? a, long? b) => a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);

    private static readonly TimeSpan RecentContact = TimeSpan.FromSeconds(360);
}

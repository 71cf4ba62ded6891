using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The sync loop: the cycle's start-up work once, then one turn after another, beating the local heartbeat after
/// each and waiting the turn's delay (cut short by a wake when the delay allows it).
/// </summary>
public sealed class OutboxFlushService : BackgroundService
{
    private readonly ISyncCycle _cycle;
    private readonly ISyncHeartbeat _heartbeat;
    private readonly ISyncWake _wake;
    private readonly ILogger<OutboxFlushService> _log;

    public OutboxFlushService(ISyncCycle cycle, ISyncHeartbeat heartbeat, ISyncWake wake, ILogger<OutboxFlushService> log)
    {
        ArgumentNullException.ThrowIfNull(cycle);
        ArgumentNullException.ThrowIfNull(heartbeat);
        ArgumentNullException.ThrowIfNull(wake);
        ArgumentNullException.ThrowIfNull(log);
        _cycle = cycle;
        _heartbeat = heartbeat;
        _wake = wake;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _cycle.StartupAsync(stoppingToken).ConfigureAwait(false);
        while (!stoppingToken.IsCancellationRequested)
        {
            TimeSpan delay;
            bool interruptible;
            try
            {
                SyncCycleOutcome outcome = await _cycle.RunAsync(stoppingToken).ConfigureAwait(false);
                _heartbeat.Beat();
                delay = outcome.Delay;
                interruptible = outcome.DelayIsInterruptible;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _heartbeat.Fault();
                _log.LogError(ex, "sync.loop: a turn failed; the next one runs after the fault backoff.");
                delay = TimeSpan.FromMilliseconds(SyncLoopLimits.FaultBackoffMs);
                interruptible = false;
            }

            try
            {
                if (interruptible)
                {
                    await _wake.WaitAsync(delay, stoppingToken).ConfigureAwait(false);
                }
                else if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
                }

                _wake.Consume();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
        }
    }
}

/// <summary>
/// The process-wide watchdog: raises the stalled-sync alert when the loop's heartbeat goes stale, and keeps the
/// licence lease fresh (a refused or unreachable refresh leaves the stored lease standing).
/// </summary>
public sealed class SyncWatchdogService : BackgroundService
{
    private readonly ISyncHeartbeat _heartbeat;
    private readonly ISyncGateWriter _gateWriter;
    private readonly ILicenceRefresher _licence;
    private readonly IClock _clock;
    private readonly ILogger<SyncWatchdogService> _log;

    public SyncWatchdogService(
        ISyncHeartbeat heartbeat, ISyncGateWriter gateWriter, ILicenceRefresher licence, IClock clock, ILogger<SyncWatchdogService> log)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);
        ArgumentNullException.ThrowIfNull(gateWriter);
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _heartbeat = heartbeat;
        _gateWriter = gateWriter;
        _licence = licence;
        _clock = clock;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _licence.LoadAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _log.LogWarning(ex, "sync.watchdog: the stored licence lease could not be read.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                long age = _clock.UnixMillisecondsUtc() - _heartbeat.LastBeatUnixMs;
                if (_heartbeat.HasEverBeaten && age > SyncLoopLimits.StaleBeatMs)
                {
                    await _gateWriter.RaiseSyncAlertAsync(SyncGateWriter.SyncStalledAlert, "Warning",
                        "المزامنة متوقفة", "لم تعمل المزامنة منذ مدة؛ أعد تشغيل البرنامج إن استمر ذلك.", stoppingToken).ConfigureAwait(false);
                }

                await _licence.RefreshAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _log.LogWarning(ex, "sync.watchdog: a check failed; it runs again next interval.");
            }

            try
            {
                await Task.Delay(SyncLoopLimits.WatchdogIntervalMs, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}

/// <summary>Loads the stored cloud credentials before the sync loop needs them.</summary>
public sealed class CloudCredentialLoadService : IHostedService
{
    private readonly ICloudCredentialStore _credentials;

    public CloudCredentialLoadService(ICloudCredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        _credentials = credentials;
    }

    public Task StartAsync(CancellationToken cancellationToken) => _credentials.LoadAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Runs the baseline upload when it is signalled, and re-checks every few minutes.</summary>
public sealed class BaselineUploadService : BackgroundService
{
    private static readonly TimeSpan Recheck = TimeSpan.FromMinutes(5);
    private readonly IBaselineRunner _runner;
    private readonly ILogger<BaselineUploadService> _log;

    public BaselineUploadService(IBaselineRunner runner, ILogger<BaselineUploadService> log)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(log);
        _runner = runner;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _runner.RunOnceAsync(stoppingToken).ConfigureAwait(false);
                await _runner.WaitAsync(Recheck, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "sync.baseline: a run failed; it is tried again.");
                await Task.Delay(SyncLoopLimits.FaultBackoffMs, stoppingToken).ConfigureAwait(false);
            }
        }
    }
}

/// <summary>The cloud heartbeat, once a minute.</summary>
public sealed class CloudHeartbeatService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    private readonly ISyncHeartbeatReporter _reporter;
    private readonly ILogger<CloudHeartbeatService> _log;

    public CloudHeartbeatService(ISyncHeartbeatReporter reporter, ILogger<CloudHeartbeatService> log)
    {
        ArgumentNullException.ThrowIfNull(reporter);
        ArgumentNullException.ThrowIfNull(log);
        _reporter = reporter;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _reporter.BeatOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _log.LogWarning(ex, "sync.heartbeat: a beat failed.");
            }

            try
            {
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}

/// <summary>
/// Publishes the pharmacy's profile (the <c>tenant</c> row) to the cloud once the device is enrolled and no
/// snapshot of it has been queued yet; later edits queue their own through the settings store.
/// </summary>
public sealed class TenantProfilePublisher : BackgroundService
{
    private static readonly TimeSpan Recheck = TimeSpan.FromMinutes(1);
    private readonly ICloudCredentialStore _credentials;
    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _reads;
    private readonly IClock _clock;
    private readonly ILogger<TenantProfilePublisher> _log;

    public TenantProfilePublisher(
        ICloudCredentialStore credentials, IMainDbWriteGate gate, IMainDbConnectionSource reads, IClock clock,
        ILogger<TenantProfilePublisher> log)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _credentials = credentials;
        _gate = gate;
        _reads = reads;
        _clock = clock;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (_credentials.Current.IsEnrolled && !await QueuedBeforeAsync(stoppingToken).ConfigureAwait(false))
                {
                    long now = _clock.UnixMillisecondsUtc();
                    await _gate.ExecuteAsync(WriteIntent.On("outbox_messages", "sync_gate"), async (connection, ct) =>
                    {
                        await TenantProfileSync.QueueAsync(connection, Guid.Empty, now, ct).ConfigureAwait(false);
                        return true;
                    }, stoppingToken).ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _log.LogWarning(ex, "sync.tenant_profile: the profile could not be queued; it is tried again.");
            }

            try
            {
                await Task.Delay(Recheck, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task<bool> QueuedBeforeAsync(CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = _reads.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM outbox_messages WHERE entity_type = 'tenant' LIMIT 1;";
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
    }
}

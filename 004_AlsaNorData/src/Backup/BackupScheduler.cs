using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Time;

namespace AlsaNor.Data.Backup;

/// <summary>
/// The scheduled backup: on start and then every <see cref="PollIntervalMs"/> it takes a run through
/// <see cref="BackupService"/> when the newest local run is <see cref="IntervalMs"/> old or there is none, and
/// mirrors the run to the second destination when one is set. A failed mirror leaves the local run standing;
/// a failed run is logged and tried again on the next turn.
/// </summary>
public sealed class BackupScheduler : BackgroundService
{
    /// <summary>How often the scheduler asks whether a run is due: five minutes.</summary>
    public const int PollIntervalMs = 300_000;

    /// <summary>The gap between scheduled runs: one day.</summary>
    public const long IntervalMs = 86_400_000L;

    private readonly BackupService _backups;
    private readonly BackupDestinationReader _destinations;
    private readonly IClock _clock;
    private readonly ILogger<BackupScheduler> _log;

    /// <summary>Builds the scheduler over the backup service and the destination reader.</summary>
    public BackupScheduler(
        BackupService backups,
        BackupDestinationReader destinations,
        IClock clock,
        ILogger<BackupScheduler> log)
    {
        ArgumentNullException.ThrowIfNull(backups);
        ArgumentNullException.ThrowIfNull(destinations);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        _backups = backups;
        _destinations = destinations;
        _clock = clock;
        _log = log;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Host start-up is not held up by the first snapshot.
        await Task.Yield();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunIfDueAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                _log.LogError(e, "backup.scheduled_failed: the backup did not complete; the next turn is in {Delay} ms.", PollIntervalMs);
            }

            try
            {
                await Task.Delay(PollIntervalMs, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Takes and mirrors a run when one is due; returns the run, or null when none was due.</summary>
    internal async Task<BackupRun?> RunIfDueAsync(CancellationToken cancellationToken)
    {
        BackupHealth health = await _destinations.ReadHealthAsync(cancellationToken).ConfigureAwait(false);
        long now = _clock.UnixMillisecondsUtc();
        // A newest run stamped in the future (the clock moved back) is treated as due, as the integrity
        // schedule treats it.
        if (health.NewestLocalAtUtcMs is { } newest && now - newest >= 0 && now - newest < IntervalMs)
        {
            return null;
        }

        BackupRun run = await _backups.RunAsync(cancellationToken).ConfigureAwait(false);
        string? secondary = await _destinations.ReadSecondaryRootAsync(cancellationToken).ConfigureAwait(false);
        if (run.Taken && secondary is not null)
        {
            try
            {
                await BackupService.MirrorAsync(run.DirectoryPath, secondary, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(e, "backup.mirror_failed: {Secondary} could not take the copy; the local run stands.", secondary);
            }
        }

        return run;
    }
}

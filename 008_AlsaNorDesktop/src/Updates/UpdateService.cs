using System.Reflection;
using Microsoft.Extensions.Hosting;
using Velopack;

namespace AlsaNor.Desktop.Updates;

/// <summary>
/// Checks for application updates through Velopack. An update that is already staged and pending a restart is
/// applied right away; otherwise a newer release is downloaded and set to be applied silently once the app exits.
/// Never downgrades, and never blocks startup with a failure - an offline launch or an unreachable feed must not
/// keep an employee out.
///
/// The feed comes from an environment variable, or failing that from an assembly-metadata value stamped in at
/// build time.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Set this in the environment of the process that launches AlsaNor to point the update feed somewhere
    /// else. Overrides any build-time value - see <see cref="ResolveFeed"/>.
    /// </summary>
    public const string FeedEnvironmentVariable = "ALSANOR_UPDATE_FEED";

    /// <summary>Optional additional channel selection, mirroring <c>vpk pack --channel</c>. Unset means the feed's default channel.</summary>
    public const string ChannelEnvironmentVariable = "ALSANOR_UPDATE_CHANNEL";

    /// <summary>
    /// The <c>AssemblyMetadata</c> key a release build stamps the feed under, for a build that knows the feed at
    /// build time rather than at run time.
    /// </summary>
    public const string FeedMetadataKey = "AlsaNor.UpdateFeed";

    /// <summary>
    /// The feed to check, in precedence order: the environment variable outranks whatever was compiled into the
    /// binary, so a deliberate override always wins. Null when neither is set.
    /// </summary>
    public static string? ResolveFeed()
    {
        // A blank or whitespace-only variable counts as unset, so it falls through to the
        // build-time value.
        string? fromEnvironment = Environment.GetEnvironmentVariable(FeedEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment.Trim();

        // The key match is ordinal and case-sensitive; if several attributes share the key, the
        // first one returned wins.
        string? fromAssembly = typeof(UpdateService).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, FeedMetadataKey, StringComparison.Ordinal))
            ?.Value;
        if (!string.IsNullOrWhiteSpace(fromAssembly))
            return fromAssembly.Trim();

        return null;
    }

    /// <param name="ct">Cancels only an in-flight download.</param>
    public static async Task CheckAndApplyAsync(CancellationToken ct)
    {
        string? feed = ResolveFeed();
        if (feed is null)
            return; // no feed anywhere = a dev run, or a build that was never stamped

        try
        {
            var options = new UpdateOptions
            {
                AllowVersionDowngrade = false,
                ExplicitChannel = Environment.GetEnvironmentVariable(ChannelEnvironmentVariable),
            };

            // Created inside the try, so a malformed feed string is swallowed like any other
            // update failure.
            var manager = new UpdateManager(feed, options);

            // Running from a dev tree or an uninstalled copy: nothing to update.
            if (!manager.IsInstalled)
                return;

            // An update is already on disk waiting for a restart - apply it now and do not start a fresh download.
            if (manager.UpdatePendingRestart is { } pending)
            {
                // Velopack exits the process here to apply and restart, so the return only matters
                // if it comes back.
                manager.ApplyUpdatesAndRestart(pending);
                return;
            }

            UpdateInfo? update = await manager.CheckForUpdatesAsync().ConfigureAwait(true);
            if (update is null)
                return;

            // ct reaches only the download. Cancelling it throws, the catch below swallows that,
            // and the apply step is skipped.
            await manager.DownloadUpdatesAsync(update, cancelToken: ct).ConfigureAwait(true);

            // Only once this release is fully on disk: it is applied silently after the app exits, without restarting it.
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: true, restart: false);
        }
        catch (Exception)
        {
            // Any failure here (feed unreachable, offline, …) is silent rather than user-facing:
            // startup must never be blocked by an update check.
        }
    }
}

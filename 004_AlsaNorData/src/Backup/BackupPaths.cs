using System.Globalization;

namespace AlsaNor.Data.Backup;

/// <summary>
/// Where a terminal's backups sit and how a run's directory is named. A run is named after the UTC instant
/// it was taken (<c>backup-yyyyMMdd-HHmmss-fff</c>), so its stamp is read back from the name alone and runs
/// sort by it whatever the file times say.
/// </summary>
public static class BackupPaths
{
    private const string Prefix = "backup-";
    private const string StampFormat = "yyyyMMdd-HHmmss-fff";

    /// <summary>The backup root for a data root: <c>&lt;DataRoot&gt;/backups</c>.</summary>
    public static string LocalRootFor(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        return Path.Combine(dataRoot, "backups");
    }

    /// <summary>The directory name of a run taken at <paramref name="takenAtUtcMs"/>.</summary>
    public static string DirectoryNameFor(long takenAtUtcMs) =>
        Prefix + DateTimeOffset.FromUnixTimeMilliseconds(takenAtUtcMs).UtcDateTime.ToString(StampFormat, CultureInfo.InvariantCulture);

    /// <summary>The stamp a run's directory name carries, or <see langword="null"/> when the name is not a run's.</summary>
    public static long? TryReadStamp(string directoryName)
    {
        if (directoryName is null
            || !directoryName.StartsWith(Prefix, StringComparison.Ordinal)
            || !DateTime.TryParseExact(
                directoryName[Prefix.Length..],
                StampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime taken))
        {
            return null;
        }

        return new DateTimeOffset(taken, TimeSpan.Zero).ToUnixTimeMilliseconds();
    }
}

namespace AlsaNor.Data.Backup;

/// <summary>What the backup roots hold right now, for the health screen, the alert bell and the diagnostic bundle.</summary>
/// <param name="NewestLocalAtUtcMs">The newest published run under the local root; null when there is none.</param>
/// <param name="SecondaryConfigured">Whether a second destination is set (<c>backup.secondary_path</c>).</param>
/// <param name="SecondaryPath">The second destination, empty when none is set.</param>
/// <param name="SecondaryReachable">Whether the second destination could be listed.</param>
/// <param name="NewestSecondaryAtUtcMs">The newest run on the second destination; null when there is none.</param>
public sealed record BackupHealth(
    long? NewestLocalAtUtcMs,
    bool SecondaryConfigured,
    string SecondaryPath,
    bool SecondaryReachable,
    long? NewestSecondaryAtUtcMs);

/// <summary>One thing wrong with the backups, in the words the owner reads.</summary>
/// <param name="TextAr">The Arabic warning.</param>
/// <param name="IsUrgent">True when the data is at risk now (no backup at all, or none for a week).</param>
public sealed record BackupWarning(string TextAr, bool IsUrgent);

/// <summary>
/// Judges a <see cref="BackupHealth"/> against the clock. Pure: the same health and instant always give the
/// same warnings, so a screen and the diagnostic bundle agree.
/// </summary>
public static class BackupHealthRules
{
    /// <summary>A newest run older than this is stale: two days.</summary>
    public const long StaleAfterMs = 2L * 86_400_000L;

    /// <summary>A newest local run older than this is urgent: seven days.</summary>
    public const long UrgentAfterMs = 7L * 86_400_000L;

    /// <summary>The warnings the health gives at <paramref name="nowUtcMs"/>; empty when all is well.</summary>
    public static IReadOnlyList<BackupWarning> Assess(long nowUtcMs, BackupHealth health)
    {
        ArgumentNullException.ThrowIfNull(health);
        var warnings = new List<BackupWarning>();

        if (health.NewestLocalAtUtcMs is not { } local)
        {
            warnings.Add(new BackupWarning("لا توجد أي نسخة احتياطية على هذا الجهاز.", true));
        }
        else if (nowUtcMs - local >= StaleAfterMs)
        {
            warnings.Add(new BackupWarning(
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"آخر نسخة احتياطية على هذا الجهاز عمرها {(nowUtcMs - local) / 86_400_000L} يوم."),
                nowUtcMs - local >= UrgentAfterMs));
        }

        if (!health.SecondaryConfigured)
        {
            return warnings;
        }

        if (!health.SecondaryReachable)
        {
            warnings.Add(new BackupWarning("الوجهة الثانية للنسخ الاحتياطي غير متاحة: " + health.SecondaryPath, false));
        }
        else if (health.NewestSecondaryAtUtcMs is not { } secondary || nowUtcMs - secondary >= StaleAfterMs)
        {
            warnings.Add(new BackupWarning("لا توجد نسخة حديثة على الوجهة الثانية: " + health.SecondaryPath, false));
        }

        return warnings;
    }
}

namespace AlsaNor.Attendance.Firewall;

/// <summary>ثوابت مشتركة لقاعدة جدار الحماية.</summary>
public static class FirewallPaths
{
    /// <summary>اسم قاعدة جدار الحماية التي يُنشئها التطبيق.</summary>
    public const string RuleName = "AlsaNor Attendance (LAN)";

    /// <summary>
    /// مقارنة المسارات بعد توحيدها إلى صيغتها الكاملة، دون حساسية لحالة الأحرف.
    /// يُعاد false إذا كان أحد المسارين فارغًا.
    /// </summary>
    public static bool PathsMatch(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        // Both sides go through Path.GetFullPath, so a relative path resolves against the current
        // directory and may throw on invalid characters.
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    // يُزال الفراغ والاقتباس الخارجي ثم يُحل المسار إلى صيغته الكاملة المطلقة.
    private static string Normalize(string path) => Path.GetFullPath(path.Trim().Trim('"'));
}

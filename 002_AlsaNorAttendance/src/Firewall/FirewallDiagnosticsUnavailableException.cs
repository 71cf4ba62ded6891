namespace AlsaNor.Attendance.Firewall;

/// <summary>
/// يُرمى عندما لا يمكن قراءة قواعد جدار حماية ويندوز أصلًا (مخرجات netsh غير مقروءة/غير
/// معترف بها — مثلًا ويندوز بلغة غير إنجليزية). هذا يمنع الإبلاغ الكاذب "لا توجد قواعد
/// حظر متعارضة" عندما يكون فحص جدار الحماية نفسه قد فشل.
/// </summary>
public sealed class FirewallDiagnosticsUnavailableException : Exception
{
    /// <summary>
    /// Used when netsh output is unrecognised, so callers never read an empty rule list as "no
    /// conflicting block rules".
    /// </summary>
    public FirewallDiagnosticsUnavailableException(string message) : base(message) { }

    public FirewallDiagnosticsUnavailableException(string message, Exception innerException)
        : base(message, innerException) { }
}

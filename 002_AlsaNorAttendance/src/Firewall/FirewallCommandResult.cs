namespace AlsaNor.Attendance.Firewall;

/// <summary>ناتج تشغيل أمر netsh.</summary>
public sealed record FirewallCommandResult(
    bool Succeeded,
    int ExitCode,
    string StandardOutput,
    string StandardError);

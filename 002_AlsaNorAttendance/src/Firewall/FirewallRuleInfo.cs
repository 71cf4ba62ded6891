namespace AlsaNor.Attendance.Firewall;

/// <summary>قاعدة جدار حماية كما قُرئت من مخرجات netsh.</summary>
public sealed record FirewallRuleInfo(
    string RuleName,
    bool Enabled,
    string Direction,
    string Profiles,
    string Program,
    string Protocol,
    string LocalPort,
    string Action);

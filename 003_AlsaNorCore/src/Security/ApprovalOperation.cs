namespace AlsaNor.Core.Security;

/// <summary>
/// One operation of the owner's approval matrix («مصفوفة موافقات المالك»): the permission it is done under,
/// what its threshold measures, the <c>app_settings</c> key holding the threshold (none for an operation that
/// always needs approval) and the threshold used when no value is stored.
/// </summary>
public sealed record ApprovalOperation(
    string Name,
    PosPermission Permission,
    ApprovalThresholdKind Kind,
    string? SettingKey,
    long DefaultThreshold);

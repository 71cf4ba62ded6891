namespace AlsaNor.Core.Security;

/// <summary>The Arabic names of the staff roles, as the screens show them.</summary>
public static class PosRoleLabels
{
    public static string LabelAr(PosRole role) => role switch
    {
        PosRole.Owner => "المالك",
        PosRole.Pharmacist => "صيدلاني",
        PosRole.Cashier => "كاشير",
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Not a staff role."),
    };
}

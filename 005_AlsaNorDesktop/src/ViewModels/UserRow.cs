using AlsaNor.Core.Security;
using AlsaNor.Desktop.Controls;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>صفٌّ في صفحة المستخدمين، جاهزٌ للعرض من دون أن يحسب الواجهةُ شيئاً.</summary>
public sealed record UserRow(
    Guid Id,
    string Username,
    string DisplayNameAr,
    PosRole Role,
    bool IsActive)
{
    /// <summary>
    /// Computed per read from Role, so a changed role label needs no stored copy.
    /// </summary>
    public string RoleAr => PosRoleLabels.LabelAr(Role);

    public string StateAr => IsActive ? "فعّال" : "موقوف";

    /// <summary>
    /// Tone follows the same flag as StateAr so badge colour and text always agree.
    /// </summary>
    public BadgeTone StateTone => IsActive ? BadgeTone.Ok : BadgeTone.Danger;
}

using AlsaNor.Core.Security;

namespace AlsaNor.Data.Identity;

/// <summary>
/// The result of a successful credential check — identity and role
/// only. The caller decides where it goes. <c>Role</c> is the parsed
/// enum value, not <c>app_users.role</c>'s raw TEXT.
/// </summary>
/// <param name="AppUserId">PK of the <c>app_users</c> row that cleared the challenge.</param>
/// <param name="Username">Login name as stored.</param>
/// <param name="DisplayName">Arabic display name for the signed-in-as banner.</param>
/// <param name="Role">Parsed role.</param>
public sealed record SignedInUser(
    Guid AppUserId,
    string Username,
    string DisplayName,
    PosRole Role)
{
    /// <summary>
    /// The role's own wording, so every caller that prints one reads the
    /// same words; the store says <c>Owner</c> and an operator reads "مالك".
    /// </summary>
    public string RoleAr => PosRoleLabels.LabelAr(Role);
}

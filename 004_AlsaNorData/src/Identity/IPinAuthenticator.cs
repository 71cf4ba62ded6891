using AlsaNor.Core.Security;

namespace AlsaNor.Data.Identity;

/// <summary>
/// PIN checks against the staff roster: sign-in, the approval step of a gated action, and the fresh read of a
/// user's active role. Backed by <see cref="AppUserStore"/>.
/// </summary>
public interface IPinAuthenticator
{
    /// <summary>Checks a sign-in PIN; a success stamps the last login.</summary>
    Task<PinVerifyResult> VerifyPinAsync(Guid appUserId, string pin, CancellationToken cancellationToken = default);

    /// <summary>Checks an approver's PIN without signing them in.</summary>
    Task<PinVerifyResult> VerifyApprovalPinAsync(Guid appUserId, string pin, CancellationToken cancellationToken = default);

    /// <summary>The user's active role, or null for an unknown, deleted or inactive user.</summary>
    Task<PosRole?> ReadActiveRoleAsync(Guid appUserId, CancellationToken cancellationToken = default);
}

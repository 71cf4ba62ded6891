/*
 * Decides whether a sale-screen action may go ahead. The decision comes either from the acting
 * user's stored role or from a user id and PIN gathered through a caller-supplied prompt. Both
 * routes read through IPinAuthenticator and settle the answer with
 * PosPermissionMatrix.IsGrantedTo. The result names who approved and carries an Arabic message for
 * refusals. IdentifyAsync reuses the same prompt-and-verify steps to return a verified user
 * without any permission check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;

namespace AlsaNor.Desktop.Security;

/// <summary>
/// ApprovedByAppUserId is null whenever Granted is false.
/// </summary>
public sealed record PermissionGrant(
    bool Granted,
    Guid? ApprovedByAppUserId,
    string MessageAr);

public sealed class PermissionChecker
{
    private readonly IPinAuthenticator _authenticator;

    private const string CouldNotVerify = "تعذّر التحقّق من الصلاحية.";

    public PermissionChecker(IPinAuthenticator authenticator)
    {
        ArgumentNullException.ThrowIfNull(authenticator);
        _authenticator = authenticator;
    }

    /// <summary>
    /// Lets PosPermissionMatrix decide, per permission, whether a PIN is needed, then defers to the
    /// overload below.
    /// </summary>
    public Task<PermissionGrant> RequireAsync(
        SignedInUser actingUser, PosPermission permission,
        Func<Task<(Guid AppUserId, string Pin)?>> promptForApproval,
        CancellationToken cancellationToken = default)
    {
        return RequireAsync(
            actingUser, permission, PosPermissionMatrix.RequiresApprovalPin(permission),
            promptForApproval, cancellationToken);
    }

    public async Task<PermissionGrant> RequireAsync(
        SignedInUser actingUser, PosPermission permission, bool requireApprovalPin,
        Func<Task<(Guid AppUserId, string Pin)?>> promptForApproval,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actingUser);
        ArgumentNullException.ThrowIfNull(promptForApproval);

        // Without a PIN, the role is read fresh by id rather than taken from actingUser. A null
        // role refuses, and a granted result names the acting user as approver.
        if (!requireApprovalPin)
        {
            var role = await _authenticator
                .ReadActiveRoleAsync(actingUser.AppUserId, cancellationToken)
                .ConfigureAwait(false);

            return role is { } heldRole && PosPermissionMatrix.IsGrantedTo(heldRole, permission)
                ? new PermissionGrant(true, actingUser.AppUserId, string.Empty)
                : Refused("لا تملك صلاحية هذا الإجراء.");
        }

        // The prompt runs only on the PIN route. A null answer refuses with an empty message.
        var prompted = await promptForApproval().ConfigureAwait(false);
        if (prompted is not var (appUserId, pin))
        {
            return Refused(string.Empty);
        }

        var verify = await _authenticator
            .VerifyApprovalPinAsync(appUserId, pin, cancellationToken)
            .ConfigureAwait(false);

        if (verify.Outcome != PinVerifyOutcome.Ok || verify.User is null)
        {
            return Refused(CouldNotVerify);
        }

        // The permission is checked against the role of whoever entered the PIN, not actingUser,
        // and the grant names that person. A valid PIN whose role lacks the permission gets the
        // same message as a failed verification.
        return PosPermissionMatrix.IsGrantedTo(verify.User.Role, permission)
            ? new PermissionGrant(true, verify.User.AppUserId, string.Empty)
            : Refused(CouldNotVerify);
    }

    public async Task<SignedInUser?> IdentifyAsync(
        Func<Task<(Guid AppUserId, string Pin)?>> promptForIdentity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(promptForIdentity);

        var prompted = await promptForIdentity().ConfigureAwait(false);
        if (prompted is not var (appUserId, pin))
        {
            return null;
        }

        var verify = await _authenticator
            .VerifyApprovalPinAsync(appUserId, pin, cancellationToken)
            .ConfigureAwait(false);

        // Any outcome other than Ok gives null. No role or permission is consulted here.
        return verify.Outcome == PinVerifyOutcome.Ok ? verify.User : null;
    }

    private static PermissionGrant Refused(string messageAr) =>
        new(false, null, messageAr);
}

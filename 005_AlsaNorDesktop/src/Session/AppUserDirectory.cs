/*
 * Passes each directory call straight to AppUserStore with the same arguments and cancellation
 * token, returning its task unchanged.
 */
using AlsaNor.Data.Identity;

namespace AlsaNor.Desktop.Session;

/// <summary>Adapts the real <see cref="AppUserStore"/> to the Desktop seam; forwards, keeps no state.</summary>
public sealed class AppUserDirectory : IPosUserDirectory
{
    private readonly AppUserStore _users;

    public AppUserDirectory(AppUserStore users)
    {
        ArgumentNullException.ThrowIfNull(users);
        _users = users;
    }

    public Task<bool> AnyUserExistsAsync(CancellationToken cancellationToken = default) =>
        _users.AnyUserExistsAsync(cancellationToken);

    public Task<IReadOnlyList<SignedInUser>> ListActiveWithPinAsync(CancellationToken cancellationToken = default) =>
        _users.ListActiveWithPinAsync(cancellationToken);

    /// <summary>
    /// The pin goes through as given; whether it matches is decided entirely by AppUserStore.
    /// </summary>
    public Task<PinVerifyResult> VerifyPinAsync(Guid appUserId, string pin, CancellationToken cancellationToken = default) =>
        _users.VerifyPinAsync(appUserId, pin, cancellationToken);
}

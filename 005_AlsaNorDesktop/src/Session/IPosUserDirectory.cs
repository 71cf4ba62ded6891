using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Data.Identity;

namespace AlsaNor.Desktop.Session;

/// <summary>
/// The POS window's reader of pharmacy staff: whether anyone exists, who holds a PIN, and
/// whether a typed PIN matches.
/// </summary>
public interface IPosUserDirectory
{
    /// <summary>
    /// Lets sign-in tell a fresh install with no staff from one with users.
    /// </summary>
    Task<bool> AnyUserExistsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only active users holding a PIN are listed, as they are the ones who can sign in by PIN
    /// here.
    /// </summary>
    Task<IReadOnlyList<SignedInUser>> ListActiveWithPinAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The PIN is checked against the chosen user's id, not searched across all users.
    /// </summary>
    Task<PinVerifyResult> VerifyPinAsync(Guid appUserId, string pin, CancellationToken cancellationToken = default);
}

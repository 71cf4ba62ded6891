using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The user-control gateway's account surface — the four narrow calls the window
/// needs, each bodied over the shared data seam rather than bare SQL: the full listing
/// (including deactivated accounts), creation, role/activation repair, and PIN reset.</summary>
public interface IUsersGateway
{
    /// <summary>Every account, oldest first — deactivated ones included, marked for the operator.</summary>
    Task<IReadOnlyList<AppUserAccount>> ListAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Creates an account with its initial PIN; returns the new user id for selection.</summary>
    Task<Guid> CreateAsync(string username, string displayNameAr, PosRole role, string pin,
        Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Repairs an account's role/activation.</summary>
    Task SetRoleAndActivationAsync(Guid appUserId, PosRole role, bool isActive, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>Resets an account's PIN.</summary>
    Task SetPinAsync(Guid appUserId, string pin, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

using AlsaNor.Core.Security;

namespace AlsaNor.Data.Identity;

/// <summary>
/// Everything an owner sees when managing the other accounts:
/// the row but not the credentials, because nothing in the software
/// has any use for reading a hash back out.
/// </summary>
/// <remarks>
/// One row per account. <b>Inactive rows are returned too</b>, because
/// the page has to show them (so the owner knows who has been taken
/// off) and has to be able to put them back.
/// </remarks>
public sealed record AppUserAccount(
    Guid Id,
    string Username,
    string DisplayNameAr,
    PosRole Role,
    bool IsActive);

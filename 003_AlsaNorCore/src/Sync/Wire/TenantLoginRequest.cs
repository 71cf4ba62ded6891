// The tenant-login request body. Moved here unchanged from DevicesDto when the temporary tenant
// endpoint lost its owning DTO.
namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// The tenant-login request body. CONTRACT_Sync §11 / server DevicesDtos.pas TTenantLoginRequest:
/// <c>{"TenantUsername":string,"Password":string,"Purpose":string,"Client"?:{...}}</c>. Purpose is
/// "Staff" or "DeviceProvisioning". TenantUsername is the EXACT body key (not TenantUsernameOrPhone as
/// the ARCH_Client row paraphrases; CONTRACT_Auth §5 says a repo SDK body may diverge only
/// additively). It is NOT the user login's JSON "username" key.
/// </summary>
/// <param name="TenantUsername">Raw — NOT normalized: a form must match the stored form</param>
/// <param name="Password">Sent raw; never logged</param>
/// <param name="Purpose">CONTRACT_Auth §2/§5: Staff or DeviceProvisioning</param>
/// <param name="Client">Any subset of the three keys; null or empty strings are omitted from the body</param>
/// <remarks>
/// The body key is spelled <c>TenantUsername</c>, exactly as Pascal's Required('TenantUsername')
/// spells it, and pinned by TenantLoginClientTests.
/// </remarks>
public sealed record TenantLoginRequest(string TenantUsername, string Password, string Purpose, LoginClient? Client = null);

/// <summary>
/// Client metadata (CONTRACT_Sync §11) of a login request. Absent, null, and the empty string are
/// all valid: metadata is forensic, never a refusal reason.
/// </summary>
public sealed record LoginClient(string AppVersion, string Os, string Locale);

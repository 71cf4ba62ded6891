namespace AlsaNor.Data.Sync;

/// <summary>
/// A device's binding to one tenant, and the tokens that keep it alive.
/// </summary>
public sealed record CloudCredentials
{
    /// <summary>No credentials: a device that has never been enrolled.</summary>
    public static readonly CloudCredentials None = new();

    /// <summary>The tenant this device serves, or empty before enrolment.</summary>
    public string TenantId { get; init; } = string.Empty;

    /// <summary>The identity this device holds on the wire, or empty before issue.</summary>
    public string DeviceWireId { get; init; } = string.Empty;

    /// <summary>Where the cloud lives.</summary>
    public Uri? BaseAddress { get; init; }

    /// <summary>The credential every authenticated call carries, or empty when there is none.</summary>
    public string AccessToken { get; init; } = string.Empty;

    /// <summary>When the access token runs out, in Unix milliseconds.</summary>
    public long AccessTokenExpiresAtUnixMs { get; init; }

    /// <summary>The refresh credential; empty when there is none.</summary>
    public string RefreshToken { get; init; } = string.Empty;

    /// <summary>The refresh token a rotation replaced.</summary>
    public string PreviousRefreshToken { get; init; } = string.Empty;

    /// <summary>
    /// When the cloud last produced a credential for this device, in Unix milliseconds.
    /// </summary>
    public long LastCloudAuthAtUnixMs { get; init; }

    /// <summary>Whether these credentials are enough to call the cloud at all.</summary>
    public bool IsEnrolled =>
        TenantId.Length > 0 && DeviceWireId.Length > 0 && RefreshToken.Length > 0;
}

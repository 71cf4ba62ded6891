namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// The '<c>purpose</c>' discriminator of '<c>/api/sync/v1</c>' — the joint contract the
/// cross-document contracts drift set closed.
/// </summary>
public static class LoginPurposes
{
    /// <summary>
    /// A wire value that must match the server's spelling exactly.
    /// </summary>
    public const string DeviceEnrolment = "device_enrolment";
}

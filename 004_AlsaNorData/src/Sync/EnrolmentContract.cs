namespace AlsaNor.Data.Sync;

/// <summary>
/// The outcome of a device's first handshake with the cloud.
/// </summary>
/// <remarks>
/// <para>
/// Enrolment is an orchestrator result, not a transport one: it describes an
/// outcome of pairing rather than a failure of a call to the server.
/// </para>
/// <para>
/// Each outcome carries what an operator needs on the pairing screen: an Arabic
/// message, a value it can retry on, or a recommendation.
/// </para>
/// </remarks>
public sealed record EnrolmentResult(
    EnrolmentStatus Status,
    string? ErrorCode = null,
    string? MessageAr = null,
    string? DetailReason = null,
    AlreadyEnrolledInfo? AlreadyEnrolled = null,
    int? RetryAfterSeconds = null,
    bool BaselineRequired = false,
    bool RestoreRecommended = false);

/// <summary>
/// The record <see cref="EnrolmentStatus.AlreadyEnrolled"/> carries.
/// </summary>
public sealed record AlreadyEnrolledInfo(
    string ExistingDeviceId,
    string ExistingDeviceName,
    string EnrolledAt,
    string MatchedOn,
    bool ResumeSupported);

/// <summary>
/// What the clinic entered, and how to reach the building.
/// </summary>
/// <param name="TenantUsername">The branch login.</param>
/// <param name="Password">The branch password.</param>
/// <param name="DeviceName">
/// Lets an operator tell this device apart from its twins in the cloud list.
/// </param>
/// <param name="BaseAddress">The cloud's HTTPS address.</param>
public sealed record EnrolmentInput(
    string TenantUsername,
    string Password,
    string DeviceName,
    Uri BaseAddress);

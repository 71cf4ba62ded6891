namespace AlsaNor.Core.Sync.Wire;

/// <summary>
/// Request body for <c>POST /v1/clinic-sync/devices/resume</c>.
/// device.* activity metadata is outside the sync event chain.
/// </summary>
public sealed record ResumeRequest(
    string EnrolmentTicket,
    ResumeDevice Device);

/// <summary>
/// All six fields are non-nullable strings, and the record does no validation, so empty strings are
/// accepted as they stand.
/// </summary>
public sealed record ResumeDevice(
    string MachineFingerprint,
    string DataRootId,
    string AppVersion,
    string OsVersion,
    string BinaryInstallScope,
    string DataScope);

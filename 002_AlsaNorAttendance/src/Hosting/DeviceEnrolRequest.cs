namespace AlsaNor.Attendance.Hosting;

/// <summary>Body of a device enrolment request.</summary>
public sealed record DeviceEnrolRequest(
    string? Token,
    string? EmployeeId,
    string? Pin,
    string? PublicKeySpki,
    string? Signature,
    string? DeviceLabel,
    string? Platform);

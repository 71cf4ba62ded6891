using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Devices;
using AlsaNor.Attendance.Employees;
using AlsaNor.Attendance.Keys;
using AlsaNor.Attendance.Redemption;
using AlsaNor.Attendance.Scanning;
using AlsaNor.Core.Time;

namespace AlsaNor.Attendance.Hosting;

/// <summary>
/// A signed check-in request submitted by a staff member's own phone.
/// </summary>
public sealed record SignedPunchRequest(
    string Token,
    string EmployeeId,
    string Direction,
    long SignatureCounter,
    string Signature);

/*
 * Result of checking a device assertion: accepted, or the reason it was refused.
 */
namespace AlsaNor.Attendance.Devices;

public enum DeviceAssertionOutcome
{
    Accepted,
    NoEnrolledDevice,
    SignatureRejected,
    CounterDidNotAdvance
}

/*
 * Checks that a phone enrols its own P-256 key and then punches with signed requests. The phone
 * signs the enrolment text that DeviceAssertion builds from a fresh kiosk token, the employee id
 * and the public key bytes, and enrols with the employee's PIN. Later punches are signed over the
 * token, the employee, the direction and a counter. Each test builds its own AttendanceRig,
 * creates the schema and adds one employee before calling the check-in service.
 */
using System.Security.Cryptography;
using System.Text;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Devices;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceDeviceTests
{
    [Fact]
    public async Task A_phone_enrols_its_key_and_sends_signed_punches()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        using ECDsa phone = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] spki = phone.ExportSubjectPublicKeyInfo();
        string enrolToken = rig.KioskToken();
        // The proof binds the enrolment to this token, this employee and these exact SPKI bytes,
        // so it cannot be reused for another key.
        byte[] proof = Sign(phone, DeviceAssertion.BuildEnrolment(enrolToken, sara, spki));

        AttendanceEnrolResult enrolled = await rig.CheckIn.EnrolDeviceAsync(enrolToken, sara, AttendanceRig.Pin, spki, proof, "هاتف سارة", "android");
        string punchToken = rig.KioskToken();
        AttendanceCheckInResult punch = await rig.CheckIn.SubmitSignedAsync(
            punchToken, sara, AttendanceDirection.In, 1, Sign(phone, DeviceAssertion.Build(punchToken, sara, "In", 1)), null);
        // 60 000 ms is four 15-second slots, so the second punch gets a new token but repeats
        // counter 1.
        rig.Clock.Now += 60_000;
        string replayToken = rig.KioskToken();
        AttendanceCheckInResult replay = await rig.CheckIn.SubmitSignedAsync(
            replayToken, sara, AttendanceDirection.Out, 1, Sign(phone, DeviceAssertion.Build(replayToken, sara, "Out", 1)), null);

        Assert.True(enrolled.IsEnrolled);
        Assert.Equal(AttendanceCheckInOutcome.Success, punch.Kind);
        // The repeated counter 1 is turned away, and the result reports it as WrongPin rather than
        // Success.
        Assert.Equal(AttendanceCheckInOutcome.WrongPin, replay.Kind);
        // Only the first punch was stored, so the recent list holds exactly one event, the In.
        Assert.Equal(AttendanceDirection.In, Assert.Single(rig.Events.ListRecent(10)).Direction);
    }

    [Fact]
    public async Task The_same_key_cannot_be_enrolled_twice()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        Guid sara = await rig.AddEmployeeAsync("سارة حسن");
        using ECDsa phone = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] spki = phone.ExportSubjectPublicKeyInfo();

        var outcomes = new List<AttendanceEnrolOutcome>();
        // Each round takes a fresh token and a fresh proof, so the second refusal comes from the
        // key alone.
        for (int i = 0; i < 2; i++)
        {
            string token = rig.KioskToken();
            byte[] proof = Sign(phone, DeviceAssertion.BuildEnrolment(token, sara, spki));
            outcomes.Add((await rig.CheckIn.EnrolDeviceAsync(token, sara, AttendanceRig.Pin, spki, proof, null, null)).Kind);
        }

        Assert.Equal([AttendanceEnrolOutcome.Enrolled, AttendanceEnrolOutcome.KeyAlreadyEnrolled], outcomes);
    }

    /// <summary>
    /// ECDsa.SignData hashes the UTF-8 bytes with SHA-256 and returns the signature in .NET's
    /// default IEEE P1363 layout.
    /// </summary>
    private static byte[] Sign(ECDsa key, string payload) =>
        key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
}

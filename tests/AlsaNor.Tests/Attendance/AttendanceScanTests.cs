/*
 * Checks that scanning a kiosk token redeems it only once. Every scan answer, good or bad, carries
 * a canonical payload and a signature made with the device key. The public key for checking is
 * taken from the first answer.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance.Scanning;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceScanTests
{
    [Fact]
    public async Task A_scan_redeems_once_and_every_answer_is_signed_by_the_device()
    {
        await using var rig = new AttendanceRig();
        await rig.EnsureSchemaAsync();
        var scans = rig.Services.GetRequiredService<AttendanceScanService>();
        string token = rig.KioskToken();

        AttendanceScanResult[] results =
        [
            await scans.ScanAsync(token, "127.0.0.1"),
            await scans.ScanAsync(token, "127.0.0.1"),
            await scans.ScanAsync("TC1:not-a-token", null),
        ];

        // The second scan of the same token is AlreadyUsed. Text that does not parse as a token is
        // reported as Expired.
        Assert.Equal([AttendanceScanOutcome.Success, AttendanceScanOutcome.AlreadyUsed, AttendanceScanOutcome.Expired], results.Select(r => r.Outcome));
        using ECDsa device = ECDsa.Create();
        // The answer carries the device key as SubjectPublicKeyInfo, so the signatures can be
        // checked without reaching into the rig.
        device.ImportSubjectPublicKeyInfo(results[0].DevicePublicKeySpki, out _);
        // The refused answers are signed as well, not just the success.
        Assert.All(results, r => Assert.True(device.VerifyData(Encoding.UTF8.GetBytes(r.CanonicalPayload), r.Signature, HashAlgorithmName.SHA256)));
        Assert.StartsWith("care.attendance.v1.scan|success|" + token + "|", results[0].CanonicalPayload);
    }
}

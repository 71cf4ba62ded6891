/*
 * Checks that the kiosk's QR output follows the 15-second token slot. It issues a token, renders
 * it to PNG, jumps the fake clock to the next slot boundary and issues again. The test then checks
 * that the text and the image both change and that the new token verifies for the current slot. It
 * also checks that, with no LAN address, the issuer gives bare token text instead of a URL.
 */
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Attendance.Hosting;
using AlsaNor.Attendance.Tokens;
using AlsaNor.Core.Attendance;

namespace AlsaNor.Tests.Attendance;

public sealed class AttendanceKioskQrTests
{
    [Fact]
    public async Task The_kiosk_issues_a_qr_image_that_rotates_with_the_slot()
    {
        await using var rig = new AttendanceRig();
        var issuer = rig.Services.GetRequiredService<QrTokenIssuer>();
        var verifier = rig.Services.GetRequiredService<AttendanceTokenVerifier>();
        // Start is a whole minute, which is a slot boundary, so adding 4 000 ms leaves the clock 4
        // s into its slot.
        rig.Clock.Now += 4_000;

        IssuedAttendanceQr first = issuer.Issue(rig.Keys, 47822);
        (byte[] firstPng, int pixelSize, int pixelsPerModule) = QrImageRenderer.RenderPngFitting(first.Url!, 420, 6);
        long wait = QrTokenIssuer.MillisecondsUntilNextSlotBoundary(rig.Clock.Now);
        rig.Clock.Now += wait;
        IssuedAttendanceQr second = issuer.Issue(rig.Keys, 47822);
        (byte[] secondPng, _, _) = QrImageRenderer.RenderPngFitting(second.Url!, 420, 6);

        // 15 000 ms per slot minus the 4 000 ms already spent gives 11 000 ms until the boundary.
        Assert.Equal(11_000, wait);
        Assert.StartsWith("http://127.0.0.1:47822/a?t=TC1", first.Url);
        // These are the first four bytes of the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], firstPng[..4]);
        // The message prints both numbers, so a failure shows which bound was broken.
        Assert.True(pixelSize <= 420 && pixelSize % pixelsPerModule == 0 && pixelsPerModule >= 6, $"{pixelSize}/{pixelsPerModule}");
        Assert.NotEqual(first.TokenText, second.TokenText);
        Assert.NotEqual(firstPng, secondPng);
        AttendanceVerificationResult checkedSecond = verifier.Verify(second.TokenText, rig.Keys);
        Assert.True(checkedSecond.IsValid);
        Assert.Equal(QrTokenV1.SlotFor(rig.Clock.Now), checkedSecond.Token.Slot);
        Assert.Equal(0x7F000001u, checkedSecond.Token.LanIpv4);
    }

    [Fact]
    public async Task Without_a_lan_address_the_qr_carries_the_token_alone()
    {
        await using var rig = new AttendanceRig();
        var lan = rig.Services.GetRequiredService<AlsaNor.Attendance.Networking.ILanEndpointProvider>();
        // Nothing has refreshed the interfaces yet, so clearing the override leaves no address.
        lan.ManualOverrideIpv4 = null;

        IssuedAttendanceQr qr = rig.Services.GetRequiredService<QrTokenIssuer>().Issue(rig.Keys, AttendanceLanOptions.DefaultPort);

        // With no address, the issuer leaves Url null, but the token text is still issued and it
        // still verifies.
        Assert.Null(qr.Url);
        Assert.True(rig.Services.GetRequiredService<AttendanceTokenVerifier>().Verify(qr.TokenText, rig.Keys).IsValid);
    }
}

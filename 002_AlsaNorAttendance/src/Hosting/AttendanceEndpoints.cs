/*
 * Registers the device's local HTTP surface on a WebApplication. It adds a reachability probe,
 * JSON routes for QR scanning, roster lookup, device enrolment and signed punches, and an HTML
 * form flow at /a for PIN punches from a phone. Each handler first rejects malformed input itself,
 * then passes token and business checks to the scan or check-in service captured from Map's
 * arguments. Check-in results become either JSON, with the enum name as Outcome, or a rendered
 * page. The /a routes answer bad input with the expired-scanner page instead of an error status.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Scanning;

namespace AlsaNor.Attendance.Hosting;

public static class AttendanceEndpoints
{
    public static void Map(
        WebApplication app, Scanning.AttendanceScanService scanService, CheckIn.AttendanceCheckInService checkInService)
    {
        // The route lambdas capture these services, so checking them here fails at startup rather
        // than on the first request that reaches a handler.
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(scanService);
        ArgumentNullException.ThrowIfNull(checkInService);

        // Reachability probe. Touches nothing.
        app.MapGet("/hello", static (HttpContext context) => Results.Json(
            new { Ok = true, MachineName = Environment.MachineName, ClientIp = context.Connection.RemoteIpAddress?.ToString() }));

        app.MapGet(
            "/api/local/v1/attendance/scan",
            async (string t, HttpContext context, CancellationToken cancellationToken) =>
            {
                // An empty token is refused before the scan service runs. This route's error body
                // uses a Reason field, while the other JSON routes use Error.
                if (string.IsNullOrEmpty(t))
                {
                    return Results.BadRequest(new { Reason = "missing_token" });
                }

                // RemoteIpAddress may be null, so the service can receive a null client IP.
                var clientIp = context.Connection.RemoteIpAddress?.ToString();
                var result = await scanService.ScanAsync(t, clientIp, cancellationToken).ConfigureAwait(false);
                // Signature and key bytes go out as standard Base64 text. The outcome goes through
                // the wire-format mapper rather than ToString, unlike the check-in routes below.
                return Results.Json(new
                {
                    Outcome = Scanning.AttendanceScanOutcomeWireFormat.ToWireValue(result.Outcome),
                    SlotNumber = result.Slot,
                    RespondedAtUnixMs = result.RespondedAtUnixMs,
                    CanonicalPayload = result.CanonicalPayload,
                    Signature = Convert.ToBase64String(result.Signature),
                    DevicePublicKeySpki = Convert.ToBase64String(result.DevicePublicKeySpki),
                });
            });

        // Roster for the check-in screen, gated by the same token.
        app.MapGet(
            "/api/local/v1/attendance/employees",
            async (string t, CancellationToken cancellationToken) =>
            {
                if (string.IsNullOrEmpty(t))
                {
                    return Results.BadRequest(new { Error = "bad_request" });
                }

                var result = await checkInService.PrepareAsync(t, cancellationToken).ConfigureAwait(false);
                // An invalid or expired token still returns HTTP 200, so the client must read
                // Outcome; Employees is then an empty array.
                if (!result.TokenValid)
                {
                    return Results.Json(new { Outcome = "TokenInvalidOrExpired", Employees = Array.Empty<object>() });
                }

                // Only the id and the name are sent. The D format gives the hyphenated
                // 36-character form xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
                var employees = result.Employees.Select(static e => new
                {
                    Id = e.Id.ToString("D"),
                    FullName = e.FullName,
                }).ToArray();
                return Results.Json(new { Outcome = "Ok", Employees = employees });
            });

        // Device enrolment: PIN, public key and signature.
        app.MapPost(
            "/api/local/v1/attendance/enrol",
            async (DeviceEnrolRequest body, HttpContext context, CancellationToken cancellationToken) =>
            {
                // Every required field must be well-formed: EmployeeId must parse as a Guid, and
                // both the key and the signature must be non-empty Base64. The short-circuit order
                // means the out variables are used only after every check has passed.
                if (body is null
                    || string.IsNullOrEmpty(body.Token)
                    || !Guid.TryParse(body.EmployeeId, out var employeeId)
                    || string.IsNullOrEmpty(body.Pin)
                    || !TryBase64(body.PublicKeySpki, out var publicKeySpki)
                    || !TryBase64(body.Signature, out var signature))
                {
                    return Results.BadRequest(new { Error = "bad_request" });
                }

                // A missing label or platform becomes an empty string, so the service never
                // receives null for them.
                var result = await checkInService
                    .EnrolDeviceAsync(
                        body.Token,
                        employeeId,
                        body.Pin,
                        publicKeySpki,
                        signature,
                        body.DeviceLabel ?? string.Empty,
                        body.Platform ?? string.Empty,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Outcome is the enum member name, so renaming an AttendanceCheckInOutcome member
                // changes the wire value. DeviceId is null when the result carries none.
                return Results.Json(new
                {
                    Outcome = result.Kind.ToString(),
                    IsEnrolled = result.IsEnrolled,
                    DeviceId = result.DeviceId?.ToString("D"),
                    MessageAr = result.MessageAr,
                });
            });

        // One signed attendance event.
        app.MapPost(
            "/api/local/v1/attendance/punch",
            async (SignedPunchRequest body, HttpContext context, CancellationToken cancellationToken) =>
            {
                // Direction must be exactly In or Out, and a negative SignatureCounter is
                // rejected, so the service sees only zero or more.
                if (body is null
                    || string.IsNullOrEmpty(body.Token)
                    || !Guid.TryParse(body.EmployeeId, out var employeeId)
                    || !TryParseDirection(body.Direction, out var direction)
                    || body.SignatureCounter < 0
                    || !TryBase64(body.Signature, out var signature))
                {
                    return Results.BadRequest(new { Error = "bad_request" });
                }

                var clientIp = context.Connection.RemoteIpAddress?.ToString();
                var result = await checkInService
                    .SubmitSignedAsync(body.Token, employeeId, direction, body.SignatureCounter, signature, clientIp, cancellationToken)
                    .ConfigureAwait(false);
                // Success is derived from Kind. The message comes from MessageFor, so any kind
                // without its own arm there gets the shared fallback text.
                return Results.Json(new
                {
                    Outcome = result.Kind.ToString(),
                    Success = result.Kind == AttendanceCheckInOutcome.Success,
                    EmployeeFullName = result.EmployeeFullName,
                    DirectionValue = result.Direction?.ToString(),
                    MessageAr = MessageFor(result.Kind),
                });
            });

        // Phone scanner page: a PIN form.
        app.MapGet(
            "/a",
            async (string? t, CancellationToken cancellationToken) =>
            {
                // The parameter is nullable, so a bare /a link reaches this check and renders the
                // expired page.
                if (string.IsNullOrEmpty(t))
                {
                    return Results.Content(ScannerPageRenderer.Render(AttendanceScanOutcome.Expired), "text/html; charset=utf-8");
                }

                var result = await checkInService.PrepareAsync(t, cancellationToken).ConfigureAwait(false);
                // The raw token goes to the form renderer along with the roster; the POST handler
                // below reads it back from the t form field.
                var html = result.TokenValid
                    ? CheckInPageRenderer.RenderForm(t, result.Employees)
                    : ScannerPageRenderer.Render(AttendanceScanOutcome.Expired);
                return Results.Content(html, "text/html; charset=utf-8");
            });

        // Phone punch submission from the scanner page.
        app.MapPost(
            "/a",
            async (HttpContext context, CancellationToken cancellationToken) =>
            {
                // A missing form field yields an empty string, which the checks below treat as
                // invalid.
                var form = await context.Request.ReadFormAsync(cancellationToken).ConfigureAwait(false);
                var t = form["t"].ToString();
                var employeeId = form["employeeId"].ToString();
                var pin = form["pin"].ToString();
                var directionRaw = form["direction"].ToString();

                // A malformed field shows the same expired page as a stale token, so the user
                // scans again rather than seeing a validation message.
                if (string.IsNullOrEmpty(t)
                    || !Guid.TryParse(employeeId, out var parsedEmployeeId)
                    || string.IsNullOrEmpty(pin)
                    || !TryParseDirection(directionRaw, out var direction))
                {
                    return Results.Content(ScannerPageRenderer.Render(AttendanceScanOutcome.Expired), "text/html; charset=utf-8");
                }

                var clientIp = context.Connection.RemoteIpAddress?.ToString();
                var result = await checkInService
                    .SubmitAsync(t, parsedEmployeeId, pin, direction, clientIp, cancellationToken)
                    .ConfigureAwait(false);
                // Success and DuplicateDirection use null-forgiving dereferences, so they depend
                // on the service filling in the name and the direction for those kinds. A kind
                // with no arm throws, which fails the request.
                var html = result.Kind switch
                {
                    AttendanceCheckInOutcome.Success =>
                        CheckInPageRenderer.RenderSuccess(result.EmployeeFullName!, result.Direction!.Value),
                    AttendanceCheckInOutcome.TokenInvalidOrExpired =>
                        ScannerPageRenderer.Render(AttendanceScanOutcome.Expired),
                    AttendanceCheckInOutcome.AlreadyUsedToken =>
                        ScannerPageRenderer.Render(AttendanceScanOutcome.AlreadyUsed),
                    AttendanceCheckInOutcome.DuplicateDirection =>
                        CheckInPageRenderer.RenderDuplicate(result.Direction!.Value),
                    AttendanceCheckInOutcome.Locked => CheckInPageRenderer.RenderLocked(),
                    AttendanceCheckInOutcome.WrongPin =>
                        await RenderWrongPinRetryAsync(checkInService, t, parsedEmployeeId, cancellationToken).ConfigureAwait(false),
                    _ => throw new ArgumentOutOfRangeException(nameof(result), result.Kind, "Unhandled check-in outcome."),
                };
                return Results.Content(html, "text/html; charset=utf-8");
            });
    }

    /// <summary>
    /// A wrong PIN re-runs PrepareAsync to get a current roster. The form is redrawn with an Arabic
    /// error line and the submitted employee passed back to the renderer. If the token has lapsed
    /// meanwhile, the expired page is shown instead.
    /// </summary>
    private static async Task<string> RenderWrongPinRetryAsync(
        CheckIn.AttendanceCheckInService checkInService,
        string tokenText,
        Guid submittedEmployeeId,
        CancellationToken cancellationToken)
    {
        var refreshed = await checkInService.PrepareAsync(tokenText, cancellationToken).ConfigureAwait(false);
        return refreshed.TokenValid
            ? CheckInPageRenderer.RenderForm(tokenText, refreshed.Employees, "الرقم السرّي غير صحيح. حاول مرة أخرى.", submittedEmployeeId)
            : ScannerPageRenderer.Render(AttendanceScanOutcome.Expired);
    }

    /// <summary>
    /// Returns true only when the input decodes to at least one byte, and bytes always holds an
    /// array, empty on failure. For example, "AQI=" gives two bytes and true, "abc" throws
    /// FormatException and gives false, and "    " decodes to zero bytes and gives false.
    /// </summary>
    private static bool TryBase64(string? raw, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrEmpty(raw))
        {
            return false;
        }

        try
        {
            bytes = Convert.FromBase64String(raw);
        }
        catch (FormatException)
        {
            return false;
        }

        return bytes.Length > 0;
    }

    /// <summary>
    /// Arabic user messages for the punch JSON. Any kind without an arm, WrongPin among them, gets
    /// the fallback line.
    /// </summary>
    private static string MessageFor(AttendanceCheckInOutcome outcome) => outcome switch
    {
        AttendanceCheckInOutcome.Success => "تمّ.",
        AttendanceCheckInOutcome.TokenInvalidOrExpired => "انتهت صلاحيّة الرمز. امسح رمزًا جديدًا.",
        AttendanceCheckInOutcome.AlreadyUsedToken => "هذا الرمز مُستعمَل. امسح رمزًا جديدًا.",
        AttendanceCheckInOutcome.DuplicateDirection => "مُسجَّل مسبقًا.",
        AttendanceCheckInOutcome.Locked => "الحساب مقفل مؤقّتًا. راجع المسؤول.",
        _ => "تعذّر التحقّق من الجهاز. استعمل الرقم السرّي.",
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "In" and "Out" pass while "in" fails. On failure,
    /// direction is still set to In, so callers must test the return value.
    /// </summary>
    private static bool TryParseDirection(string? raw, out AttendanceDirection direction)
    {
        switch (raw)
        {
            case nameof(AttendanceDirection.In):
                direction = AttendanceDirection.In;
                return true;
            case nameof(AttendanceDirection.Out):
                direction = AttendanceDirection.Out;
                return true;
            default:
                direction = AttendanceDirection.In;
                return false;
        }
    }
}

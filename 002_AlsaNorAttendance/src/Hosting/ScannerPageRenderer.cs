/*
 * Turns a scan outcome into a full Arabic right-to-left HTML page. A switch picks a title, message
 * and CSS class for each of the three handled outcomes. These are encoded and wrapped in the same
 * page shell and inline styles that CheckInPageRenderer uses for its message pages. Any other enum
 * value, including an undefined numeric one, throws ArgumentOutOfRangeException instead of
 * rendering a page.
 */
using System.Net;
using AlsaNor.Attendance.Scanning;

namespace AlsaNor.Attendance.Hosting;

/// <summary>
/// Builds the phone-facing Arabic RTL HTML pages returned for each definitive
/// scan outcome.
/// </summary>
public static class ScannerPageRenderer
{
    /// <summary>Returns the page to serve for <paramref name="outcome"/>.</summary>
    public static string Render(AttendanceScanOutcome outcome)
    {
        (string title, string message, string cssClass) = outcome switch
        {
            AttendanceScanOutcome.Success =>
                ("تم تسجيل الحضور", "تم تسجيل حضورك بنجاح. يمكنك إغلاق هذه الصفحة.", "success"),
            AttendanceScanOutcome.AlreadyUsed =>
                ("تم استخدام هذا الرمز من قبل", "هذا الرمز استُخدم مسبقًا ولا يمكن استخدامه مرة أخرى. امسح الرمز المعروض الآن على الشاشة.", "warning"),
            AttendanceScanOutcome.Expired =>
                ("انتهت صلاحية الرمز", "انتهت صلاحية هذا الرمز أو أنه غير صالح. يرجى مسح الرمز المعروض الآن على الشاشة.", "error"),
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Unhandled scan outcome."),
        };

        // The switch only yields fixed literals, but encoding them keeps the shell consistent with
        // the check-in message pages.
        string encodedTitle = WebUtility.HtmlEncode(title);
        string encodedMessage = WebUtility.HtmlEncode(message);
        // cssClass is one of success, warning or error from the switch. It goes unencoded onto
        // body and main, where the matching .success, .warning or .error rule colours the heading
        // green, amber or red.
        return
            "<!doctype html>\r\n" +
            "<html lang=\"ar\" dir=\"rtl\">\r\n" +
            "<head>\r\n" +
            "<meta charset=\"utf-8\" />\r\n" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\r\n" +
            "<title>" + encodedTitle + " — CARE</title>\r\n" +
            "<style>\r\n" +
            "  body { font-family: \"Segoe UI\", Tahoma, sans-serif; display: flex; align-items: center;\r\n" +
            "          justify-content: center; height: 100vh; margin: 0;\r\n" +
            "          background: #f4f4f5; color: #1f2937; }\r\n" +
            "  main { text-align: center; padding: 2rem; max-width: 90vw; }\r\n" +
            "  h1 { font-size: 1.9rem; margin-bottom: 0.75rem; }\r\n" +
            "  p { font-size: 1.15rem; line-height: 1.6; }\r\n" +
            "  .success h1 { color: #15803d; }\r\n" +
            "  .warning h1 { color: #b45309; }\r\n" +
            "  .error h1 { color: #b91c1c; }\r\n" +
            "</style>\r\n" +
            "</head>\r\n" +
            "<body class=\"" + cssClass + "\">\r\n" +
            "  <main class=\"" + cssClass + "\">\r\n" +
            "    <h1>" + encodedTitle + "</h1>\r\n" +
            "    <p>" + encodedMessage + "</p>\r\n" +
            "  </main>\r\n" +
            "</body>\r\n" +
            "</html>";
    }
}

/*
 * Builds complete HTML strings for the phone check-in pages and returns them for the caller to
 * send. RenderForm produces the employee picker and PIN form from the shared Style constant. The
 * success, locked and duplicate pages all pass a title, a message and a CSS class into
 * RenderMessage, which wraps them in a smaller page with its own inline styles. No state is kept
 * between calls. Every piece of text from outside is HTML-encoded at the point it is embedded.
 */
using System.Globalization;
using System.Net;
using System.Text;
using AlsaNor.Attendance.CheckIn;
using AlsaNor.Attendance.Employees;

namespace AlsaNor.Attendance.Hosting;

/// <summary>
/// Builds the phone-facing Arabic RTL HTML pages of the check-in flow. Every
/// employee name is HTML-encoded before it is embedded, because it is
/// user-supplied text.
/// </summary>
public static class CheckInPageRenderer
{
    /// <summary>
    /// Shared by the form page only. The button[value="In"] and button[value="Out"] selectors
    /// depend on the literal direction values in RenderForm's buttons, so renaming those values
    /// silently drops the button colours.
    /// </summary>
    private const string Style =
        "body { font-family: \"Segoe UI\", Tahoma, sans-serif; display: flex; align-items: center;\r\n" +
        "        justify-content: center; min-height: 100vh; margin: 0;\r\n" +
        "        background: #f4f4f5; color: #1f2937; }\r\n" +
        "main { text-align: center; padding: 2rem; max-width: 92vw; width: 360px; }\r\n" +
        "h1 { font-size: 1.6rem; margin-bottom: 1rem; }\r\n" +
        "p { font-size: 1.05rem; line-height: 1.6; }\r\n" +
        "form { display: flex; flex-direction: column; gap: 1rem; text-align: right; }\r\n" +
        "label { display: flex; flex-direction: column; gap: 0.4rem; font-size: 1rem; }\r\n" +
        "select, input[type=\"password\"] { font-size: 1.2rem; padding: 0.6rem; border-radius: 8px; border: 1px solid #cbd5e1; }\r\n" +
        ".buttons { display: flex; gap: 0.75rem; }\r\n" +
        "button { flex: 1; font-size: 1.2rem; padding: 0.9rem; border-radius: 10px; border: none; color: white; cursor: pointer; }\r\n" +
        "button[value=\"In\"] { background: #15803d; }\r\n" +
        "button[value=\"Out\"] { background: #b45309; }\r\n" +
        ".error-message { color: #b91c1c; font-weight: bold; }";

    /// <summary>
    /// The employee picker + PIN form, carrying <paramref name="tokenText"/>,
    /// the token the phone originally scanned, as a hidden field on resubmit.
    /// </summary>
    public static string RenderForm(string tokenText, IReadOnlyList<Employee> employees, string? errorMessageArabic = null, Guid? selectedEmployeeId = null)
    {
        // The token goes inside a double-quoted value attribute. Encoding it turns any quote or
        // angle bracket into an entity, so the token cannot break out of the hidden field.
        string encodedToken = WebUtility.HtmlEncode(tokenText);
        // A null selectedEmployeeId pre-selects nothing, so the browser falls back to showing the
        // first option.
        string optionsHtml = BuildOptionsHtml(employees, selectedEmployeeId);
        // With no error, this is an empty string and the page keeps only a blank indented line
        // where the paragraph would sit.
        string errorHtml = errorMessageArabic is null ? string.Empty : "<p class=\"error-message\">" + WebUtility.HtmlEncode(errorMessageArabic) + "</p>";

        // The form posts to /a with the fields t, employeeId, pin and direction. The clicked
        // button supplies direction, either In or Out, so both submit buttons share one name.
        return
            "<!doctype html>\r\n" +
            "<html lang=\"ar\" dir=\"rtl\">\r\n" +
            "<head>\r\n" +
            "<meta charset=\"utf-8\" />\r\n" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\r\n" +
            "<title>تسجيل الحضور — CARE</title>\r\n" +
            "<style>\r\n" + Style + "\r\n</style>\r\n" +
            "</head>\r\n" +
            "<body>\r\n" +
            "  <main>\r\n" +
            "    <h1>تسجيل الحضور أو الانصراف</h1>\r\n" +
            "    " + errorHtml + "\r\n" +
            "    <form method=\"post\" action=\"/a\">\r\n" +
            "      <input type=\"hidden\" name=\"t\" value=\"" + encodedToken + "\" />\r\n" +
            "      <label>\r\n" +
            "        الاسم\r\n" +
            "        <select name=\"employeeId\" required>\r\n" +
            "          " + optionsHtml + "\r\n" +
            "        </select>\r\n" +
            "      </label>\r\n" +
            "      <label>\r\n" +
            "        الرقم السرّي\r\n" +
            "        <input type=\"password\" name=\"pin\" inputmode=\"numeric\" pattern=\"[0-9]*\" autocomplete=\"off\" required />\r\n" +
            "      </label>\r\n" +
            "      <div class=\"buttons\">\r\n" +
            "        <button type=\"submit\" name=\"direction\" value=\"In\">حضور</button>\r\n" +
            "        <button type=\"submit\" name=\"direction\" value=\"Out\">انصراف</button>\r\n" +
            "      </div>\r\n" +
            "    </form>\r\n" +
            "  </main>\r\n" +
            "</body>\r\n" +
            "</html>";
    }

    /// <summary>The confirmation page after a successful check-in or check-out.</summary>
    public static string RenderSuccess(string employeeFullName, AttendanceDirection direction)
    {
        // Both strings are chosen together from the direction, one for the page title and one for
        // the word embedded in the sentence.
        string title;
        string arabicName;
        if (direction == AttendanceDirection.Out)
        {
            title = "تم تسجيل الانصراف";
            arabicName = "انصرافك";
        }
        else
        {
            // Any direction other than Out, not just In, takes this check-in wording.
            title = "تم تسجيل الحضور";
            arabicName = "حضورك";
        }

        // The employee name is concatenated raw here. It is still encoded, because RenderMessage
        // HTML-encodes the whole message.
        return RenderMessage(title, employeeFullName + "، تم تسجيل " + arabicName + " بنجاح. يمكنك إغلاق هذه الصفحة.", "success");
    }

    /// <summary>The page shown while too many wrong PIN attempts keep the account temporarily locked.</summary>
    public static string RenderLocked()
    {
        // Fixed text with the error class, which styles the heading in red via RenderMessage's
        // .error rule.
        return RenderMessage(
            "تم الإيقاف مؤقتًا",
            "تجاوزت محاولات الرقم السرّي الخاطئة الحد المسموح. الحساب موقوف مؤقتًا لمدة دقيقة واحدة، ثم يمكن المحاولة مرة أخرى.",
            "error");
    }

    /// <summary>The page shown when the same employee repeats the same direction shortly after.</summary>
    public static string RenderDuplicate(AttendanceDirection direction)
    {
        // As in RenderSuccess, every non-Out direction is worded as a check-in.
        string arabicAction = direction == AttendanceDirection.Out ? "انصرافك" : "حضورك";
        string message = "سجّلت " + arabicAction + " قبل قليل. لا حاجة لتكرار العملية.";
        // Uses the warning class rather than error, so the heading is amber.
        return RenderMessage("تم تسجيل هذا سابقًا", message, "warning");
    }

    /// <summary>Escaped employee list with an optional pre-selected option.</summary>
    private static string BuildOptionsHtml(IReadOnlyList<Employee> employees, Guid? selectedEmployeeId)
    {
        var builder = new StringBuilder();
        foreach (Employee employee in employees)
        {
            // Compares a Guid with a Guid?. A null selection never equals any id, and with unique
            // ids at most one option gets the selected attribute.
            string selectedAttribute = employee.Id == selectedEmployeeId ? " selected" : string.Empty;
            // Both the id and the name are encoded. The invariant culture keeps formatting stable,
            // and an empty employee list yields an empty string and an empty select.
            builder.AppendFormat(
                CultureInfo.InvariantCulture,
                "<option value=\"{0}\"{1}>{2}</option>",
                WebUtility.HtmlEncode(employee.Id.ToString()),
                selectedAttribute,
                WebUtility.HtmlEncode(employee.FullName));
        }

        return builder.ToString();
    }

    /// <summary>Shared confirmation/error page shell.</summary>
    private static string RenderMessage(string title, string message, string cssClass)
    {
        // Title and message are encoded once and reused. The title appears in both the title
        // element and the h1.
        string encodedTitle = WebUtility.HtmlEncode(title);
        string encodedMessage = WebUtility.HtmlEncode(message);
        // cssClass is inserted unencoded on body and main. The callers here pass only the literals
        // success, warning and error, which match the three colour rules in this style block.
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

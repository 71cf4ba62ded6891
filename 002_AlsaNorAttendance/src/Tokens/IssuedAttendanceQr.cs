namespace AlsaNor.Attendance.Tokens;

/// <summary>
/// One kiosk token: its text, and the check-in page URL that carries it, or <see langword="null"/>
/// while the kiosk has no LAN address to put in a URL.
/// </summary>
public sealed record IssuedAttendanceQr(string TokenText, string? Url);

using System.Security.Cryptography;

namespace AlsaNor.Attendance.Devices;

/// <summary>
/// Builds the exact byte string a device signs, and verifies a signature over it.
/// </summary>
/// <remarks>
/// <para>
/// <b>Device possession is not scan location.</b> Attendance is still permitted
/// only under the QR displayed on site. The device merely signs that it holds the
/// enrolled key; the QR token has to be valid on its own, so an off-site app using
/// the API still lacks a QR.
/// </para>
/// </remarks>
public static class DeviceAssertion
{
    /// <summary>The separator of the signed assertion.</summary>
    public const char Separator = '|';

    /// <summary>
    /// A fixed, versioned prefix. A v2 payload cannot be accepted as v1 even where
    /// the two would otherwise coincide, because the prefix differs.
    /// </summary>
    public const string Prefix = "care.attendance.v1";

    /// <summary>
    /// The payload a device signs for an assertion.
    /// </summary>
    /// <remarks>
    /// <b>The signature counter is inside the signed bytes.</b> A captured assertion
    /// replayed with a fresh counter attached does not verify, because the counter
    /// is part of what was signed; the counter then decides whether the assertion is
    /// fresher than the last one this device proved.
    /// </remarks>
    public static string Build(
        string qrToken,
        Guid employeeId,
        string direction,
        long signatureCounter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(qrToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(direction);

        // Zero is allowed, so a device's first assertion can carry counter zero; only negatives
        // are refused.
        if (signatureCounter < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(signatureCounter), signatureCounter, "A signature counter never goes below zero.");
        }

        // The QR token is rejected rather than sanitised: a token carrying the
        // separator is not a QR token this platform ever issues, and "cleaning" one
        // would be how a payload collision gets built in the first place. The
        // direction is refused on the same argument.
        if (qrToken.Contains(Separator, StringComparison.Ordinal)
            || direction.Contains(Separator, StringComparison.Ordinal))
        {
           // The exception names qrToken even when the direction carried the separator.
           throw new ArgumentException(
                "A field carrying the separator would make two different assertions build the same payload, " +
                "which is a signature over one fact accepted as proof of another.", nameof(qrToken));
        }

        // The invariant culture keeps the counter as plain digits, so the signed bytes match the
        // device's on any server locale. For example a token "abc", direction "in" and counter 7
        // give "care.attendance.v1|abc|<employee id>|in|7", where the id is formatted with hyphens
        // and no braces.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Prefix}{Separator}{qrToken}{Separator}{employeeId:D}{Separator}{direction}{Separator}{signatureCounter}");
    }

    /// <summary>
    /// The payload a device signs at enrolment.
    /// </summary>
    /// <remarks>
    /// <b>The key digest is inside the signed bytes.</b> Without it the handshake
    /// would prove the device holds <i>a</i> key under the code, and two devices —
    /// or a replayed handshake — could throw away one key and register another
    /// against the same, already reviewed code. Binding the digest is what makes the
    /// signature "yes, I hold the key you approved, and only that one".
    /// </remarks>
    public static string BuildEnrolment(string enrolmentCode, Guid employeeId, byte[] publicKeySpki)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(enrolmentCode);
        ArgumentNullException.ThrowIfNull(publicKeySpki);

        if (publicKeySpki.Length == 0)
        {
            throw new ArgumentException("An empty public key is not a key.", nameof(publicKeySpki));
        }

        // The employee id and the hex digest can never contain the separator, so only the code
        // needs this check.
        if (enrolmentCode.Contains(Separator, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "An enrolment code carrying the separator would make two enrolments build the same payload.",
                nameof(enrolmentCode));
        }

        // Lowercase hex of the SHA-256 digest is 64 characters, which the device has to reproduce
        // exactly, case included, for its signature to verify.
        string keyDigest = Convert.ToHexStringLower(SHA256.HashData(publicKeySpki));

        // The ".enrol" suffix keeps an enrolment payload from ever equalling an assertion payload,
        // so one signature cannot be used as the other.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Prefix}.enrol{Separator}{enrolmentCode}{Separator}{employeeId:D}{Separator}{keyDigest}");
    }
}

/// <summary>
/// The outcome of checking a device assertion.
/// </summary>
/// <remarks>
/// One shape, not a boolean: the caller must be able to tell "no enrolled device"
/// from "signature wrong" for its own record, and the message that reaches the
/// employee must say neither. One type meeting both needs keeps the disclosure
/// decision in one place.
/// </remarks>
public readonly record struct DeviceAssertionResult(
    DeviceAssertionOutcome Outcome,
    Guid? DeviceId)
{
    /// <summary>Whether the assertion is accepted.</summary>
    public bool IsAccepted => Outcome == DeviceAssertionOutcome.Accepted;

    /// <summary>
    /// What the scanning app shows the employee.
    /// </summary>
    /// <remarks>
    /// Arabic, fixed string, carrying no diagnostic. A kiosk is a public surface,
    /// and telling which check failed teaches an adversary exactly which knob to turn.
    /// </remarks>
    public string MessageAr =>
        IsAccepted
            ? "تمّ."
            : "تعذّر التحقّق من الجهاز. استعمل الرقم السرّي.";
}

/// <summary>
/// Why a <see cref="DeviceAssertionResult"/> is what it is.
/// </summary>
/// <remarks>
/// Each outcome is a peer because each deserves a different record, even though
/// the employee is shown the same message for every refusal.
/// </remarks>
public enum DeviceAssertionOutcome
{
    /// <summary>The assertion is accepted.</summary>
    Accepted = 0,

    /// <summary>
    /// The employee has no enrolled device — the expected state before any kiosk is
    /// set up, and therefore not a problem to report loudly.
    /// </summary>
    NoEnrolledDevice,

    /// <summary>No enrolled device's key verified the signature.</summary>
    SignatureRejected,

    /// <summary>
    /// The signature is genuine, but its counter is not above the newest already
    /// accepted — someone is replaying an earlier assertion.
    /// </summary>
    CounterDidNotAdvance
}

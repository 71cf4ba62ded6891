using System.Security.Cryptography;
using System.Text;

namespace AlsaNor.Attendance.Devices;

/// <summary>
/// Verifies a device's signed presence assertion and accepts it only if the
/// signature is genuine, names a device actually enrolled for the employee, and
/// carries a counter above the newest one that device has already proved.
/// </summary>
public sealed class DeviceAssertionVerifier
{
    private readonly EmployeeDeviceStore _devices;

    /// <summary>
    /// Creates the verifier over the store.
    /// </summary>
    public DeviceAssertionVerifier(EmployeeDeviceStore devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        _devices = devices;
    }

    /// <summary>
    /// Checks an assertion and, when it passes, records the counter it spent.
    /// </summary>
    /// <remarks>
    /// <b>Every active enrolled device's key is tried.</b> Which key did not verify
    /// is not something the caller learns — that would tell an adversary which of
    /// an employee's devices this is.
    /// </remarks>
    /// <param name="employeeId">The employee the scan names.</param>
    /// <param name="qrToken">The QR token the scan carried.</param>
    /// <param name="direction">The direction, exactly as wired.</param>
    /// <param name="signatureCounter">
    /// The counter the device claims for this assertion. It must be inside the
    /// signed bytes, because a relay could otherwise replay an old assertion with a
    /// fresh counter attached.
    /// </param>
    /// <param name="signature">The device's ECDSA signature over <see cref="DeviceAssertion.Build"/>.</param>
    /// <param name="nowUtcMs">Unix epoch milliseconds, UTC.</param>
    /// <param name="cancellationToken">Propagated to the store.</param>
    public async Task<DeviceAssertionResult> VerifyAsync(
        Guid employeeId,
        string qrToken,
        string direction,
        long signatureCounter,
        byte[] signature,
        long nowUtcMs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(signature);

        IReadOnlyList<EnrolledDevice> devices = await _devices
            .ListActiveAsync(employeeId, cancellationToken)
            .ConfigureAwait(false);

        // Returning before building the payload means a malformed token or direction still throws
        // only once a device exists.
        if (devices.Count == 0)
        {
            return new DeviceAssertionResult(DeviceAssertionOutcome.NoEnrolledDevice, DeviceId: null);
        }

        // The payload is built once and tried against every key, so a stale device's failure costs
        // a verify, not a rebuild.
        string payload = DeviceAssertion.Build(qrToken, employeeId, direction, signatureCounter);

        foreach (EnrolledDevice device in devices)
        {
            if (!Verified(payload, signature, device.PublicKeySpki))
            {
                continue;
            }

            // The counter is stored only after a signature verifies, so a forged request cannot
            // raise a device's counter and lock out the genuine one.
            bool counterAccepted = await _devices
                .AcceptAssertionAsync(device.Id, signatureCounter, nowUtcMs, cancellationToken)
                .ConfigureAwait(false);

            // The first verifying device decides the result; later devices are not tried even when
            // its counter is refused.
            return counterAccepted
                ? new DeviceAssertionResult(DeviceAssertionOutcome.Accepted, device.Id)
                : new DeviceAssertionResult(DeviceAssertionOutcome.CounterDidNotAdvance, device.Id);
        }

        // Reached when no active key verified; the device id stays null so nothing about which
        // device was tried leaks out.
        return new DeviceAssertionResult(DeviceAssertionOutcome.SignatureRejected, DeviceId: null);
    }

    /// <summary>
    /// Verifies the possession signature a device produces at enrolment.
    /// </summary>
    /// <remarks>
    /// Separated from <see cref="VerifyAsync"/> because it runs against a key that
    /// is, by definition, not in the store yet — and because its payload names the
    /// key's own digest, so the signature is a claim about one specific key and can
    /// neither be replayed with another nor with a different enrolment code.
    /// </remarks>
    public static bool ProvesPossession(
        string enrolmentCode,
        Guid employeeId,
        byte[] publicKeySpki,
        byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(publicKeySpki);
        ArgumentNullException.ThrowIfNull(signature);

        string payload = DeviceAssertion.BuildEnrolment(enrolmentCode, employeeId, publicKeySpki);

        // The key being enrolled verifies its own signature, because no stored key exists for it
        // yet.
        return Verified(payload, signature, publicKeySpki);
    }

    private static bool Verified(string payload, byte[] signature, byte[] publicKeySpki)
    {
        try
        {
            // UTF-8 must match the encoding the device signed, or a token with non-ASCII
            // characters would never verify.
            byte[] bytes = Encoding.UTF8.GetBytes(payload);

            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKeySpki, out _);

            // Both signature encodings are accepted: platforms differ in which one
            // their signing API emits, and that is no reason to refuse a genuine device.
            return key.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                || key.VerifyData(bytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // A key on an unsupported curve or a malformed signature ends here as a plain refusal.
            return false;
        }
        catch (ArgumentException)
        {
            // A SPKI that does not import, or a signature of the wrong size, is a
            // refused assertion — never a thrown exception visible to a user.
            return false;
        }
    }
}

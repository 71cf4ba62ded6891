using System.Security.Cryptography;

namespace AlsaNor.Attendance.Employees;

/// <summary>
/// Hashes and verifies an employee's short numeric PIN.
/// *
/// PBKDF2: a short secret, hashed with a per-secret random salt at a cost a
/// brute-force loop has to pay in full each time.
/// *
/// A PIN is six to twelve decimal digits — at most about 40 bits of entropy, so
/// no amount of stretching makes the <i>space</i> large. What the work factor
/// buys is that a copy of the store cannot be tried against a list of
/// candidates at machine speed, which is the realistic attack on a PIN that is
/// not also throttled. Throttling is what actually protects the secret; the
/// derivation is what stops a stolen file being as good as a live kiosk.
/// </summary>
public static class PinHasher
{
    /// <summary>
    /// PBKDF2 iteration count.
    /// </summary>
    public const int Iterations = 100_000;

    /// <summary>
    /// Sixteen random bytes per hash means two employees with the same PIN still store different
    /// hashes, so one cracked row says nothing about another.
    /// </summary>
    private const int SaltLengthBytes = 16;
    /// <summary>
    /// Thirty-two bytes is the SHA-256 output size, so PBKDF2 yields one block per derivation and
    /// Verify can size its buffer exactly.
    /// </summary>
    private const int HashLengthBytes = 32;

    /// <summary>
    /// Hashes a PIN with a fresh random salt.
    /// </summary>
    /// <returns>
    /// The Base64 hash and the raw salt, as the store wants them. The PIN
    /// itself is not retained and should not be logged or echoed anywhere.
    /// </returns>
    public static (string PinHashBase64, byte[] PinSalt) Hash(string pin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pin);

        // The salt is returned with the hash because Verify must rederive with the very same
        // bytes; losing it makes the stored hash unverifiable.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLengthBytes);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, Iterations, HashAlgorithmName.SHA256, HashLengthBytes);

        return (Convert.ToBase64String(hash), salt);
    }

    /// <summary>
    /// Tests a candidate PIN against a stored hash and salt.
    /// </summary>
    /// <remarks>
    /// Compared in constant time. A verifier that stops at the first mismatched
    /// byte answers faster for some wrong guesses than for others, and that
    /// timing difference is exactly what a guessing attack pays off against.
    /// </remarks>
    public static bool Verify(string pin, string expectedHashBase64, byte[] salt)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(expectedHashBase64);
        ArgumentNullException.ThrowIfNull(salt);

        // A hash that is not the right size was never a hash of one of these.
        // Refusing here is the same answer as a wrong PIN, by the same path, so
        // a corrupt row cannot be told apart from a mistyped one.
        byte[] expected = new byte[HashLengthBytes];

        if (!Convert.TryFromBase64String(expectedHashBase64, expected, out int written)
            || written != HashLengthBytes)
        {
            return false;
        }

        // The same iteration count, algorithm and length as Hash must be used here, or every
        // stored PIN stops matching; changing any of them needs a rehash of every row.
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, Iterations, HashAlgorithmName.SHA256, HashLengthBytes);

        // Both arrays are exactly thirty-two bytes at this point, so the comparison never returns
        // early on a length difference.
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }
}

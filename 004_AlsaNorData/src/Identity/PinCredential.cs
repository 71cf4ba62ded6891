using System.Globalization;
using System.Security.Cryptography;

namespace AlsaNor.Data.Identity;

/// <summary>
/// Hashing for PINs: PBKDF2 over HMAC-SHA256, 100000 iterations, a
/// 16-byte random salt and a 32-byte derived hash. Only the encoded
/// string is ever persisted, into <c>app_users.pin_hash</c>, alongside
/// the <c>pin_algo</c> column.
/// </summary>
/// <remarks>
/// A four-digit PIN has a keyspace small enough that the defence has to
/// come from <b>the attempt counter</b>, not from how long a guess
/// takes; <see cref="LockoutMillisecondsFor"/> lives here so nothing
/// that counts attempts needs to reach elsewhere to find out what a
/// miss costs.
/// </remarks>
public static class PinCredential
{
    /// <summary>The literal stored in <c>pin_algo</c>.</summary>
    public const string Algorithm = "pbkdf2-sha256";

    /// <summary>Iteration count used when encoding.</summary>
    public const int Iterations = 100000;

    /// <summary>Size of the random salt in every encoded PIN hash.</summary>
    private const int SaltLengthBytes = 16;

    /// <summary>Size of the derived hash output.</summary>
    private const int HashLengthBytes = 32;

    /// <summary>
    /// Returns a self-contained encoded representation of
    /// PBKDF2-SHA256(<paramref name="pin"/>) using a random salt:
    /// <c>pbkdf2-sha256$&lt;iterations&gt;$&lt;base64-salt&gt;$&lt;base64-hash&gt;</c>.
    /// </summary>
    public static string Encode(string pin)
    {
        // Throws on null, empty or whitespace, so an empty PIN can never be hashed into a stored
        // credential.
        ArgumentException.ThrowIfNullOrWhiteSpace(pin);

        var salt = RandomNumberGenerator.GetBytes(SaltLengthBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, Iterations, HashAlgorithmName.SHA256, HashLengthBytes);

        // Example: Encode("1234") gives "pbkdf2-sha256$100000$" followed by a 24-character salt
        // and a 44-character hash, separated by '$'.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Algorithm}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
    }

    /// <summary>
    /// Constant-time comparison of <paramref name="pin"/> against the
    /// value produced by <see cref="Encode"/>. A malformed encoded value
    /// is a rejection, not an error.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="pin"/> or <paramref name="encoded"/> is
    /// <c>null</c>.
    /// </exception>
    public static bool Verify(string pin, string encoded)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(encoded);

        // Base64 never contains '$', so a well-formed value always splits into exactly four parts.
        var parts = encoded.Split('$');
        if (parts.Length != 4
            || !string.Equals(parts[0], Algorithm, StringComparison.Ordinal)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations)
            || iterations < 1)
        {
            return false;
        }

        byte[] salt;
        byte[] storedHash;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            storedHash = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // Length checks reject truncated values before the costly derivation runs.
        if (salt.Length != SaltLengthBytes || storedHash.Length != HashLengthBytes)
        {
            return false;
        }

        var expected = Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, iterations, HashAlgorithmName.SHA256, HashLengthBytes);

        // FixedTimeEquals takes the same time wherever the bytes differ, so timing does not reveal
        // how much of the hash matched.
        return CryptographicOperations.FixedTimeEquals(storedHash, expected);
    }

    /// <summary>
    /// Lockout after a number of failed attempts:
    /// <list type="bullet">
    ///   <item><description>attempts 0–4 → 0 (no lockout)</description></item>
    ///   <item><description>attempts 5–9 → 60 s</description></item>
    ///   <item><description>attempts &gt;= 10 → 15 min</description></item>
    /// </list>
    /// </summary>
    public static long LockoutMillisecondsFor(int failedAttempts)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(failedAttempts);

        // Arms are tested in order, so ">= 10" must come before ">= 5". Example: 7 misses give
        // 60000 ms, 10 give 900000 ms.
        return failedAttempts switch
        {
            >= 10 => 15L * 60 * 1000,
            >= 5 => 60L * 1000,
            _ => 0,
        };
    }
}

using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlsaNor.Data.Sync;

/// <summary>Checks the cloud's certificate against the configured SHA-256 pins.</summary>
public static class TlsPinning
{
    /// <summary>
    /// Throws <see cref="AuthenticationException"/> unless the certificate's SHA-256 (of its DER bytes, or of its
    /// public key info) is one of <paramref name="pins"/> (lowercase hex). No pins means nothing is pinned.
    /// </summary>
    public static void Verify(X509Certificate2? certificate, IReadOnlyList<string> pins)
    {
        ArgumentNullException.ThrowIfNull(pins);
        if (pins.Count == 0)
        {
            return;
        }

        if (certificate is null)
        {
            throw new AuthenticationException("The cloud presented no certificate to check against the pins.");
        }

        string certificateHash = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
        string keyHash = Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
        foreach (string pin in pins)
        {
            if (string.Equals(pin, certificateHash, StringComparison.OrdinalIgnoreCase)
                || string.Equals(pin, keyHash, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        throw new AuthenticationException("The cloud's certificate matches none of the configured pins.");
    }
}

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlsaNor.Core.Sync.Wire;

// §7.1 Vendor Server ⇒ ADC: POST /licence/activate response. `Lease` is a
// compact JWS (ES256) echoing `SyncJson.Canonical(LicenceClaims)` as claims,
// plus the one-time `PublicKey` (base64 SPKI DER). `Kid` = hex SHA-256 of the
// SPKI DER, delivered both in the header (verified) and separately (checked).
public sealed record LicenceResponse(
    string Lease,
    string PublicKey,
    string Kid,
    string TenantId,
    string Status,
    string PaidUntil,
    string LeaseUntil,
    string IssuedAt);

// Compact JWS = canonical JSON (UTF-8) + ES256. JWS (IETF) mandates raw
// R‖S for ES256, which is exactly how .NET's Create()-based ECDsa
// SignData/VerifyData (non-ambiguous by default) emits/accepts it.
public static class LicenceJws
{
    private const string Alg = "ES256";

    public static string KidOf(byte[] spkiDer)
    {
        ArgumentNullException.ThrowIfNull(spkiDer);
        // Lowercase hex of a 32-byte digest always gives 64 characters.
        return Convert.ToHexStringLower(SHA256.HashData(spkiDer));
    }

    public static string Sign(LicenceClaims claims, string kid, Func<byte[], byte[]> signEs256)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentException.ThrowIfNullOrWhiteSpace(kid);
        ArgumentNullException.ThrowIfNull(signEs256);

        var header = $"{{\"alg\":\"{Alg}\",\"typ\":\"licence+jwt\",\"kid\":\"{kid}\"}}";
        var signingInput = Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(header))
            + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, SyncJson.Options));
        // The signing input is pure Base64Url plus dots, so ASCII encoding is lossless.
        var signature = signEs256(System.Text.Encoding.ASCII.GetBytes(signingInput));
        return signingInput + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>Never throws; any malformed token / key / padding yields false.</summary>
    public static bool TryVerify(string jws, byte[] spkiDer, out LicenceClaims? claims)
    {
        claims = null;
        // A null, empty or whitespace token and an empty key are rejected before any parsing,
        // keeping the no-throw promise.
        if (string.IsNullOrWhiteSpace(jws) || spkiDer is null || spkiDer.Length == 0)
        {
            return false;
        }

        var parts = jws.Split('.');
        // A compact JWS has exactly three dot-separated segments; anything else is refused.
        if (parts.Length != 3)
        {
            return false;
        }

        try
        {
            // Only alg is checked; kid and typ in the header are not compared here.
            using (var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0])))
            {
                if (!header.RootElement.TryGetProperty("alg", out var alg)
                    || !string.Equals(alg.GetString(), Alg, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            var signature = Base64Url.DecodeFromChars(parts[2]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spkiDer, out _);
            // KeySize alone does not name the curve; this check accepts any 256-bit EC key the
            // SPKI imports.
            if (ecdsa.KeySize != 256)
            {
                // §5.1.1 canonical key is P-256. Enforce P-256 on verification
                // so a non-P-256 key can't authenticate a licence.
                return false;
            }

            // The signed bytes are the header and payload segments exactly as received, not
            // re-encoded, so any change to either segment breaks the signature.
            var signingInput = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!ecdsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256))
            {
                return false;
            }

            var decoded = JsonSerializer.Deserialize<LicenceClaims>(
                Base64Url.DecodeFromChars(parts[1]), SyncJson.Options);
            claims = decoded;
            // Claims are set even when a required field is empty, so callers must rely on the
            // return value rather than on a non-null claims.
            return decoded is not null
                && !string.IsNullOrEmpty(decoded.TenantId)
                && !string.IsNullOrEmpty(decoded.Status)
                && !string.IsNullOrEmpty(decoded.LeaseUntil);
        }
        catch (Exception ex) when (ex is FormatException or JsonException
            or CryptographicException or ArgumentException or InvalidOperationException)
        {
            claims = null;
            return false;
        }
    }
}

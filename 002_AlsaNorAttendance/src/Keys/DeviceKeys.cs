//! Location: AlsaNor/Attendance/Keys/DeviceKeys.cs

using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlsaNor.Attendance.Keys;

/// <summary>
/// The device's long-lived key material: a 256-bit key for the QR
/// and an ECDSA P-256 signing key.
/// </summary>
public sealed class DeviceKeys : IDisposable
{
    /// <summary>Length of the device QR key in bytes.</summary>
    public const int QrKeyLength = 32;

    private const byte StorageFormatVersion = 1;

    /// <summary>Gets the 256-bit QR key.</summary>
    public byte[] QrKey { get; }

    /// <summary>Gets the key id.</summary>
    public byte Kid { get; }

    /// <summary>Gets the ECDSA P-256 signing key.</summary>
    public ECDsa SigningKey { get; }

    private DeviceKeys(byte[] qrKey, byte kid, ECDsa signingKey)
    {
        this.QrKey = qrKey;
        this.Kid = kid;
        this.SigningKey = signingKey;
    }

    /// <summary>Gets the signing public key as DER-encoded SubjectPublicKeyInfo.</summary>
    public byte[] SigningPublicKeySpki => this.SigningKey.ExportSubjectPublicKeyInfo();

    /// <summary>Generates a fresh set of keys with the given key id, using the platform CSPRNG.</summary>
    /// <param name="kid">Key id to stamp into the QR tokens.</param>
    public static DeviceKeys Generate(byte kid = 1)
    {
        var qrKey = RandomNumberGenerator.GetBytes(QrKeyLength);
        var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new DeviceKeys(qrKey, kid, signingKey);
    }

    /// <summary>Serialises the keys to a DPAPI-ready blob (the caller protects the returned bytes).</summary>
    public byte[] SerializeForStorage()
    {
        var pkcs8 = this.SigningKey.ExportPkcs8PrivateKey();
        // Layout: version byte, kid byte, 2-byte QR length, QR key, 2-byte PKCS#8 length, PKCS#8.
        // With a 32-byte key the fixed part is 1+1+2+32+2 = 38 bytes plus the PKCS#8 length.
        var buffer = new byte[4 + this.QrKey.Length + 2 + pkcs8.Length];
        var offset = 0;
        buffer[offset++] = StorageFormatVersion;
        buffer[offset++] = this.Kid;
        // Lengths are written as big-endian ushort, so each field must stay under 65536 bytes;
        // DeserializeFromStorage reads the same order.
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(offset, 2), (ushort)this.QrKey.Length);
        offset += 2;
        this.QrKey.CopyTo(buffer.AsSpan(offset, this.QrKey.Length));
        offset += this.QrKey.Length;
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(offset, 2), (ushort)pkcs8.Length);
        offset += 2;
        pkcs8.CopyTo(buffer.AsSpan(offset, pkcs8.Length));
        return buffer;
    }

    /// <summary>Rebuilds keys from a storage blob produced by <see cref="SerializeForStorage"/>.</summary>
    /// <param name="data">The unprotected storage blob.</param>
    /// <exception cref="FormatException">If the blob is not a recognised storage format.</exception>
    public static DeviceKeys DeserializeFromStorage(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Only the version byte and the minimum of 4 bytes are checked here; later reads throw
        // from the span slicing if the stated lengths run past the end.
        if (data.Length < 4 || data[0] != StorageFormatVersion)
        {
            throw new FormatException("Unrecognised device key storage format.");
        }

        var kid = data[1];
        var offset = 2;
        var qrLength = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset, 2));
        offset += 2;
        var qrKey = data.AsSpan(offset, qrLength).ToArray();
        offset += qrLength;
        var pkcs8Length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset, 2));
        offset += 2;
        var pkcs8 = data.AsSpan(offset, pkcs8Length).ToArray();

        // The curve comes from the imported PKCS#8 key, so no curve is named here.
        var signingKey = ECDsa.Create();
        signingKey.ImportPkcs8PrivateKey(pkcs8, out _);
        return new DeviceKeys(qrKey, kid, signingKey);
    }

    /// <summary>
    /// Only the signing key is disposed; the QR key array is left as is.
    /// </summary>
    public void Dispose()
    {
        this.SigningKey.Dispose();
    }
}

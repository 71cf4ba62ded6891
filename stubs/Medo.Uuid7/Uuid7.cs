// Stand-in for the Medo.Uuid7 package, which the package registry does not serve here.
// Only the members AlsaNor.Core.Ids calls; the UUID version 7 itself comes from the runtime's Guid.CreateVersion7.
namespace Medo;

public readonly struct Uuid7
{
    private readonly Guid _value;

    private Uuid7(Guid value) => _value = value;

    /// <summary>A new time-ordered UUID (RFC 9562 version 7).</summary>
    public static Uuid7 NewUuid7() => new(Guid.CreateVersion7());

    /// <summary>The 16 bytes in RFC order (big-endian), timestamp first.</summary>
    public byte[] ToByteArray() => _value.ToByteArray(bigEndian: true);
}

/*
 * Creates a Uuid7 and reads its bytes into a Guid as big-endian.
 */
namespace AlsaNor.Core.Ids;

using Medo;

public static class Ids
{
    public static Guid NewId()
    {
        Uuid7 uuidV7 = Uuid7.NewUuid7();
        return GuidBigEndian.FromBytes(uuidV7.ToByteArray());
    }
}

/*
 * Ids as wire text: big-endian Guid bytes in Crockford base32, prefixed for devices only.
 */
namespace AlsaNor.Core.Ids;

public static class WireId
{
    public const string DevicePrefix = "dev_";

    public static string Device(Guid deviceId) => DevicePrefix + CrockfordBase32.Encode(GuidBigEndian.ToBytes(deviceId));

    public static string Txn(Guid txnId) => CrockfordBase32.Encode(GuidBigEndian.ToBytes(txnId));
}

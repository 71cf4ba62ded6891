using AlsaNor.Core.Ids;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// How the device identity that gets written into sync records is spelled.
///
/// <para>
/// <c>devices.enrolled_device_id</c> is <c>TEXT</c>, holding <c>dev_</c> plus
/// a 26-character body — not a blob.
/// </para>
///
/// <para>
/// <b>The prefix is the data.</b> The wire spelling is built by
/// <see cref="ToWireId(Guid)"/> and read back by
/// <see cref="TryFromWireId(string?, out Guid)"/>, which refuses an id that
/// does not carry the prefix.
/// </para>
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// What a device id opens with on the wire: <c>dev_</c>. Part of the
    /// contract, not decoration.
    /// </summary>
    public const string WirePrefix = "dev_";

    /// <summary>
    /// The wire spelling of a <c>devices.id</c> blob: <c>dev_</c> plus 26
    /// Crockford base-32 characters of the 16 bytes.
    /// </summary>
    public static string ToWireId(Guid deviceId)
        => WirePrefix + CrockfordBase32.Encode(GuidBigEndian.ToBytes(deviceId));

    /// <summary>
    /// Reads a wire id back into the <c>devices.id</c> blob it stands for.
    /// </summary>
    /// <param name="wireId">The wire spelling, expected to be <c>dev_</c> plus 26 digits.</param>
    /// <param name="deviceId">The blob it stands for, or <see cref="Guid.Empty"/> when it does not.</param>
    /// <remarks>
    /// False for a null or empty id, for one without the prefix, for a body of
    /// the wrong length and for one that is not valid Crockford base-32 at all
    /// — including one that is, but decodes to something other than sixteen
    /// bytes.
    /// </remarks>
    public static bool TryFromWireId(string? wireId, out Guid deviceId)
    {
        deviceId = Guid.Empty;

        // The length is checked before decoding, so only strings of exactly 30 characters, 4 of
        // prefix and 26 of body, reach the decoder.
        if (wireId is null
            || wireId.Length != WirePrefix.Length + 26
            || !wireId.StartsWith(WirePrefix, StringComparison.Ordinal)
            || !CrockfordBase32.TryDecode(wireId.AsSpan(WirePrefix.Length), out byte[]? bytes)
            || bytes.Length != 16)
        {
            return false;
        }

        // Decoded big-endian, the mirror of ToWireId, so a round trip returns the same Guid.
        deviceId = GuidBigEndian.FromBytes(bytes);
        return true;
    }

    /// <summary>
    /// Writes <c>devices.enrolled_device_id</c> for this installation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Called once at startup, after the seed: the device row has to exist
    /// already, which is why <see cref="MainDatabaseHostedService"/> seeds
    /// first and calls this second. A device that already has a wire id is
    /// left alone — only an unset one is filled in.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="gate"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">No row with <c>is_this_device = 1</c> exists.</exception>
    public static Task EnsureWireIdAsync(
        IMainDbWriteGate gate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(gate);

        // The read and the write run in one gate callback, so no other gated write can slip in
        // between them.
        return gate.ExecuteAsync(WriteIntent.On("devices"), async (connection, ct) =>
        {
            await using var read = WriteGate.CreateCommand(connection);
            read.CommandText = "SELECT id, enrolled_device_id FROM devices WHERE is_this_device = 1;";

            Guid deviceId;
            await using (var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Without this device's row nothing it writes to the
                    // outbox could be attributed, so this is loud.
                    throw new InvalidOperationException(
                        "No devices row with is_this_device = 1 exists, so this " +
                        "database has no device identity to give a wire id to. The " +
                        "seed must have run first; a database in this state cannot " +
                        "attribute anything it writes to the outbox.");
                }

                // A NULL column and an empty string both mean "not written
                // yet" here. Either one gets the wire id.
                if (!reader.IsDBNull(1) && reader.GetString(1).Length > 0)
                {
                    // An existing wire id is never overwritten, so a device keeps the identity
                    // already written into its sync records.
                    return false;
                }

                // The id column is read as raw bytes; a non-blob value would make this cast throw.
                deviceId = GuidBigEndian.FromBytes((byte[])reader[0]);
            }

            await using var write = WriteGate.CreateCommand(connection);
            write.CommandText = "UPDATE devices SET enrolled_device_id = @wire WHERE id = @id;";
            write.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter(
                "@wire", ToWireId(deviceId)));
            write.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter(
                "@id", Microsoft.Data.Sqlite.SqliteType.Blob)
            {
                Value = GuidBigEndian.ToBytes(deviceId),
            });
            await write.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }
}

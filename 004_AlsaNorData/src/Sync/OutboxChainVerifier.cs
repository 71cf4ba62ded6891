using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>
///     The result of verifying the outbox hash chain.
///     When <see cref="IsIntact"/> is false, <see cref="FirstBrokenDeviceSeq"/> names the seq at which the
///     chain stops holding.
/// </summary>
public sealed record OutboxChainVerification(
    bool IsIntact,
    long RowsVerified,
    long RowsNotVerifiable,
    long PurgeGaps,
    long? FirstBrokenDeviceSeq);

/// <summary>
///     Replays the outbox hash chain in <c>device_seq</c> order and checks every row hash, then checks the chain
///     head mirrored into <c>sync_gate</c>.
/// </summary>
/// <remarks>
///     <para>
///         The walk is an <i>ordinal fold</i>, not an arithmetic one. A purge gap resets the running prev-hash
///         rather than being mistaken for a broken link.
///     </para>
///     <para>
///         Rows of an <i>unknown</i> algorithm are counted and stepped past without attempting verification.
///         The running prev-hash still advances by the stored value, so verification resumes cleanly afterwards.
///     </para>
/// </remarks>
public sealed class OutboxChainVerifier
{
    /// <summary>
    /// Ordering by device_seq is what the fold relies on; each row's prev_hash is compared with the
    /// row hash just before it in this order, so the walk is wrong without it.
    /// </summary>
    internal const string ReplaySql = """
        SELECT device_seq, row_hash_ver, prev_hash, row_hash,
               message_id, entity_type, entity_id, operation, payload,
               chain_device_id, db_instance_id, txn_id, hlc
          FROM outbox_messages
         ORDER BY device_seq;
        """;

    private const string HeadSql =
        "SELECT last_device_seq, last_row_hash FROM sync_gate WHERE id = 1;";

    private readonly IMainDbConnectionSource _connections;

    public OutboxChainVerifier(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>Verify the chain. Read-only.</summary>
    public async Task<OutboxChainVerification> VerifyAsync(CancellationToken cancellationToken = default)
    {
        var connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);

        var replay = await ReplayAsync(connection, cancellationToken).ConfigureAwait(false);

        // A broken row ends the check before the gate is read, so a missing gate row only throws
        // for a chain that replayed cleanly.
        if (replay.BrokenAt is not null)
            return new OutboxChainVerification(false, replay.Verified, replay.NotVerifiable, replay.Gaps,
                replay.BrokenAt);

        var (headSeq, headHash) = await ReadHeadAsync(connection, cancellationToken).ConfigureAwait(false);

        // An empty outbox is intact whatever the gate records, including a gate that still names
        // purged rows.
        if (replay.Rows == 0)
            return new OutboxChainVerification(true, 0, replay.NotVerifiable, replay.Gaps, null);

        // The row chain ran ahead of the gate: a committed append whose gate write did not land.
        if (replay.LastSeq > headSeq)
            return new OutboxChainVerification(false, replay.Verified, replay.NotVerifiable, replay.Gaps,
                headSeq + 1);

        // The gate is ahead of the last row: counted as a purge gap, not a break.
        if (replay.LastSeq < headSeq)
            return new OutboxChainVerification(true, replay.Verified, replay.NotVerifiable, replay.Gaps + 1, null);

        // Same seq on both sides but different hashes: the gate and the last row disagree, so the
        // break is reported at the head seq.
        if (!string.Equals(headHash, replay.LastHash, StringComparison.Ordinal))
            return new OutboxChainVerification(false, replay.Verified, replay.NotVerifiable, replay.Gaps, headSeq);

        return new OutboxChainVerification(true, replay.Verified, replay.NotVerifiable, replay.Gaps, null);
    }

    private sealed class Replay
    {
        public long Rows { get; set; }
        public long Verified { get; set; }
        public long NotVerifiable { get; set; }
        public long Gaps { get; set; }
        public long LastSeq { get; set; }
        public long? BrokenAt { get; set; }
        public string LastHash { get; set; } = "";
    }

    private static async Task<Replay> ReplayAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = ReplaySql;

        var result = new Replay();

        // Stays empty only until the first row sets it; a chain that starts at seq 1 must then
        // carry an empty prev-hash.
        var prev = "";                       // expected prev-hash of the next contiguous row
        long expectedSeq = 0;
        var atStart = true;

        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var deviceSeq = reader.GetInt64(0);
            var version = reader.GetInt64(1);
            var prevHash = reader.GetString(2);
            var rowHash = reader.GetString(3);

            result.Rows++;
            // These are set before any check so that, on a clean replay, they describe the final
            // row for comparison with the gate.
            result.LastSeq = deviceSeq;
            result.LastHash = rowHash;

            if (atStart)
            {
                // Production starts at seq 1. A later start is a purge gap; a non-empty prev-hash at seq 1
                // is a broken link at the very start.
                if (deviceSeq != 1)
                    result.Gaps++;
                else if (!string.Equals(prevHash, "", StringComparison.Ordinal))
                {
                    result.BrokenAt = deviceSeq;
                    return result;
                }

                prev = prevHash;
                atStart = false;
            }
            else if (deviceSeq != expectedSeq)
            {
                // A gap. The running prev-hash resets across it.
                result.Gaps++;
                prev = prevHash;
            }

            // At a chain start or across a gap, prev was just set to this row's own prev_hash, so
            // this check can only fail for a contiguous row whose prev_hash differs from the
            // previous row's row_hash.
            if (!string.Equals(prevHash, prev, StringComparison.Ordinal))
            {
                result.BrokenAt = deviceSeq;
                return result;
            }

            if (!OutboxHashChain.CanCompute(version))
            {
                // Not verifiable, but still walked. The chain continues from the stored hash.
                result.NotVerifiable++;
                // Advancing by the stored hash means the next row is still checked against it; a
                // forged unknown-version row is only caught if its successor's prev_hash
                // disagrees.
                prev = rowHash;
                expectedSeq = deviceSeq + 1;
                continue;
            }

            if (!TryReadEnvelope(reader, deviceSeq, out var envelope))
            {
                result.BrokenAt = deviceSeq;
                return result;
            }

            // The hash is recomputed over the running prev and the rebuilt envelope, so any change
            // to an identity column, the payload or the link shows up here.
            if (!string.Equals(OutboxHashChain.ComputeHashFor(version, prev, envelope), rowHash,
                    StringComparison.Ordinal))
            {
                result.BrokenAt = deviceSeq;
                return result;
            }

            result.Verified++;
            prev = rowHash;
            expectedSeq = deviceSeq + 1;
        }

        return result;
    }

    /// <summary>
    ///     Rebuild the envelope from the recorded identity columns.
    /// </summary>
    private static bool TryReadEnvelope(
        SqliteDataReader reader,
        long deviceSeq,
        [NotNullWhen(true)] out OutboxEnvelope? envelope)
    {
        envelope = null;

        // A null chain device id makes the row unverifiable as written, so it counts as the break
        // point rather than being skipped.
        if (reader.IsDBNull(9))
            return false;

        // The name must match exactly; IsDefined also rejects numeric text such as "7" that
        // TryParse would otherwise accept as an undefined value.
        if (!Enum.TryParse<OutboxOperation>(reader.GetString(7), ignoreCase: false, out var operation) ||
            !Enum.IsDefined(operation))
            return false;

        if (!TxnId.TryFromWire(reader.GetString(11), out var txnId))
            return false;

        if (!TryReadHlc(reader.GetString(12), out var hlcPhysicalMs, out var hlcLogical))
            return false;

        envelope = new OutboxEnvelope
        {
            Id = GuidBigEndian.FromBytes((byte[])reader[4]),
            EntityType = reader.GetString(5),
            EntityId = GuidBigEndian.FromBytes((byte[])reader[6]),
            Operation = operation,
            PayloadJson = reader.GetString(8),
            DeviceId = GuidBigEndian.FromBytes((byte[])reader[9]),
            DbInstanceId = GuidBigEndian.FromBytes((byte[])reader[10]),
            DeviceSeq = deviceSeq,
            TxnId = txnId,
            HlcPhysicalMs = hlcPhysicalMs,
            HlcLogical = hlcLogical
        };

        return true;
    }

    private static bool TryReadHlc(string hlc, out long physicalMs, out int counter)
    {
        physicalMs = 0;
        counter = 0;

        var firstDot = hlc.IndexOf('.', StringComparison.Ordinal);
        if (firstDot < 0)
            return false;

        // The HLC text needs at least two dots. For "1700.3.x" the part before the first dot gives
        // physical ms 1700, the middle gives counter 3, and anything after the second dot is not
        // read here.
        var secondDot = hlc.IndexOf('.', firstDot + 1);
        if (secondDot < 0)
            return false;

        // NumberStyles.None rejects signs, whitespace and separators, so "-5.0.x" or " 5.0.x" fail
        // rather than parse.
        return long.TryParse(hlc.AsSpan(0, firstDot), NumberStyles.None, CultureInfo.InvariantCulture, out physicalMs)
               && int.TryParse(hlc.AsSpan(firstDot + 1, secondDot - firstDot - 1), NumberStyles.None,
                   CultureInfo.InvariantCulture, out counter);
    }

    private static async Task<(long HeadSeq, string HeadHash)> ReadHeadAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = HeadSql;

        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);

        // The gate row is expected to exist from seeding; its absence is treated as a setup fault,
        // not as a broken chain.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("sync_gate row 1 is missing; the database was never seeded.");

        return (reader.GetInt64(0), reader.GetString(1));
    }
}

/*
 * Checks that the audit log's hash chain is unbroken. It opens a read connection and replays every
 * audit_log row with a positive chain_seq in sequence order, recomputing each row's hash from the
 * previous row's hash. It then compares where the replay ended with the single audit_chain head
 * row. Replay stops at the first row that does not match and reports it; if every row passes, a
 * head that points elsewhere is reported too. The result carries the number of rows that passed
 * and the first chain_seq found broken.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Audit;

/// <summary>
/// Replays <c>audit_log</c> in <c>chain_seq</c> order against the persisted chain head.
/// </summary>
public sealed class AuditChainVerifier
{
    private readonly IMainDbConnectionSource _connections;

    public AuditChainVerifier(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<AuditChainVerification> VerifyAsync(CancellationToken cancellationToken = default)
    {
        // Both the replay and the head read run on this one connection, which is disposed when
        // verification returns.
        await using var connection = _connections.OpenRead();

        var (replayed, checkedRows, lastSeq, lastHash, firstBrokenSeq) =
            await ReplayAsync(connection, cancellationToken).ConfigureAwait(false);

        if (!replayed)
            return new AuditChainVerification(false, checkedRows, firstBrokenSeq);

        var (headSeq, headHash) = await ReadHeadAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        // A head ahead of or behind the replay means rows are missing or extra, so the break is
        // placed just after the shorter of the two: a head at 10 and a replay ending at 8 gives 9,
        // and the reverse also gives 9.
        if (headSeq != lastSeq)
            return new AuditChainVerification(false, checkedRows, Math.Min(headSeq, lastSeq) + 1);

        // The sequence matches but the head's stored hash differs from the last row's row_hash, so
        // the head's own sequence is reported as broken.
        if (!string.Equals(headHash, lastHash, StringComparison.Ordinal))
            return new AuditChainVerification(false, checkedRows, headSeq);

        return new AuditChainVerification(true, checkedRows, FirstBrokenChainSeq: null);
    }

    private static async Task<(bool Replayed, long CheckedRows, long LastSeq, string LastHash, long? FirstBrokenSeq)>
        ReplayAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT chain_seq, id, occurred_at_utc, business_date, app_user_id, device_id,\r\n" +
            "       action, severity, entity_type, entity_id, before_json, after_json,\r\n" +
            "       amount_impact, note, prev_hash, row_hash\r\n" +
            "  FROM audit_log\r\n" +
            " WHERE chain_seq > 0\r\n" +
            " ORDER BY chain_seq;";

        // checkedRows counts only rows that passed, and lastHash starts at the value the first
        // row's prev_hash must equal.
        var checkedRows = 0L;
        var lastSeq = 0L;
        var lastHash = "";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var chainSeq = reader.GetInt64(0);

            var entry = new AuditEntry(
                Id: GuidBigEndian.FromBytes((byte[])reader[1]),
                OccurredAtUnixMs: reader.GetInt64(2),
                BusinessDate: reader.GetString(3),
                AppUserId: reader.IsDBNull(4) ? null : GuidBigEndian.FromBytes((byte[])reader[4]),
                DeviceId: GuidBigEndian.FromBytes((byte[])reader[5]),
                Action: reader.GetString(6),
                Severity: reader.GetString(7),
                EntityType: reader.GetString(8),
                EntityId: reader.IsDBNull(9) ? null : GuidBigEndian.FromBytes((byte[])reader[9]),
                BeforeJson: reader.GetString(10),
                AfterJson: reader.GetString(11),
                AmountImpactMinor: reader.IsDBNull(12) ? null : reader.GetInt64(12),
                Note: reader.GetString(13));

            var prevHash = reader.GetString(14);
            var rowHash = reader.GetString(15);

            var recomputed = AlsaNor.Core.Audit.AuditHashChain.ComputeHash(lastHash, chainSeq, entry);

            // A row fails if its stored prev_hash differs from the running hash or its stored
            // row_hash differs from the recomputed one. Its chain_seq becomes the first broken
            // one, and checkedRows does not include it.
            if (!string.Equals(prevHash, lastHash, StringComparison.Ordinal) ||
                !string.Equals(rowHash, recomputed, StringComparison.Ordinal))
                return (false, checkedRows, lastSeq, lastHash, chainSeq);

            lastHash = rowHash;
            lastSeq = chainSeq;
            checkedRows++;
        }

        // An empty table reaches this point with zero rows and lastSeq 0, so VerifyAsync still
        // checks the head against those starting values.
        return (true, checkedRows, lastSeq, lastHash, null);
    }

    private static async Task<(long Seq, string Hash)> ReadHeadAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT last_seq, last_row_hash FROM audit_chain WHERE id = 1;";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException(
                "audit_chain row 1 is missing; migration 009 seeds it and a trigger forbids deleting it.");

        return (reader.GetInt64(0), reader.GetString(1));
    }
}

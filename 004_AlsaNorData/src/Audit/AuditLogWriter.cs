/*
 * Appends one audit_log row and extends the hash chain. It checks the action against the allowed
 * set and advances the audit_chain head to get the next chain_seq and the previous hash. It then
 * computes this row's hash from those values, inserts the row, and finally stores the new hash
 * back on the head. All three statements run on the caller's connection through WriteGate, so a
 * transaction the caller holds covers them together with the mutation being audited. The columns
 * written here are the ones AuditChainVerifier reads back and rehashes, and the head values are
 * what it compares the end of its replay against.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;

namespace AlsaNor.Data.Audit;

/// <summary>
/// The only supported way to write <c>audit_log</c>.
///
/// <para><c>client_ip</c> is written as <c>''</c>.</para>
///
/// <para>Takes a <see cref="SqliteConnection"/>, like <see cref="WriteGate"/>, so a caller can
/// write the row on the same connection as the mutation it describes.</para>
/// </summary>
public static class AuditLogWriter
{
    public static async Task AppendAsync(
        SqliteConnection connection,
        AuditEntry entry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(entry);

        // No CHECK on the column, so a value outside the sixteen would insert cleanly and could
        // never be corrected — the table is append-only.
        if (!AuditAction.All.Contains(entry.Action))
            throw new ArgumentOutOfRangeException(
                nameof(entry), entry.Action,
                "audit_log.action carries no CHECK, so a value outside the sixteen would insert " +
                "cleanly and could never be corrected — the table is append-only.");

        // The head is advanced and read back inside one statement.
        long chainSeq;
        string prevHash;

        // Incrementing and reading in one UPDATE with RETURNING gives this call its sequence
        // number without a separate read. For example, a head at 41 yields chainSeq 42 together
        // with the hash the head stored for 41.
        await using (var advance = WriteGate.CreateCommand(connection))
        {
            advance.CommandText =
                "UPDATE audit_chain\r\n" +
                "   SET last_seq = last_seq + 1\r\n" +
                " WHERE id = 1\r\n" +
                "RETURNING last_seq, last_row_hash;";

            await using var reader = await advance.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);

            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException(
                    "audit_chain row 1 is missing; migration 009 seeds it and a trigger forbids deleting it.");

            chainSeq = reader.GetInt64(0);
            prevHash = reader.GetString(1);
        }

        // The verifier computes its hash from the same three inputs when it replays, so a row only
        // verifies if its prev_hash, chain_seq and stored fields match what was hashed here.
        var rowHash = AlsaNor.Core.Audit.AuditHashChain.ComputeHash(prevHash, chainSeq, entry);

        await using (var insert = WriteGate.CreateCommand(connection))
        {
            // created_at_utc receives the same @occurredAt value as occurred_at_utc.
            insert.CommandText =
                @"INSERT INTO audit_log(
    id, occurred_at_utc, business_date, app_user_id, device_id, action, severity,
    entity_type, entity_id, before_json, after_json, amount_impact, client_ip, note,
    created_at_utc, prev_hash, row_hash, chain_seq)
VALUES (
    @id, @occurredAt, @businessDate, @appUserId, @deviceId, @action, @severity,
    @entityType, @entityId, @beforeJson, @afterJson, @amountImpact, '', @note,
    @occurredAt, @prevHash, @rowHash, @chainSeq);";

            insert.Parameters.Add(Blob("@id", entry.Id));
            insert.Parameters.Add(new SqliteParameter("@occurredAt", entry.OccurredAtUnixMs));
            insert.Parameters.Add(new SqliteParameter("@businessDate", entry.BusinessDate));
            insert.Parameters.Add(NullableBlob("@appUserId", entry.AppUserId));
            insert.Parameters.Add(Blob("@deviceId", entry.DeviceId));
            insert.Parameters.Add(new SqliteParameter("@action", entry.Action));
            insert.Parameters.Add(new SqliteParameter("@severity", entry.Severity));
            insert.Parameters.Add(new SqliteParameter("@entityType", entry.EntityType));
            insert.Parameters.Add(NullableBlob("@entityId", entry.EntityId));
            insert.Parameters.Add(new SqliteParameter("@beforeJson", entry.BeforeJson));
            insert.Parameters.Add(new SqliteParameter("@afterJson", entry.AfterJson));
            // Casting to object lets a null amount fall through to DBNull.Value, which the
            // provider writes as SQL NULL.
            insert.Parameters.Add(new SqliteParameter("@amountImpact", (object?)entry.AmountImpactMinor ?? DBNull.Value));
            insert.Parameters.Add(new SqliteParameter("@note", entry.Note));
            insert.Parameters.Add(new SqliteParameter("@prevHash", prevHash));
            insert.Parameters.Add(new SqliteParameter("@rowHash", rowHash));
            insert.Parameters.Add(new SqliteParameter("@chainSeq", chainSeq));

            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // last_row_hash moves to the new row's hash only after the insert. The verifier requires
        // the head's hash to equal the last row's row_hash, so without this step it would report
        // the chain broken at this sequence.
        await using var commit = WriteGate.CreateCommand(connection);
        commit.CommandText = "UPDATE audit_chain SET last_row_hash = @rowHash WHERE id = 1;";
        commit.Parameters.Add(new SqliteParameter("@rowHash", rowHash));

        await commit.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// GUIDs are stored in the byte form from GuidBigEndian.ToBytes, which the verifier decodes
    /// with FromBytes; a null GUID becomes a typed NULL blob.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };

    private static SqliteParameter NullableBlob(string name, Guid? id) =>
        id is Guid value ? Blob(name, value) : new SqliteParameter(name, SqliteType.Blob) { Value = DBNull.Value };
}

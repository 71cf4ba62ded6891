using Microsoft.Data.Sqlite;
using AlsaNor.Core.Attendance;
using AlsaNor.Data;

namespace AlsaNor.Attendance.Redemption;

/// <summary>
/// Tokens redeemed through the scan endpoint. Table: <c>attendance_redemptions</c>, one row per
/// token, keyed by the fields that make a token unique (tenant, device, slot, nonce), so a token
/// redeems once.
/// </summary>
public sealed class AttendanceRedemptionStore
{
    private const string CreateTableSql = """
        CREATE TABLE IF NOT EXISTS attendance_redemptions (
            tenant_sid      INTEGER NOT NULL,
            device_sid      INTEGER NOT NULL,
            slot            INTEGER NOT NULL,
            nonce           INTEGER NOT NULL,
            redeemed_at_utc INTEGER NOT NULL,
            remote_ip       TEXT    NULL,
            PRIMARY KEY (tenant_sid, device_sid, slot, nonce)
        );
        """;

    private readonly ISqliteWriteGate _writeGate;

    public AttendanceRedemptionStore(ISqliteWriteGate writeGate)
    {
        ArgumentNullException.ThrowIfNull(writeGate);
        _writeGate = writeGate;
    }

    public Task EnsureSchemaAsync(CancellationToken cancellationToken = default) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            using var command = WriteGate.CreateCommand(connection);
            command.CommandText = CreateTableSql;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    /// <summary>Redeems <paramref name="token"/>; a token already on file is <see cref="AttendanceRedemptionOutcome.AlreadyUsed"/>.</summary>
    public Task<AttendanceRedemptionOutcome> RedeemAsync(
        QrTokenV1 token,
        long nowUnixMs,
        string? remoteIp,
        CancellationToken cancellationToken = default) =>
        _writeGate.ExecuteAsync(async (connection, ct) =>
        {
            using var command = WriteGate.CreateCommand(connection);
            command.CommandText = """
                INSERT OR IGNORE INTO attendance_redemptions
                    (tenant_sid, device_sid, slot, nonce, redeemed_at_utc, remote_ip)
                VALUES (@tenant, @device, @slot, @nonce, @now, @ip);
                """;
            command.Parameters.Add(new SqliteParameter("@tenant", (long)token.TenantSid));
            command.Parameters.Add(new SqliteParameter("@device", (long)token.DeviceSid));
            command.Parameters.Add(new SqliteParameter("@slot", (long)token.Slot));
            command.Parameters.Add(new SqliteParameter("@nonce", (long)token.Nonce));
            command.Parameters.Add(new SqliteParameter("@now", nowUnixMs));
            command.Parameters.Add(new SqliteParameter("@ip", (object?)remoteIp ?? DBNull.Value));
            int inserted = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return inserted == 1 ? AttendanceRedemptionOutcome.Redeemed : AttendanceRedemptionOutcome.AlreadyUsed;
        }, cancellationToken);
}

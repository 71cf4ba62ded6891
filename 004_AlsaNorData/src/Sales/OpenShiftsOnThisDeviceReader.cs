using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>Lists every shift still open on this device, oldest first, with its live sales total.</summary>
public sealed class OpenShiftsOnThisDeviceReader
{
    private readonly IMainDbConnectionSource _connections;

    public OpenShiftsOnThisDeviceReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>The open shifts; <paramref name="signedInUserId"/> marks the signed-in user's own.</summary>
    public async Task<IReadOnlyList<OpenShiftOnThisDevice>> ReadAsync(Guid? signedInUserId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT cs.id, cs.session_number, u.display_name, cs.opened_at_utc, cs.opening_float_amount,
                   COALESCE((SELECT SUM(s.total_amount) FROM sales s
                              WHERE s.cash_session_id = cs.id AND s.status NOT IN ('Parked','Voided')), 0),
                   cs.opened_by_user_id
              FROM cash_sessions cs
              JOIN devices d ON d.id = cs.device_id AND d.is_this_device = 1
              JOIN app_users u ON u.id = cs.opened_by_user_id
             WHERE cs.status = 'Open'
             ORDER BY cs.opened_at_utc, cs.session_number;
            """;
        List<OpenShiftOnThisDevice> rows = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            Guid openedBy = GuidBigEndian.FromBytes((byte[])reader[6]);
            rows.Add(new OpenShiftOnThisDevice(
                GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetString(1), reader.GetString(2), reader.GetInt64(3),
                reader.GetInt64(4), reader.GetInt64(5), signedInUserId == openedBy));
        }

        return rows;
    }
}

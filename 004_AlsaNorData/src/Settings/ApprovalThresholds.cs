/*
 * Stores per-operation approval thresholds read from app_settings and answers whether a measured
 * amount needs approval. ApprovalThresholdReader queries only the keys that OwnerApprovalMatrix
 * lists and keeps the rows whose value parses as a whole number. It passes them to
 * ApprovalThresholds, which freezes them into a lookup. An operation whose key has no stored value
 * falls back to its own default threshold.
 */
using System.Collections.Frozen;

using Microsoft.Data.Sqlite;

using AlsaNor.Core.Security;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Settings;
public sealed class ApprovalThresholds
{
    private readonly FrozenDictionary<string, long> _values;

    public ApprovalThresholds(IReadOnlyDictionary<string, long> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The dictionary is copied into a frozen, ordinally compared lookup, so a stored key must
        // match SettingKey exactly, including case.
        _values = values.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>No stored values, so every operation uses its default threshold.</summary>
    public static ApprovalThresholds Defaults { get; } = new(
        new Dictionary<string, long>(StringComparer.Ordinal));

    public long For(ApprovalOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // An operation with a null SettingKey cannot be configured and always gets its default.
        // Otherwise a stored value wins: a stored 500 replaces a default of 1000.
        return operation.SettingKey is { } key && _values.TryGetValue(key, out long value)
            ? value
            : operation.DefaultThreshold;
    }

    /// <summary>
    /// The measured amount and the resolved threshold are both passed to OwnerApprovalMatrix, which
    /// makes the decision.
    /// </summary>
    public bool NeedsApproval(ApprovalOperation operation, long measured) =>
        OwnerApprovalMatrix.NeedsApproval(operation, measured, For(operation));
}
public sealed class ApprovalThresholdReader
{
    private readonly IMainDbConnectionSource _connections;

    public ApprovalThresholdReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<ApprovalThresholds> ReadAsync(
        CancellationToken cancellationToken = default)
    {
        var values = new Dictionary<string, long>(StringComparer.Ordinal);
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        // Each setting key gets its own numbered parameter, so three keys produce IN (@k0, @k1,
        // @k2) and no key text is placed in the SQL itself.
        IReadOnlyList<string> keys = OwnerApprovalMatrix.SettingKeys;
        string[] parameters = new string[keys.Count];
        for (int index = 0; index < keys.Count; index++)
        {
            parameters[index] = "@k" + index.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }

        command.CommandText =
            "SELECT setting_key, setting_value FROM app_settings " +
            "WHERE setting_key IN (" + string.Join(", ", parameters) + ");";
        for (int index = 0; index < keys.Count; index++)
        {
            command.Parameters.Add(new SqliteParameter(parameters[index], keys[index]));
        }

        await using SqliteDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Keep only values that are plain whole numbers; anything else falls
            // back to the operation's default.
            if (long.TryParse(
                reader.GetString(1),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out long value))
            {
                // NumberStyles.None rejects signs, spaces and separators, so "250" is kept but
                // "-5", " 10" and "1,000" are dropped, as is any number beyond long's range. If a
                // key came back twice, its last row would win.
                values[reader.GetString(0)] = value;
            }
        }

        return new ApprovalThresholds(values);
    }
}

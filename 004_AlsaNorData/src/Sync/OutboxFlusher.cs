using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sync;

/// <summary>Ships the outbox to the cloud, as far as the sync gate allows.</summary>
public sealed partial class OutboxFlusher : IOutboxFlusher
{
    /// <summary>The stored <c>sync_gate.gate_state</c>, or null when the row is missing.</summary>
    public static async Task<string?> ReadGateStateAsync(IMainDbConnectionSource reads, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reads);
        await using var connection = reads.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT gate_state FROM sync_gate WHERE id = 1;";
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }
}

using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// The pickers of the item card — live categories, manufacturers and dosage forms — and the tenant's cash
/// rounding step the card derives a subpack price with.
/// </summary>
public sealed class ItemCatalogueReader
{
    private readonly IMainDbConnectionSource _connections;

    public ItemCatalogueReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    /// <summary>Live categories in their sort order.</summary>
    public Task<IReadOnlyList<CatalogueChoice>> ListCategoriesAsync(CancellationToken cancellationToken = default)
        => ListAsync("SELECT id, name_ar FROM item_categories WHERE is_deleted = 0 ORDER BY sort_order, name_ar;",
            cancellationToken);

    /// <summary>Live manufacturers by name.</summary>
    public Task<IReadOnlyList<CatalogueChoice>> ListManufacturersAsync(CancellationToken cancellationToken = default)
        => ListAsync("SELECT id, name_ar FROM manufacturers WHERE is_deleted = 0 ORDER BY name_ar;", cancellationToken);

    /// <summary>Live dosage forms by name.</summary>
    public Task<IReadOnlyList<CatalogueChoice>> ListDosageFormsAsync(CancellationToken cancellationToken = default)
        => ListAsync("SELECT id, name_ar FROM dosage_forms WHERE is_deleted = 0 ORDER BY name_ar;", cancellationToken);

    /// <summary>The tenant's cash rounding step, in thousandths (<c>tenant.cash_rounding_step</c>).</summary>
    public async Task<long> ReadCashRoundingStepMilliAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT cash_rounding_step FROM tenant WHERE singleton_guard = 1;";
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is long step
            ? step
            : throw new InvalidOperationException("The tenant row is missing; the seed has not run.");
    }

    private async Task<IReadOnlyList<CatalogueChoice>> ListAsync(string sql, CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        var choices = new List<CatalogueChoice>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            choices.Add(new CatalogueChoice(GuidBigEndian.FromBytes((byte[])reader[0]), reader.GetString(1)));
        }

        return choices;
    }
}

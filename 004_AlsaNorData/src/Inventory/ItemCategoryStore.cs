using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// Writes <c>item_categories</c>: a category added from the item card, with its master outbox row in the
/// same transaction. A live category of the same name is refused by <c>ux_item_categories_name</c>.
/// </summary>
public sealed class ItemCategoryStore
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public ItemCategoryStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>Adds a category at the end of the list and returns its id.</summary>
    public Task<Guid> CreateAsync(string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nameAr);
        string trimmed = nameAr.Trim();
        Guid categoryId = Ids.NewId();
        Guid txnId = TxnId.New();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(WriteIntent.On("item_categories", "outbox_messages", "sync_gate"), async (connection, ct) =>
        {
            await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageItems, ct).ConfigureAwait(false);

            long sortOrder;
            await using (SqliteCommand insert = WriteGate.CreateCommand(connection))
            {
                insert.CommandText = """
                    INSERT INTO item_categories (id, name_ar, sort_order, created_at_utc, updated_at_utc, updated_by_user_id)
                    VALUES (@id, @nameAr,
                            (SELECT COALESCE(MAX(sort_order), 0) + 10 FROM item_categories WHERE is_deleted = 0),
                            @now, @now, @user)
                    RETURNING sort_order;
                    """;
                insert.Parameters.Add(Blob("@id", categoryId));
                insert.Parameters.AddWithValue("@nameAr", trimmed);
                insert.Parameters.AddWithValue("@now", nowUtcMs);
                insert.Parameters.Add(Blob("@user", actingAppUserId));
                sortOrder = (long)(await insert.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            }

            var (deviceId, branchId, _, dbInstanceId, deviceWireId) =
                await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
            string payload = new CanonicalJsonBuilder()
                .AddId("category_id", categoryId)
                .Add("name_ar", trimmed)
                .Add("sort_order", sortOrder)
                .Add("is_deleted", false)
                .Build();
            await OutboxWriter.AppendAsync(
                connection,
                new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, actingAppUserId),
                new OutboxRow(categoryId, "ItemCategory", categoryId, OutboxOperation.Insert, "master", "ItemCategory",
                    categoryId, payload, [], 100),
                ct).ConfigureAwait(false);
            return categoryId;
        }, cancellationToken);
    }

    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}

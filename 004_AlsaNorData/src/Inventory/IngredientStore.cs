using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AlsaNor.Core;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Text;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;
using SyncOutboxOperation = AlsaNor.Core.Sync.OutboxOperation;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// The ingredient master and its item composition: the one place an ingredient
/// is entered, linked to items, unlinked and retired.
///
/// <para>
/// Every mutation is one write unit under the main-database writer gate, run
/// after the actor's inventory permission has been checked. Adding an ingredient
/// also appends its outbox row under the same transaction, so the new master row
/// reaches the server.
/// </para>
/// </summary>
public sealed class IngredientStore
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public IngredientStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// Adds an ingredient to the master, refusing a name that is already live.
    ///
    /// <para>
    /// Both names are trimmed before they are stored; the English name is what the
    /// uniqueness check compares, against live rows only, inside the same write unit.
    /// </para>
    /// </summary>
    public Task<Guid> CreateAsync(
        string nameEn,
        string nameAr,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nameEn);
        // The Arabic name may be empty or blank; only null is refused.
        ArgumentNullException.ThrowIfNull(nameAr);

        // Both names are trimmed before storing and comparing. "  Aspirin " and "Aspirin" count as
        // the same name.
        var en = nameEn.Trim();
        var ar = nameAr.Trim();
        // The id, transaction id and timestamp are fixed before entering the gate. The master row
        // and its outbox row therefore carry the same values.
        var ingredientId = Ids.NewId();
        var txnId = TxnId.New();
        // One timestamp serves as both the created and updated time, and also as the outbox time.
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("active_ingredients", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                // The permission check runs inside the gate, against the same connection as the
                // change it guards.
                await ActorAuthority.RequireAsync(
                        connection,
                        actingAppUserId,
                        PosPermission.ManageInventory,
                        ct)
                    .ConfigureAwait(false);

                // The duplicate check runs inside the write unit, before the insert. A second
                // create of the same English name waiting on the gate therefore sees the first
                // one's row. Only live rows count, so a retired ingredient's name can be entered
                // again.
                if (await NameIsTakenAsync(connection, en, ct).ConfigureAwait(false))
                {
                    throw new DuplicateIngredientException(en);
                }

                await using (var insert = WriteGate.CreateCommand(connection))
                {
                    insert.CommandText = """
                        INSERT INTO active_ingredients
                            (id, name_en, name_ar, atc_code, search_normalized,
                             created_at_utc, created_by_user_id, updated_at_utc, updated_by_user_id)
                        VALUES
                            (@id, @en, @ar, '', @normalized, @now, @user, @now, @user);
                        """;
                    insert.Parameters.Add(Blob("@id", ingredientId));
                    insert.Parameters.Add(new SqliteParameter("@en", en));
                    insert.Parameters.Add(new SqliteParameter("@ar", ar));
                    // The search column is built from the trimmed English and Arabic names joined
                    // by one space. For example, "Ibuprofen" and an Arabic name give "Ibuprofen
                    // <arabic>" before normalization.
                    insert.Parameters.Add(new SqliteParameter(
                        "@normalized", ArabicTextNormalizer.Normalize($"{en} {ar}")));
                    insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    insert.Parameters.Add(Blob("@user", actingAppUserId));
                    await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // The device identity is read on the same connection inside the write unit. The
                // outbox row is stamped with the identity current at the moment of the insert.
                var identity = await SaleContextReader
                    .ReadDeviceIdentityAsync(connection, ct)
                    .ConfigureAwait(false);

                // The payload repeats the stored trimmed names and a false deleted flag, so the
                // server receives the row as it was just written.
                var payload = new CanonicalJsonBuilder()
                    .AddId("active_ingredient_id", ingredientId)
                    .Add("name_en", en)
                    .Add("name_ar", ar)
                    .Add("is_deleted", false)
                    .Build();

                var context = new OutboxContext(
                    identity.DeviceId,
                    identity.DeviceWireId,
                    identity.BranchId,
                    identity.DbInstanceId,
                    txnId,
                    nowUtcMs,
                    actingAppUserId);

                // The outbox append shares the transaction with the insert. Either both rows
                // commit or neither does, so no ingredient exists locally without its sync
                // message.
                await OutboxWriter.AppendAsync(
                        connection,
                        context,
                        new OutboxRow(
                            ingredientId,
                            EntityType: "ActiveIngredient",
                            EntityId: ingredientId,
                            SyncOutboxOperation.Insert,
                            "master",
                            ParentType: "ActiveIngredient",
                            ParentId: ingredientId,
                            payload,
                            DependsOn: Array.Empty<Guid>(),
                            Priority: 100),
                        ct)
                    .ConfigureAwait(false);

                return ingredientId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Links <paramref name="ingredientId"/> to <paramref name="itemId"/> with its
    /// strength, upserting under the unique (item_id, ingredient_id) partial index.
    ///
    /// <para>
    /// The unit is checked against migration 002's six-unit CHECK *before* the
    /// INSERT rather than left to a non-descriptive constraint violation: a wrong
    /// unit would otherwise surface as an <see cref="SqliteException"/>, and the
    /// application layer should fail a predictable input validation, not leak a
    /// driver error.
    /// </para>
    ///
    /// <para>
    /// Re-submitting an already-attached pair corrects its strength in place rather
    /// than failing on the unique index, so this doubles as the edit path for a
    /// composition row.
    /// </para>
    /// </summary>
    public Task AttachAsync(
        Guid itemId,
        Guid ingredientId,
        long strengthScaled,
        string strengthUnit,
        bool isPrimary,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // Zero is allowed. Only a negative strength is rejected before the gate is taken.
        ArgumentOutOfRangeException.ThrowIfNegative(strengthScaled);

        // The unit is validated before any database work, so a bad unit fails with an
        // ArgumentException rather than a driver error from the CHECK constraint.
        if (!StrengthScale.IsKnownUnit(strengthUnit))
        {
            throw new ArgumentException(
                $"'{strengthUnit}' is not one of migration 002's six units.", nameof(strengthUnit));
        }

        var linkId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("item_ingredients"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                        connection,
                        actingAppUserId,
                        PosPermission.ManageInventory,
                        ct)
                    .ConfigureAwait(false);

                await using (var attach = WriteGate.CreateCommand(connection))
                {
                    // The conflict target names the partial unique index, including its WHERE
                    // clause. A soft-deleted pair therefore never blocks a fresh attach; it gets a
                    // new row with a new id. On conflict the existing row keeps its id and created
                    // time, and @id is discarded.
                    attach.CommandText = """
                        INSERT INTO item_ingredients
                            (id, item_id, ingredient_id, strength_value, strength_unit, is_primary,
                             created_at_utc, updated_at_utc, updated_by_user_id)
                        VALUES
                            (@id, @item, @ingredient, @strength, @unit, @primary, @now, @now, @user)
                        ON CONFLICT(item_id, ingredient_id) WHERE is_deleted = 0
                        DO UPDATE SET strength_value = @strength,
                                      strength_unit  = @unit,
                                      is_primary     = @primary,
                                      updated_at_utc = @now,
                                      updated_by_user_id = @user,
                                      row_version    = row_version + 1;
                        """;
                    attach.Parameters.Add(Blob("@id", linkId));
                    attach.Parameters.Add(Blob("@item", itemId));
                    attach.Parameters.Add(Blob("@ingredient", ingredientId));
                    attach.Parameters.Add(new SqliteParameter("@strength", strengthScaled));
                    attach.Parameters.Add(new SqliteParameter("@unit", strengthUnit));
                    attach.Parameters.Add(new SqliteParameter("@primary", isPrimary ? 1 : 0));
                    attach.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    attach.Parameters.Add(Blob("@user", actingAppUserId));
                    await attach.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // The value is discarded; it satisfies the gate's result-returning signature.
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Soft-deletes one item↔ingredient link by its own id. False when the id
    /// matches no live row.
    /// </summary>
    public Task<bool> DetachAsync(
        Guid itemIngredientId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("item_ingredients"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                        connection,
                        actingAppUserId,
                        PosPermission.ManageInventory,
                        ct)
                    .ConfigureAwait(false);

                // A link is matched by its own row id, not by the item and ingredient pair.
                await using var detach = WriteGate.CreateCommand(connection);
                detach.CommandText = """
                    UPDATE item_ingredients
                       SET is_deleted = 1, deleted_at_utc = @now, updated_at_utc = @now,
                           updated_by_user_id = @user, row_version = row_version + 1
                     WHERE id = @id AND is_deleted = 0;
                    """;
                detach.Parameters.Add(Blob("@id", itemIngredientId));
                detach.Parameters.Add(Blob("@user", actingAppUserId));
                detach.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                var rows = await detach.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // False when the id is unknown or the link is already detached, so detaching twice
                // reports false the second time.
                return rows == 1;
            },
            cancellationToken);
    }

    /// <summary>
    /// Retires (soft-deletes) an ingredient from the master.
    ///
    /// <para>
    /// Retirement is refused, returning false, while any live item↔ingredient
    /// link still names the ingredient; the check runs under the writer gate in
    /// the same write unit as the retirement itself. Also false when the
    /// ingredient is missing or already retired.
    /// </para>
    /// </summary>
    public Task<bool> RetireAsync(
        Guid ingredientId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("active_ingredients"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                        connection,
                        actingAppUserId,
                        PosPermission.ManageInventory,
                        ct)
                    .ConfigureAwait(false);

                await using (var dependents = WriteGate.CreateCommand(connection))
                {
                    dependents.CommandText = """
                        SELECT 1 FROM item_ingredients
                         WHERE ingredient_id = @id AND is_deleted = 0;
                        """;
                    dependents.Parameters.Add(Blob("@id", ingredientId));

                    // Any single live link is enough to refuse, which is why the query selects a
                    // constant instead of counting. A link attached after this check cannot slip
                    // in before the retirement, because both steps share the writer gate.
                    if (await dependents.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null)
                    {
                        return false;
                    }
                }

                await using (var retire = WriteGate.CreateCommand(connection))
                {
                    retire.CommandText = """
                        UPDATE active_ingredients
                           SET is_deleted = 1, deleted_at_utc = @now, updated_at_utc = @now,
                               updated_by_user_id = @user, row_version = row_version + 1
                         WHERE id = @id AND is_deleted = 0;
                        """;
                    retire.Parameters.Add(Blob("@id", ingredientId));
                    retire.Parameters.Add(Blob("@user", actingAppUserId));
                    retire.Parameters.Add(new SqliteParameter("@now", nowUtcMs));

                    // False when the ingredient does not exist or was already retired. True only
                    // when exactly one live row changed.
                    return await retire.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// This is an exact equality match on the English name among live rows. The Arabic name plays
    /// no part in uniqueness.
    /// </summary>
    private static async Task<bool> NameIsTakenAsync(
        SqliteConnection connection,
        string nameEn,
        CancellationToken ct)
    {
        await using var check = WriteGate.CreateCommand(connection);
        check.CommandText =
            "SELECT 1 FROM active_ingredients WHERE name_en = @en AND is_deleted = 0;";
        check.Parameters.Add(new SqliteParameter("@en", nameEn));

        return await check.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Guids are stored as big-endian blobs. Every id parameter must go through this helper so that
    /// its bytes match the stored keys.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) => new(name, SqliteType.Blob)
    {
        Value = GuidBigEndian.ToBytes(id),
    };
}

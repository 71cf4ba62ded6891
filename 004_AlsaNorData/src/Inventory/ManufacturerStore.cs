/*
 * Creates a manufacturer inside a callback run by the main-database write gate. The callback
 * checks the acting user's permission, rejects a name already used by a non-deleted manufacturer,
 * inserts the row and appends an outbox message describing the insert. The new id, transaction id
 * and timestamp are fixed before the gate runs, and the same values are reused in the table row
 * and the outbox entry.
 */
namespace AlsaNor.Data.Inventory;

using Microsoft.Data.Sqlite;

using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

/// <summary>
/// Thrown by CreateAsync when the trimmed name matches a non-deleted manufacturer. NameAr holds
/// that trimmed name.
/// </summary>
public sealed class DuplicateManufacturerException : Exception
{
    public string NameAr { get; }

    public DuplicateManufacturerException(string nameAr)
        : base($"A manufacturer named '{nameAr}' is already on file.")
    {
        NameAr = nameAr;
    }
}

public sealed class ManufacturerStore
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public ManufacturerStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// A null or whitespace-only name throws before the gate is entered. The name is trimmed first,
    /// so "  X " is checked and stored as "X". The method returns the generated manufacturer id.
    /// </summary>
    public Task<Guid> CreateAsync(string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nameAr);
        var trimmed = nameAr.Trim();
        var manufacturerId = Ids.NewId();
        var txnId = TxnId.New();
        // The timestamp is read once, so the created and updated columns and the outbox context
        // all carry the same value.
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(WriteIntent.On("manufacturers", "outbox_messages", "sync_gate"), async (connection, ct) =>
        {
            // The permission check runs first, so an unauthorized user fails before any lookup or
            // write.
            await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.ManageItems, ct).ConfigureAwait(false);

            // The duplicate check and the insert both run inside the same gated callback.
            if (await NameIsTakenAsync(connection, trimmed, ct).ConfigureAwait(false))
            {
                throw new DuplicateManufacturerException(trimmed);
            }

            await using (var command = WriteGate.CreateCommand(connection))
            {
                command.CommandText = """
                    INSERT INTO manufacturers
                        (id, name_ar, created_at_utc, created_by_user_id,
                         updated_at_utc, updated_by_user_id)
                    VALUES
                        (@id, @nameAr, @now, @user, @now, @user);
                    """;
                // Guid ids are bound as big-endian byte blobs through Blob.
                command.Parameters.Add(Blob("@id", manufacturerId));
                command.Parameters.Add(new SqliteParameter("@nameAr", trimmed));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                command.Parameters.Add(Blob("@user", actingAppUserId));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The device identity supplies the device, branch and financial-year values for the
            // outbox context. The third tuple element is discarded.
            var (deviceId, branchId, _, financialYearId, financialYearCode) = await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

            // The payload mirrors the inserted row, with is_deleted written as false.
            var payload = new CanonicalJsonBuilder()
                .AddId("manufacturer_id", manufacturerId)
                .Add("name_ar", trimmed)
                .Add("is_deleted", false)
                .Build();
            var context = new OutboxContext(
                deviceId,
                financialYearCode,
                branchId,
                financialYearId,
                txnId,
                nowUtcMs,
                actingAppUserId);
            // This records an Insert operation for the new manufacturer, keyed by its id and
            // carrying the payload above.
            await OutboxWriter.AppendAsync(connection, context, new OutboxRow(
                manufacturerId,
                "Manufacturer",
                manufacturerId,
                AlsaNor.Core.Sync.OutboxOperation.Insert,
                "master",
                "Manufacturer",
                manufacturerId,
                payload,
                Array.Empty<Guid>(),
                100), ct).ConfigureAwait(false);

            return manufacturerId;
        }, cancellationToken);
    }

    /// <summary>
    /// Only rows with is_deleted = 0 count, so the name of a soft-deleted manufacturer can be
    /// reused. Any returned row makes the result non-null.
    /// </summary>
    private static async Task<bool> NameIsTakenAsync(SqliteConnection connection, string nameAr, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = "SELECT 1 FROM manufacturers WHERE name_ar = @nameAr AND is_deleted = 0;";
        command.Parameters.Add(new SqliteParameter("@nameAr", nameAr));
        var result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result is not null;
    }

    private static SqliteParameter Blob(string name, Guid id) => new(name, SqliteType.Blob)
    {
        Value = GuidBigEndian.ToBytes(id),
    };
}

using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sequences;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Purchasing;

/// <summary>A supplier to create.</summary>
/// <param name="NameAr">The supplier's name.</param>
/// <param name="Phone">The supplier's phone number.</param>
/// <param name="ContactPerson">Who answers the phone there.</param>
/// <param name="Address">The supplier's address.</param>
/// <param name="PaymentTermsDays">The number of days their invoices run; zero for a cash-only house.</param>
/// <param name="OpeningBalanceMilli">The balance carried over when the supplier is created.</param>
/// <param name="Notes">Free notes about the supplier.</param>
public sealed record NewSupplier(
    string NameAr,
    string Phone = "",
    string ContactPerson = "",
    string Address = "",
    int PaymentTermsDays = 0,
    long OpeningBalanceMilli = 0,
    string Notes = "");

/// <summary>Creates suppliers.</summary>
/// <remarks>Creating a supplier writes its <c>master</c> outbox line and an audit entry
/// in the same write as the row itself.
/// <para>Writing takes the main database's write gate.</para></remarks>
public sealed class SupplierStore
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    /// <summary>Binds the supplier repository to the main database's write gate and clock.</summary>
    public SupplierStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>Creates a supplier under the next supplier code and queues it for sync.</summary>
    /// <param name="supplier">The supplier to create.</param>
    /// <param name="appUserId">The user recorded as creating it.</param>
    /// <param name="cancellationToken">Cancels the write.</param>
    /// <returns>The supplier as it now reads.</returns>
    /// <exception cref="ArgumentException"><c>supplier.NameAr</c> is empty, or
    /// <c>supplier.PaymentTermsDays</c> is negative.</exception>
    public Task<SupplierListing> CreateAsync(
        NewSupplier supplier,
        Guid appUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(supplier);
        // Whitespace-only names are rejected too, since the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(supplier.NameAr))
        {
            throw new ArgumentException("A supplier must have an Arabic name.", nameof(supplier));
        }

        // Zero is allowed and means cash only.
        if (supplier.PaymentTermsDays < 0)
        {
            throw new ArgumentException(
                "Payment terms are a number of days and are never negative.",
                nameof(supplier));
        }

        // Ids and the timestamp are fixed before entering the gate, so the row, outbox line and
        // audit entry all share one supplier id and one instant.
        var supplierId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // The intent lists every table this write touches: the supplier row, the code sequence,
        // the outbox and its sync gate, and the audit log with its chain.
        return _gate.ExecuteAsync(
            WriteIntent.On(
                "suppliers",
                "number_sequences",
                "outbox_messages",
                "sync_gate",
                "audit_log",
                "audit_chain"),
            (connection, ct) => CreateCoreAsync(
                connection, supplier, supplierId, appUserId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    /// <summary>
    /// All writes here run on the one connection the write gate hands over, so the supplier row,
    /// its code allocation, the outbox line and the audit entry commit or fail together.
    /// </summary>
    private static async Task<SupplierListing> CreateCoreAsync(
        SqliteConnection connection,
        NewSupplier supplier,
        Guid supplierId,
        Guid appUserId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        var (deviceId, tenantId, _, branchId, deviceCode) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // The calendar is pinned to the instant already stamped on the row, so the audit entry's
        // business date cannot fall on a different day from created_at_utc even if the write
        // crosses the day cutoff.
        var calendar = new BusinessCalendar(
            new FixedInstantClock(nowUtcMs), settings.TimeZoneId, settings.DayCutoffMinutes);
        var businessDate = calendar.BusinessDate();
        var outbox = new OutboxContext(deviceId, deviceCode, tenantId, branchId, txnId, nowUtcMs, appUserId);

        // The code is allocated inside the same write as the insert, and the allocator is told the
        // suppliers table and supplier_code column it fills.
        var code = await NumberSequenceAllocator.NextFreeFormattedAsync(
                connection, NumberSequences.SupplierCode,
                "suppliers", "supplier_code",
                nowUtcMs, ct)
            .ConfigureAwait(false);

        var command = WriteGate.CreateCommand(connection);
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = """
                INSERT INTO suppliers
                    (id, supplier_code, name_ar, contact_person, phone, address,
                     payment_terms_days, opening_balance_amount, is_active, notes,
                     created_at_utc, created_by_user_id, updated_at_utc, updated_by_user_id,
                     updated_by_device_id)
                VALUES
                    (@id, @code, @nameAr, @contact, @phone, @address,
                     @terms, @opening, 1, @notes,
                     @now, @user, @now, @user, @device);
                """;
            command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob)
                { Value = GuidBigEndian.ToBytes(supplierId) });
            command.Parameters.Add(new SqliteParameter("@code", code));
            // The name is trimmed here, in the payload and in the returned listing alike, so all
            // three carry the same text.
            command.Parameters.Add(new SqliteParameter("@nameAr", supplier.NameAr.Trim()));
            command.Parameters.Add(new SqliteParameter("@contact", supplier.ContactPerson));
            command.Parameters.Add(new SqliteParameter("@phone", supplier.Phone));
            command.Parameters.Add(new SqliteParameter("@address", supplier.Address));
            command.Parameters.Add(new SqliteParameter("@terms", supplier.PaymentTermsDays));
            command.Parameters.Add(new SqliteParameter("@opening", supplier.OpeningBalanceMilli));
            command.Parameters.Add(new SqliteParameter("@notes", supplier.Notes));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            command.Parameters.Add(new SqliteParameter("@user", SqliteType.Blob)
                { Value = GuidBigEndian.ToBytes(appUserId) });
            command.Parameters.Add(new SqliteParameter("@device", SqliteType.Blob)
                { Value = GuidBigEndian.ToBytes(deviceId) });
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // The new supplier is queued on the master stream.
        var payload = new CanonicalJsonBuilder()
            .AddId("supplier_id", supplierId)
            .Add("supplier_code", code)
            .Add("name_ar", supplier.NameAr.Trim())
            .Add("contact_person", supplier.ContactPerson)
            .Add("phone", supplier.Phone)
            .Add("address", supplier.Address)
            .Add("payment_terms_days", (long)supplier.PaymentTermsDays)
            .Add("opening_balance_amount", supplier.OpeningBalanceMilli)
            .Add("is_active", true)
            .Add("notes", supplier.Notes)
            .Build();
        // The supplier id doubles as the message id, so one supplier yields exactly one insert
        // message; it depends on no earlier message.
        await OutboxWriter.AppendAsync(connection, outbox, new OutboxRow(
            Id: supplierId,
            EntityType: "Supplier",
            EntityId: supplierId,
            Operation: OutboxOperation.Insert,
            LedgerClass: "master",
            ParentType: "Supplier",
            ParentId: supplierId,
            PayloadJson: payload,
            DependsOn: Array.Empty<Guid>(),
            Priority: 100), ct).ConfigureAwait(false);

        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
            Id: SaleContextReader.DerivedId(supplierId, nowUtcMs, "supplier-audit"),
            OccurredAtUnixMs: nowUtcMs,
            BusinessDate: businessDate,
            AppUserId: appUserId,
            DeviceId: deviceId,
            Action: "StockAdjusted",
            Severity: "Info",
            EntityType: "supplier",
            EntityId: supplierId,
            BeforeJson: string.Empty,
            AfterJson: payload,
            AmountImpactMinor: supplier.OpeningBalanceMilli != 0 ? supplier.OpeningBalanceMilli : null,
            Note: FormattableString.Invariant($"Supplier created: {code}.")),
            ct).ConfigureAwait(false);

        return new SupplierListing(supplierId, code, supplier.NameAr.Trim());
    }

    /// <summary>A clock frozen at UTC milliseconds, so one write's business date
    /// comes from the same instant as the row it stamps.</summary>
    private sealed class FixedInstantClock(long ms) : IClock
    {
        public long UnixMillisecondsUtc() => ms;
    }
}

/*
 * Reads and adds expense categories in the main database. ListAsync runs on a read connection from
 * IMainDbConnectionSource, while CreateAsync validates and trims the name, fixes the id,
 * transaction id and clock instant, then hands CreateCoreAsync to the write gate. CreateCoreAsync
 * reads tenant and device context, rejects a name already held by a non-deleted row, picks the
 * next sort order, and then writes the category row, an outbox row and an audit entry in that
 * order. A name clash throws DuplicateExpenseCategoryException before any insert, so nothing is
 * written for it.
 */
namespace AlsaNor.Data.Sales;

using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sync;

/// <summary>
/// The admin list of expense categories (لائحة تصنيفات المصروفات) and adding
/// a new category.
/// </summary>
public sealed class ExpenseCategoryStore
{
    /// <summary>
    /// Entity type on the create audit entry, whose entity id is the new category id.
    /// </summary>
    public const string EntityType = "expense_category";

    private readonly IMainDbWriteGate _gate;
    /// <summary>
    /// Used only by ListAsync, which reads outside the write gate; all writes go through _gate.
    /// </summary>
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public ExpenseCategoryStore(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// The admin list: non-deleted categories ordered by sort order then name.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseCategoryListing>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        var rows = new List<ExpenseCategoryListing>();
        await using var connection = _connections.OpenRead();
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT id, name_ar, sort_order
              FROM expense_categories
             WHERE is_deleted = 0
             ORDER BY sort_order, name_ar;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column 0 holds the id as a blob, turned back into a Guid with
            // GuidBigEndian.FromBytes, the reverse of the ToBytes form used on insert; sort_order
            // is read as a 32-bit int.
            rows.Add(new ExpenseCategoryListing(
                Id: GuidBigEndian.FromBytes((byte[])reader[0]),
                NameAr: reader.GetString(1),
                SortOrder: reader.GetInt32(2)));
        }

        return rows;
    }

    /// <summary>
    /// Adds a category: a fresh id, the next sort order after the last, one row
    /// in <c>expense_categories</c>, one outbox row (a peer must learn the
    /// category its expenses point at), one Info audit entry.
    /// </summary>
    /// <exception cref="DuplicateExpenseCategoryException">A non-deleted
    /// category already has the name.</exception>
    public Task<Guid> CreateAsync(string nameAr, Guid appUserId, CancellationToken cancellationToken = default)
    {
        // Validation and trimming happen before the gate call, so a null, empty or whitespace-only
        // name throws ArgumentException without touching the database; a name of "  Rent " is
        // checked and stored as "Rent".
        ArgumentException.ThrowIfNullOrWhiteSpace(nameAr);
        var trimmed = nameAr.Trim();
        // Each create gets a fresh id, never an upsert over a removed one.
        var categoryId = AlsaNor.Core.Ids.Ids.NewId();
        // Id, transaction id and instant are drawn once, outside the callback, so the row, the
        // outbox entry and the audit entry share them.
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("expense_categories", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            (connection, ct) => CreateCoreAsync(
                connection, trimmed, categoryId, appUserId, txnId, nowUtcMs, ct),
            cancellationToken);
    }

    private static async Task<Guid> CreateCoreAsync(
        SqliteConnection connection,
        string nameAr,
        Guid categoryId,
        Guid appUserId,
        Guid txnId,
        long nowUtcMs,
        CancellationToken ct)
    {
        var settings = await SaleContextReader.ReadTenantAsync(connection, ct).ConfigureAwait(false);
        var (deviceId, branchId, _, dbInstanceId, deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        // business_date is the clock reading converted with the day cutoff
        // (never the raw UTC timestamp).
        var businessDate = new BusinessCalendar(
                new FixedInstantExpenseClock(nowUtcMs),
                settings.TimeZoneId,
                settings.DayCutoffMinutes)
            .BusinessDate();

        // The duplicate check runs inside the same gate callback as the insert and only against
        // non-deleted rows, so the name of a deleted category can be used again under a new id.
        if (await NameIsTakenAsync(connection, nameAr, ct).ConfigureAwait(false))
        {
            throw new DuplicateExpenseCategoryException(nameAr);
        }

        var sortOrder = await NextSortOrderAsync(connection, ct).ConfigureAwait(false);

        await using var command = WriteGate.CreateCommand(connection);
        // The created and updated columns start equal, both set to the one instant and the acting
        // user; is_deleted starts at 0, the value that ListAsync, NameIsTakenAsync and
        // NextSortOrderAsync filter on.
        command.CommandText = """
            INSERT INTO expense_categories
                (id, name_ar, sort_order, created_at_utc, created_by_user_id,
                 updated_at_utc, updated_by_user_id, is_deleted)
            VALUES
                (@id, @nameAr, @sortOrder, @now, @user, @now, @user, 0);
            """;
        command.Parameters.Add(new SqliteParameter("@id", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(categoryId),
        });
        command.Parameters.Add(new SqliteParameter("@nameAr", nameAr));
        command.Parameters.Add(new SqliteParameter("@sortOrder", sortOrder));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(new SqliteParameter("@user", SqliteType.Blob)
        {
            Value = GuidBigEndian.ToBytes(appUserId),
        });
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // One payload serves as both the outbox body and the audit entry's AfterJson, so the two
        // records describe the same state.
        var payload = new CanonicalJsonBuilder()
            .AddId("expense_category_id", categoryId)
            .Add("name_ar", nameAr)
            .Add("sort_order", sortOrder)
            .Add("is_deleted", false)
            .Build();

        var context = new OutboxContext(deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, appUserId);
        // Both the entity fields and the parent fields name the category itself, under the
        // "master" group; the trailing arguments follow OutboxRow's constructor order.
        await OutboxWriter.AppendAsync(connection, context, new OutboxRow(
            categoryId,
            "ExpenseCategory",
            categoryId,
            OutboxOperation.Insert,
            "master",
            "ExpenseCategory",
            categoryId,
            payload,
            [],
            100), ct).ConfigureAwait(false);

        // The audit id is derived from the category id, the instant and a fixed label rather than
        // drawn fresh, and the note is formatted with the invariant culture.
        await AuditLogWriter.AppendAsync(connection, new AuditEntry(
            Id: SaleContextReader.DerivedId(categoryId, nowUtcMs, "expense-category-audit"),
            OccurredAtUnixMs: nowUtcMs,
            BusinessDate: businessDate,
            AppUserId: appUserId,
            DeviceId: deviceId,
            Action: nameof(AuditAction.SettingChanged),
            Severity: nameof(AuditSeverity.Info),
            EntityType: EntityType,
            EntityId: categoryId,
            BeforeJson: string.Empty,
            AfterJson: payload,
            AmountImpactMinor: null,
            Note: FormattableString.Invariant($"Expense category created: {nameAr}.")), ct).ConfigureAwait(false);

        return categoryId;
    }

    /// <summary>
    /// Exact comparison of the trimmed name against non-deleted rows; any returned row means the
    /// name is taken, and an empty result gives null, meaning it is free.
    /// </summary>
    private static async Task<bool> NameIsTakenAsync(
        SqliteConnection connection,
        string nameAr,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT 1 FROM expense_categories WHERE name_ar = @nameAr AND is_deleted = 0;
            """;
        command.Parameters.Add(new SqliteParameter("@nameAr", nameAr));
        var result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result is not null;
    }

    /// <summary>
    /// Takes MAX over non-deleted rows plus one: with sort orders 1, 4 and 7 the result is 8, and
    /// with no non-deleted rows COALESCE yields 0 + 1 = 1. The scalar is expected as a long; any
    /// other type falls back to 1.
    /// </summary>
    private static async Task<long> NextSortOrderAsync(
        SqliteConnection connection,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT COALESCE(MAX(sort_order), 0) + 1 FROM expense_categories WHERE is_deleted = 0;
            """;
        var maxPlusOne = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return maxPlusOne is long value ? value : 1;
    }
}

/// <summary>
/// Thrown by <see cref="ExpenseCategoryStore.CreateAsync"/> when a non-deleted
/// category already has the name, instead of inserting a duplicate row.
/// <see cref="NameAr"/> lets the caller show the message without parsing.
/// </summary>
public sealed class DuplicateExpenseCategoryException : Exception
{
    /// <summary>
    /// The only constructor that records NameAr; the other two leave it empty. Its message is
    /// formatted with the invariant culture.
    /// </summary>
    public DuplicateExpenseCategoryException(string nameAr)
        : base(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "An expense category named '{0}' already exists.",
            nameAr))
    {
        NameAr = nameAr;
    }

    public DuplicateExpenseCategoryException()
        : base("An expense category with that name already exists.")
    {
        NameAr = string.Empty;
    }

    public DuplicateExpenseCategoryException(string message, Exception innerException)
        : base(message, innerException)
    {
        NameAr = string.Empty;
    }

    /// <summary>
    /// The category name that was taken.
    /// </summary>
    public string NameAr { get; }
}

/// <summary>
/// A clock fixed at one instant, so the business date derives from the
/// store's injected clock reading.
/// </summary>
internal sealed class FixedInstantExpenseClock : IClock
{
    /// <summary>
    /// Holds the instant read in CreateAsync, so BusinessCalendar computes the business date from
    /// the same timestamp stored in the row rather than from a later clock read.
    /// </summary>
    private long ms;

    public FixedInstantExpenseClock(long ms)
    {
        this.ms = ms;
    }

    public long UnixMillisecondsUtc() => ms;
}

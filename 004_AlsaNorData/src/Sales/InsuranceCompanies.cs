/*
 * Lists insurance companies with their live-customer counts, and registers them or switches them
 * active or inactive in the main database. The reader runs one grouped query on a read connection
 * and maps each row to an InsurerRow. The store sends each change through the write gate. The
 * gate's callback first checks that the acting user holds ManageInsurance, then checks the name on
 * create, then writes. Ids are stored as big-endian byte blobs through GuidBigEndian, both when
 * written and when read back.
 */
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Sales;

/// <summary>One row of the insurer register screen: a company and how many of its customers
/// are not deleted.</summary>
public sealed record InsurerRow(
    Guid CompanyId, string NameAr, string NameEn, string Contact,
    long ClaimTermsDays, bool IsActive, int CustomerCount);

/// <summary>The Arabic name is the insurer's identity and is unique among live companies.</summary>
public sealed class DuplicateInsurerException(string nameAr) : Exception(nameAr)
{
    public string NameAr { get; } = nameAr;
}

/// <summary>
/// Reads the insurer register. The customer count covers every customer of the company that
/// is not deleted.
/// </summary>
public sealed class InsuranceCompanyReader
{
    // No active filter on the company: a retired company is still listed, after the active ones.
    internal const string RegisterSql =
        """
        SELECT c.id, c.name_ar, c.name_en, c.contact, c.claim_terms_days, c.is_active,
               COUNT(k.id)
          FROM insurance_companies c
          LEFT JOIN customers k
                 ON k.insurance_company_id = c.id AND k.is_deleted = 0
         WHERE c.is_deleted = 0
         GROUP BY c.id, c.name_ar, c.name_en, c.contact, c.claim_terms_days, c.is_active
         ORDER BY c.is_active DESC, c.name_ar;
        """;

    private readonly IMainDbConnectionSource _connections;

    public InsuranceCompanyReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<IReadOnlyList<InsurerRow>> ReadAsync(CancellationToken cancellationToken = default)
    {
        var rows = new List<InsurerRow>();

        await using var connection = _connections.OpenRead();
        await using var command = connection.CreateCommand();
        command.CommandText = RegisterSql;

        // The column indexes below must follow the SELECT order in RegisterSql; reordering the
        // query without updating them misreads fields.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // is_active is stored as an integer and only 1 counts as active. COUNT(k.id) counts
            // only joined customers, so a company with none gets 0, not 1.
            rows.Add(new InsurerRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5) == 1,
                reader.GetInt32(6)));
        }

        return rows;
    }
}

/// <summary>
/// Writes the insurer register: register a payer and switch it active or inactive. The Arabic
/// name is unique among live companies - it is how a cashier recognises a payer on the customer
/// screen - so two payers never share one.
///
/// <para>Retiring is never a delete: it only clears the active flag.</para>
/// </summary>
public sealed class InsuranceCompanyStore
{
    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public InsuranceCompanyStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    public Task<Guid> CreateAsync(
        string nameAr, string nameEn, string contact, long claimTermsDays,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        // nameAr must contain non-whitespace text, but nameEn and contact only have to be
        // non-null, so empty strings are accepted for them.
        ArgumentException.ThrowIfNullOrWhiteSpace(nameAr);
        ArgumentNullException.ThrowIfNull(nameEn);
        ArgumentNullException.ThrowIfNull(contact);
        // Zero days is allowed; only negative terms are rejected.
        if (claimTermsDays < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(claimTermsDays), claimTermsDays, "Claim terms are a number of days and cannot be negative.");
        }

        // The id and timestamp are made before the gate runs, so the id returned matches the
        // inserted row. The time is the moment of the call, not the moment the callback runs.
        var companyId = Ids.NewId();
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        // The trimmed name is used for both the duplicate check and the insert, so " X " and "X"
        // collide.
        var trimmed = nameAr.Trim();

        // ExecuteAsync hands the callback a connection and token. The WriteIntent names
        // insurance_companies as the only table written.
        return ((ISqliteWriteGate)_gate).ExecuteAsync(
            WriteIntent.On(new[] { "insurance_companies" }),
            async (connection, ct) =>
            {
                // The permission check runs before anything else, so a user without
                // ManageInsurance never reaches the duplicate check or the insert.
                await ActorAuthority
                    .RequireAsync(connection, actingAppUserId, PosPermission.ManageInsurance, ct)
                    .ConfigureAwait(false);

                // The check and the insert run in the same callback on the same connection.
                if (await NameIsTakenAsync(connection, trimmed, ct).ConfigureAwait(false))
                {
                    throw new DuplicateInsurerException(trimmed);
                }

                await using var command = WriteGate.CreateCommand(connection);
                // New rows always start active. The created and updated columns get the same time
                // and user.
                command.CommandText =
                    """
                    INSERT INTO insurance_companies
                        (id, name_ar, name_en, contact, claim_terms_days, is_active,
                         created_at_utc, created_by_user_id, updated_at_utc, updated_by_user_id)
                    VALUES
                        (@id, @nameAr, @nameEn, @contact, @terms, 1, @now, @by, @now, @by);
                    """;
                command.Parameters.Add(Blob("@id", companyId));
                command.Parameters.Add(new SqliteParameter("@nameAr", trimmed));
                command.Parameters.Add(new SqliteParameter("@nameEn", nameEn.Trim()));
                command.Parameters.Add(new SqliteParameter("@contact", contact.Trim()));
                command.Parameters.Add(new SqliteParameter("@terms", claimTermsDays));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                command.Parameters.Add(Blob("@by", actingAppUserId));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                return companyId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Switches a live payer active or inactive. Returns false when no live payer has the id.
    /// </summary>
    public Task<bool> SetActiveAsync(
        Guid companyId, bool active, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        return ((ISqliteWriteGate)_gate).ExecuteAsync(
            WriteIntent.On(new[] { "insurance_companies" }),
            async (connection, ct) =>
            {
                await ActorAuthority
                    .RequireAsync(connection, actingAppUserId, PosPermission.ManageInsurance, ct)
                    .ConfigureAwait(false);

                // row_version is raised on every successful switch, including one that sets the
                // flag to the value it already had.
                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText =
                    """
                    UPDATE insurance_companies
                       SET is_active = @active, updated_at_utc = @now, updated_by_user_id = @by,
                           row_version = row_version + 1
                     WHERE id = @id AND is_deleted = 0;
                    """;
                command.Parameters.Add(Blob("@id", companyId));
                // The flag is written as 1 or 0, matching the reader's "== 1" test.
                command.Parameters.Add(new SqliteParameter("@active", active ? 1 : 0));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                command.Parameters.Add(Blob("@by", actingAppUserId));

                // The WHERE clause matches only a live row with this id, so an unknown or deleted
                // id changes 0 rows and returns false.
                var changed = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return changed == 1;
            },
            cancellationToken);
    }

    private static async Task<bool> NameIsTakenAsync(
        SqliteConnection connection, string nameAr, CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        // SELECT 1 yields null from ExecuteScalarAsync when no row matches, so any non-null result
        // means the name is taken. Deleted companies are excluded, so their names can be reused.
        command.CommandText =
            "SELECT 1 FROM insurance_companies WHERE name_ar = @nameAr AND is_deleted = 0;";
        command.Parameters.Add(new SqliteParameter("@nameAr", nameAr));

        var found = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return found is not null;
    }

    /// <summary>
    /// Encodes the Guid with GuidBigEndian.ToBytes, the counterpart of the FromBytes call the
    /// reader uses on stored ids.
    /// </summary>
    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}

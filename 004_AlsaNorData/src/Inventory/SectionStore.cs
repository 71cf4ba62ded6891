using System.Data.Common;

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
/// The one path that writes the <c>sections</c> register — migration 036 — and
/// therefore the one path allowed to stop a branch's shelves being free text.
///
/// This is the <b>DEC-013 producer</b> that 036's header criticises: a
/// to-be-HLC <c>Section</c> master row plus an ordinary <c>outbox_messages</c>
/// row, with no separate replication channel. The push worker
/// (<c>AdminChangePublisher</c>) ships it on the ordinary pull-and-push cycle,
/// so a section invented on one workstation converges on every other one
/// without anyone running the tool a second time.
///
/// <para>Deliberately separate from <c>ItemBatch.LocationCode</c>: that column
/// predates this and is sync-replicated ledger evidence, and editing it would
/// have meant emitting an outbox row for every batch a relabel touched. See
/// migration 036's header for the full argument.</para>
/// </summary>
public sealed class SectionStore
{
    /// <summary>migration 036's <c>sections.kind</c> CHECK, duplicated because an
    /// unmatched kind is refused here rather than as a raw constraint error.</summary>
    public static readonly string[] Kinds = ["Shelf", "Fridge", "Controlled", "Quarantine"];

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    public SectionStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);

        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// Fold and validate a section code — STEP 221.
    ///
    /// Every code — <c>"medical intern"</c>, <c>"Medical Intern"</c>,
    /// <c>"MEDICAL  INTERN"</c> — is the same shelf. Folding on write, rather
    /// than in every reader, is the whole defence: a reader that forgot to fold
    /// would see the estate as two shelves. Upper-cased and whitespace
    /// collapsed, never transliterated and never a reshape of the operator's
    /// own characters, so the code stays the operator's words exactly,
    /// including Arabic, up to case and spacing.
    /// </summary>
    public static string Fold(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return string.Join(' ', code.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToUpperInvariant();
    }

    /// <summary>
    /// Creates a register row, emitting its to-be-HLC <c>Section</c> outbox row
    /// in the same transaction.
    ///
    /// The <c>sections_branch_code_unique</c> index is the authority on
    /// "already exists" — but only among not-deleted rows, so a code whose
    /// shelf has been retired can be introduced again. That is checked against
    /// the collation folded on write, which is the whole point of folding.
    /// </summary>
    public Task<Guid> CreateAsync(
        string code,
        string nameAr,
        string kind,
        string notes,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentNullException.ThrowIfNull(nameAr);
        ArgumentNullException.ThrowIfNull(notes);

        // Validation runs on the folded code, because a code such as spaces only passes the
        // whitespace check only if it had visible characters, yet folding could still leave
        // nothing.
        var folded = Fold(code);
        if (folded.Length == 0)
        {
            throw new ArgumentException("A section code cannot be only whitespace.", nameof(code));
        }

        // Kind is compared case-sensitively against Kinds, so "shelf" is refused even though
        // "Shelf" is accepted.
        if (Array.IndexOf(Kinds, kind) < 0)
        {
            throw new ArgumentException(
                $"'{kind}' is not one of migration 036's four kinds.", nameof(kind));
        }

        var sectionId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        // The write intent names sections, outbox_messages and sync_gate because the insert and
        // its outbox row must commit or fail together.
        return _gate.ExecuteAsync(
            WriteIntent.On("sections", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                // Permission is checked inside the gated transaction, so a user whose permission
                // is removed between call and execution is still refused.
                await ActorAuthority.RequireAsync(
                    connection, actingAppUserId, PosPermission.ManageSections, ct).ConfigureAwait(false);

                var (deviceId, branchId, _, dbInstanceId, deviceWireId) =
                    await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

                // The duplicate check and the insert run in the same gated transaction, so two
                // creates of the same folded code cannot both pass the check.
                if (await CodeIsTakenAsync(connection, branchId, folded, ct).ConfigureAwait(false))
                {
                    throw new DuplicateSectionException(folded);
                }

                // Appended at the tail, in steps of ten, so the picker follows
                // the order shelves are usually walked in without the operator
                // having to number anything. An operator who cares reorders.
                var sortOrder = await NextSortOrderAsync(connection, branchId, ct).ConfigureAwait(false);

                await using (var command = WriteGate.CreateCommand(connection))
                {
                    command.CommandText = """
                        INSERT INTO sections
                            (id, branch_id, code, name_ar, kind, sort_order, notes,
                             created_at_utc, updated_at_utc)
                        VALUES
                            (@id, @branch, @code, @nameAr, @kind, @sortOrder, @notes, @now, @now);
                        """;
                    command.Parameters.Add(Blob("@id", sectionId));
                    command.Parameters.Add(Blob("@branch", branchId));
                    command.Parameters.Add(new SqliteParameter("@code", folded));
                    command.Parameters.Add(new SqliteParameter("@nameAr", nameAr.Trim()));
                    command.Parameters.Add(new SqliteParameter("@kind", kind));
                    command.Parameters.Add(new SqliteParameter("@sortOrder", sortOrder));
                    command.Parameters.Add(new SqliteParameter("@notes", notes.Trim()));
                    command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // The outbox payload carries the same folded code and trimmed name that were
                // inserted, so other workstations converge on identical values.
                var canonicalJson = new CanonicalJsonBuilder()
                    .AddId("section_id", sectionId)
                    .AddId("branch_id", branchId)
                    .Add("code", folded)
                    .Add("name_ar", nameAr.Trim())
                    .Add("kind", kind)
                    .Add("sort_order", sortOrder)
                    .Add("is_deleted", false)
                    .Build();

                var context = new OutboxContext(
                    deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, actingAppUserId);

                await OutboxWriter.AppendAsync(
                    connection,
                    context,
                    new OutboxRow(
                        sectionId,
                        "Section",
                        sectionId,
                        OutboxOperation.Insert,
                        "master",
                        "Section",
                        sectionId,
                        canonicalJson,
                        [],
                        100),
                    ct).ConfigureAwait(false);

                // The new id is returned only after the outbox row is appended; a failure in
                // either step rolls back both.
                return sectionId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Updates a register row. A rename does <b>not</b> relabel batches: the
    /// shelf a batch is on is the <i>code</i>, which never changes, so the
    /// ledger is untouched and no outbox row is owed for the batches. An operator
    /// correcting Arabic with a typo is changing this label, not which shelf a
    /// box is standing on.
    /// </summary>
    public Task RenameAsync(
        Guid sectionId,
        string nameAr,
        string kind,
        long sortOrder,
        string notes,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nameAr);
        ArgumentNullException.ThrowIfNull(notes);
        if (Array.IndexOf(Kinds, kind) < 0)
        {
            throw new ArgumentException(
                $"'{kind}' is not one of migration 036's four kinds.", nameof(kind));
        }

        var nowUtcMs = _clock.UnixMillisecondsUtc();
        var messageId = Ids.NewId();
        var txnId = TxnId.New();

        // The changed row is shipped like CreateAsync's, so renames, kind changes and reorders
        // reach the other workstations too.
        return _gate.ExecuteAsync(
            WriteIntent.On("sections", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                    connection, actingAppUserId, PosPermission.ManageSections, ct).ConfigureAwait(false);

                // Code is never updated here, which is what keeps every batch's location_code
                // pointing at the same section.
                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText = """
                    UPDATE sections
                       SET name_ar = @nameAr, kind = @kind, sort_order = @sortOrder,
                           notes = @notes, updated_at_utc = @now,
                           row_version = row_version + 1
                     WHERE id = @id AND is_deleted = 0;
                    """;
                command.Parameters.Add(Blob("@id", sectionId));
                command.Parameters.Add(new SqliteParameter("@nameAr", nameAr.Trim()));
                command.Parameters.Add(new SqliteParameter("@kind", kind));
                command.Parameters.Add(new SqliteParameter("@sortOrder", sortOrder));
                command.Parameters.Add(new SqliteParameter("@notes", notes.Trim()));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                // A missing or already retired id updates nothing and ships nothing, and that
                // outcome is not reported to the caller.
                if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1)
                {
                    await AppendUpdateAsync(connection, sectionId, messageId, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                }

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Retires a register row. It changes nothing on any batch: a batch that
    /// pointed at this shelf still points at it, and <see cref="SectionRegisterReader"/>
    /// surfaces the code as an unregistered location until it is registered
    /// again — which is honest, since it then <i>is</i> one of those shelves.
    /// </summary>
    public Task<bool> RetireAsync(
        Guid sectionId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var nowUtcMs = _clock.UnixMillisecondsUtc();
        var messageId = Ids.NewId();
        var txnId = TxnId.New();

        // The retired row is shipped like CreateAsync's, so other workstations retire it too.
        return _gate.ExecuteAsync(
            WriteIntent.On("sections", "outbox_messages", "sync_gate"),
            async (connection, ct) =>
            {
                await ActorAuthority.RequireAsync(
                    connection, actingAppUserId, PosPermission.ManageSections, ct).ConfigureAwait(false);

                await using var command = WriteGate.CreateCommand(connection);
                command.CommandText = """
                    UPDATE sections
                       SET is_deleted = 1, deleted_at_utc = @now, updated_at_utc = @now,
                           row_version = row_version + 1
                     WHERE id = @id AND is_deleted = 0;
                    """;
                command.Parameters.Add(Blob("@id", sectionId));
                command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                var changed = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                if (changed == 1)
                {
                    await AppendUpdateAsync(connection, sectionId, messageId, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                }

                // False means the id was unknown or already retired; exactly one row changes on
                // success.
                return changed == 1;
            },
            cancellationToken);
    }

    // The row as it now stands, in CreateAsync's payload shape, as an Update in the same transaction.
    private static async Task AppendUpdateAsync(
        SqliteConnection connection,
        Guid sectionId,
        Guid messageId,
        Guid txnId,
        long nowUtcMs,
        Guid actingAppUserId,
        CancellationToken ct)
    {
        var (deviceId, branchId, _, dbInstanceId, deviceWireId) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);
        var canonicalJson = new CanonicalJsonBuilder().AddId("section_id", sectionId);
        await using (var command = WriteGate.CreateCommand(connection))
        {
            command.CommandText = """
                SELECT branch_id, code, name_ar, kind, sort_order, is_deleted FROM sections WHERE id = @id;
                """;
            command.Parameters.Add(Blob("@id", sectionId));
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            await reader.ReadAsync(ct).ConfigureAwait(false);
            canonicalJson
                .AddId("branch_id", GuidBigEndian.FromBytes((byte[])reader[0]))
                .Add("code", reader.GetString(1))
                .Add("name_ar", reader.GetString(2))
                .Add("kind", reader.GetString(3))
                .Add("sort_order", reader.GetInt64(4))
                .Add("is_deleted", reader.GetInt64(5) != 0);
        }

        var context = new OutboxContext(
            deviceId, deviceWireId, branchId, dbInstanceId, txnId, nowUtcMs, actingAppUserId);
        await OutboxWriter.AppendAsync(
            connection,
            context,
            new OutboxRow(
                messageId, "Section", sectionId, OutboxOperation.Update, "master", "Section", sectionId,
                canonicalJson.Build(), [], 100),
            ct).ConfigureAwait(false);
    }

    private static async Task<bool> CodeIsTakenAsync(
        SqliteConnection connection,
        Guid branchId,
        string code,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT 1 FROM sections WHERE branch_id = @branch AND code = @code AND is_deleted = 0;
            """;
        command.Parameters.Add(Blob("@branch", branchId));
        command.Parameters.Add(new SqliteParameter("@code", code));
        var found = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Only not-deleted rows count, so a retired section's code can be reused by a new section.
        return found is not null;
    }

    private static async Task<long> NextSortOrderAsync(
        SqliteConnection connection,
        Guid branchId,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
            SELECT COALESCE(MAX(sort_order), 0) + 10 FROM sections WHERE branch_id = @branch;
            """;
        command.Parameters.Add(Blob("@branch", branchId));
        var raw = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // The null branch is a guard only; COALESCE already makes the query return 10 for a branch
        // with no sections.
        return raw is null or DBNull ? 10 : Convert.ToInt64(raw, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}

/// <summary>Thrown when a section code — even in different case or spacing —
/// is already in use on a not-deleted section.</summary>
public sealed class DuplicateSectionException(string code)
    : Exception($"Section '{code}' already exists")
{
    public string Code { get; } = code;
}

using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Security;
using AlsaNor.Core.Time;
using AlsaNor.Data.Identity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Prescriptions;

/// <summary>
/// The doctor's private shorthand: a short code that means one thing in this
/// branch and may mean another in the next (<c>004</c>, <c>024 §3</c>).
/// Writing side, slice 08.
///
/// <para>
/// <b>Uniqueness is per branch</b>, and it is checked here before the insert:
/// an application-level check gives a message with the code in it, which a
/// bare <c>UNIQUE</c> violation does not.
/// </para>
///
/// <para>
/// <b>A shorthand points at an item; it is not a barcode.</b> It may carry a
/// suggested quantity, so <c>qtyBase</c> is never treated as a quantity
/// anybody chose.
/// </para>
/// </summary>
public sealed class ShorthandStore
{
    /// <summary>
    /// Longest a code may be, in its <see cref="Fold"/> form.
    /// </summary>
    public const int MaxCodeLength = 16;

    private readonly IMainDbWriteGate _gate;
    private readonly IClock _clock;

    /// <exception cref="ArgumentNullException"><paramref name="gate"/> or <paramref name="clock"/> is <see langword="null"/>.</exception>
    public ShorthandStore(IMainDbWriteGate gate, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _clock = clock;
    }

    /// <summary>
    /// The comparison form of a code: runs of spaces collapsed, entries
    /// trimmed, and the case <b>kept</b>. <c>TAs</c> and <c>TAS</c> are
    /// different codes.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="code"/> is <see langword="null"/>.</exception>
    public static string Fold(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return string.Join(' ', code.Split(' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Creates one shorthand for this branch, for a doctor this installation
    /// signed in.
    /// </summary>
    /// <param name="code">
    /// The code. Compared and stored in its <see cref="Fold"/> form.
    /// </param>
    /// <param name="expansionAr">
    /// What it stands for, in Arabic. Must not be blank.
    /// </param>
    /// <param name="itemId">The item, if known — shorthands may be item-less.</param>
    /// <param name="qtyBase">
    /// A suggested quantity in base units, or <c>null</c>.
    /// </param>
    /// <param name="notes">Free text; must not be <c>null</c> — store <c>""</c> for none.</param>
    /// <param name="actingAppUserId">
    /// The user who acts — the one signed in at this till. Without
    /// <see cref="PosPermission.WritePrescription"/>,
    /// <see cref="ActorAuthority"/> refuses.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="code"/> or <paramref name="expansionAr"/> is empty; <paramref name="code"/> is too long, or folds to nothing.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="qtyBase"/> is zero or negative.</exception>
    /// <exception cref="DuplicateShorthandException">This branch already has a live shorthand that folds to the same key.</exception>
    public Task<Guid> CreateAsync(
        string code,
        string expansionAr,
        Guid? itemId,
        long? qtyBase,
        string notes,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is entered, so a bad argument throws synchronously and
        // never takes the write gate or reads the clock.
        string folded = Validate(code, expansionAr, qtyBase, notes);
        // The id and the timestamp are fixed outside the gate callback, so a retried callback
        // would reuse the same id and time rather than mint new ones.
        Guid shorthandId = Ids.NewId();
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(WriteIntent.On("prescription_shorthand"), async (connection, ct) =>
        {
            // The permission check comes first inside the gate, so a refused user learns nothing
            // about which codes this branch already uses.
            await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.WritePrescription, ct)
                .ConfigureAwait(false);
            // The branch is read on the same connection as the insert, so the duplicate check and
            // the row both use the branch this database calls its own.
            Guid branchId = await SaleContextReader.ReadThisBranchAsync(connection, ct).ConfigureAwait(false);

            // The check and the insert run in one gate callback; the message it produces names the
            // folded code, e.g. "024  §3" is reported as "024 §3".
            if (await CodeIsTakenAsync(connection, branchId, folded, ct).ConfigureAwait(false))
            {
                throw new DuplicateShorthandException(folded);
            }

            await using var command = WriteGate.CreateCommand(connection);
            command.CommandText = """
INSERT INTO prescription_shorthand
    (id, branch_id, code, expansion_ar, item_id, qty_base, notes,
     created_at_utc, updated_at_utc)
VALUES
    (@id, @branch, @code, @expansion, @item, @qty, @notes, @now, @now);
""";
            command.Parameters.Add(Blob("@id", shorthandId));
            command.Parameters.Add(Blob("@branch", branchId));
            // The folded form is what is stored, so a later lookup must fold its input the same
            // way or it will not match.
            command.Parameters.Add(new SqliteParameter("@code", folded));
            command.Parameters.Add(new SqliteParameter("@expansion", expansionAr.Trim()));
            command.Parameters.Add(NullableBlob("@item", itemId));
            // The type is set explicitly because a null suggested quantity is sent as DBNull,
            // which carries no type of its own.
            command.Parameters.Add(new SqliteParameter("@qty", SqliteType.Integer)
            {
                Value = qtyBase.HasValue ? qtyBase.Value : DBNull.Value,
            });
            // Notes are trimmed but never nulled: a blank note is stored as an empty string.
            command.Parameters.Add(new SqliteParameter("@notes", notes.Trim()));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return shorthandId;
        }, cancellationToken);
    }

    /// <summary>
    /// Changes what a shorthand stands for, its item, how much it suggests, or
    /// its notes — by a user who <b>holds</b>
    /// <see cref="PosPermission.WritePrescription"/>. The code itself is not
    /// editable.
    /// </summary>
    /// <returns>Whether it was live and changed.</returns>
    /// <exception cref="ArgumentException">The name, or a supplied quantity, is empty or not positive.</exception>
    public Task<bool> EditAsync(
        Guid shorthandId,
        string expansionAr,
        Guid? itemId,
        long? qtyBase,
        string notes,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        // The code is not revalidated here because it is not among the columns this update writes.
        ArgumentException.ThrowIfNullOrWhiteSpace(expansionAr);
        ArgumentNullException.ThrowIfNull(notes);
        RefuseNonPositiveQuantity(qtyBase);
        // Taken once, before the gate, so updated_at_utc does not include time spent waiting for
        // the gate.
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(WriteIntent.On("prescription_shorthand"), async (connection, ct) =>
        {
            await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.WritePrescription, ct)
                .ConfigureAwait(false);

            await using var command = WriteGate.CreateCommand(connection);
            command.CommandText = """
UPDATE prescription_shorthand
   SET expansion_ar = @expansion, item_id = @item, qty_base = @qty,
       notes = @notes, updated_at_utc = @now,
       row_version = row_version + 1
 WHERE id = @id AND is_deleted = 0;
""";
            command.Parameters.Add(Blob("@id", shorthandId));
            command.Parameters.Add(new SqliteParameter("@expansion", expansionAr.Trim()));
            command.Parameters.Add(NullableBlob("@item", itemId));
            command.Parameters.Add(new SqliteParameter("@qty", SqliteType.Integer)
            {
                Value = qtyBase.HasValue ? qtyBase.Value : DBNull.Value,
            });
            command.Parameters.Add(new SqliteParameter("@notes", notes.Trim()));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            int affected = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // id is matched exactly, so more than one affected row is not expected; anything other
            // than one reports false.
            return affected == 1;
        }, cancellationToken);
    }

    /// <summary>
    /// Soft-deletes a shorthand, by a user who <b>holds</b>
    /// <see cref="PosPermission.WritePrescription"/>. The code becomes free for this
    /// branch again.
    /// </summary>
    /// <returns>Whether it was live and retired.</returns>
    public Task<bool> RetireAsync(
        Guid shorthandId,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(WriteIntent.On("prescription_shorthand"), async (connection, ct) =>
        {
            await ActorAuthority.RequireAsync(connection, actingAppUserId, PosPermission.WritePrescription, ct)
                .ConfigureAwait(false);

            await using var command = WriteGate.CreateCommand(connection);
            command.CommandText = """
UPDATE prescription_shorthand
   SET is_deleted = 1, deleted_at_utc = @now, updated_at_utc = @now,
       row_version = row_version + 1
 WHERE id = @id AND is_deleted = 0;
""";
            command.Parameters.Add(Blob("@id", shorthandId));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            int affected = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return affected == 1;
        }, cancellationToken);
    }

    /// <summary>
    /// Counts one use of a shorthand and stamps <c>last_used_at_utc</c>.
    /// </summary>
    /// <returns>Whether a live shorthand was counted.</returns>
    public Task<bool> NoteUsedAsync(Guid shorthandId, CancellationToken cancellationToken = default)
    {
        long nowUtcMs = _clock.UnixMillisecondsUtc();

        // No permission check here: counting a use is not a prescription write, so any caller that
        // holds the id can do it.
        return _gate.ExecuteAsync(WriteIntent.On("prescription_shorthand"), async (connection, ct) =>
        {
            await using var command = WriteGate.CreateCommand(connection);
            command.CommandText = """
UPDATE prescription_shorthand
   SET use_count = use_count + 1, last_used_at_utc = @now
 WHERE id = @id AND is_deleted = 0;
""";
            command.Parameters.Add(Blob("@id", shorthandId));
            command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            int affected = await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return affected == 1;
        }, cancellationToken);
    }

    private static string Validate(string code, string expansionAr, long? qtyBase, string notes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(expansionAr);
        ArgumentNullException.ThrowIfNull(notes);
        RefuseNonPositiveQuantity(qtyBase);

        // Whitespace-only input is already refused above; this check catches input that passes
        // that test yet folds to nothing.
        string folded = Fold(code);
        if (folded.Length == 0)
        {
            throw new ArgumentException("A shorthand cannot be only whitespace.", nameof(code));
        }

        // The length limit applies after folding, so "AB    CD" counts as five characters, not
        // eight.
        if (folded.Length > MaxCodeLength)
        {
            throw new ArgumentException(
                $"A shorthand may be at most {MaxCodeLength} characters; '{folded}' is {folded.Length}.",
                nameof(code));
        }

        return folded;
    }

    private static void RefuseNonPositiveQuantity(long? qtyBase)
    {
        // ≤ 0 is refused, not stored: "0" cannot mean "no suggested quantity".
        if (qtyBase is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(qtyBase), qtyBase,
                "Use null for «no suggested quantity»; zero is not it.");
        }
    }

    private static async Task<bool> CodeIsTakenAsync(
        SqliteConnection connection,
        Guid branchId,
        string code,
        CancellationToken ct)
    {
        await using var command = WriteGate.CreateCommand(connection);
        command.CommandText = """
SELECT 1 FROM prescription_shorthand
 WHERE branch_id = @branch AND code = @code AND is_deleted = 0;
""";
        command.Parameters.Add(Blob("@branch", branchId));
        command.Parameters.Add(new SqliteParameter("@code", code));
        // Any row at all means taken; the selected value itself is never read.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    private static SqliteParameter Blob(string name, Guid id) => new(name, SqliteType.Blob)
    {
        Value = GuidBigEndian.ToBytes(id),
    };

    private static SqliteParameter NullableBlob(string name, Guid? id) => new(name, SqliteType.Blob)
    {
        Value = id is { } value ? GuidBigEndian.ToBytes(value) : DBNull.Value,
    };
}

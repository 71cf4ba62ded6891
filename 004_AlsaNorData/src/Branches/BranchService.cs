using System.Data.Common;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Time;
using AlsaNor.Data.Audit;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data.Branches;

/// <summary>
/// Branch creation, approval, switching, hiding and repair. Every change is
/// stamped with one wall-clock read and followed by an outbox message and an
/// audit row.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Create, approve, hide and un-hide change the synced <c>branches</c>
///   table through the writer gate and append a <c>Branch</c> master-data
///   message.</item>
///   <item>Switching and repair change this device's <c>devices</c> row and
///   append a <c>Device</c> message that names the device and the new
///   branch.</item>
/// </list>
/// </remarks>
public sealed class BranchService
{
    /// <summary>The entity type recorded on the audit rows.</summary>
    public const string EntityType = "branch";

    /// <summary>
    /// Every undeleted branch row: code, Arabic name, phone, address, whether it
    /// is the default, whether it is active, its approval state and whether it is
    /// this device's branch.
    /// </summary>
    internal const string ListSql =
        "SELECT b.id, b.branch_code, b.name_ar, b.phone, b.address,\r\n" +
        "       b.is_default, b.is_active, b.approval_state,\r\n" +
        "       CASE WHEN b.id = (SELECT branch_id FROM devices WHERE is_this_device = 1)\r\n" +
        "            THEN 1 ELSE 0 END\r\n" +
        "  FROM branches b\r\n" +
        " WHERE b.is_deleted = 0\r\n" +
        " ORDER BY b.is_default DESC, b.branch_code;";

    /// <summary>The single writer gate every write goes through.</summary>
    private readonly IMainDbWriteGate _gate;

    /// <summary>Read connections; <see cref="ListAsync"/> and friends are reads.</summary>
    private readonly IMainDbConnectionSource _connections;

    /// <summary>Clock the operation is stamped with; fakeable on purpose.</summary>
    private readonly IClock _clock;

    /// <summary>
    /// Creates the service over the single writer gate and a clock.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// If <paramref name="gate"/>, <paramref name="connections"/> or
    /// <paramref name="clock"/> is null.
    /// </exception>
    public BranchService(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// Every undeleted branch, the default one first, then by code. Hidden and
    /// pending ones are included deliberately, so that they can be un-hidden or
    /// approved.
    /// </summary>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<IReadOnlyList<BranchListing>> ListAsync(CancellationToken cancellationToken = default)
    {
        var rows = new List<BranchListing>();
        var connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = ListSql;
        // Columns are read by position. Changing the column order in ListSql must be matched by
        // the indexes below: 0 is the id blob, 1–4 are text, 5, 6 and 8 are 0/1 integers and 7 is
        // the state.
        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new BranchListing(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt64(5) == 1,
                reader.GetInt64(6) == 1,
                reader.GetString(7),
                reader.GetInt64(8) == 1));
        }

        return rows;
    }

    /// <summary>
    /// This device's active branch id, read from <c>devices</c>.
    /// </summary>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<Guid> ReadActiveAsync(CancellationToken cancellationToken = default)
    {
        var connection = _connections.OpenRead();
        await using var connectionScope = connection.ConfigureAwait(false);
        // This uses a read connection outside the writer gate. The result can therefore be out of
        // date as soon as a concurrent switch commits.
        return await SaleContextReader.ReadThisBranchAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a new branch. It is created <c>approval_state = 'PendingApproval'</c>
    /// and <c>is_active = 1</c>: it shows in the lists right away, but nothing is
    /// scoped to it until it is approved, which is a separate, explicit action.
    /// </summary>
    /// <param name="branchCode">Human code.</param>
    /// <param name="nameAr">The Arabic name the printed invoice will carry.</param>
    /// <param name="phone">The branch phone number; null is stored as empty.</param>
    /// <param name="address">The branch address; null is stored as empty.</param>
    /// <param name="actingAppUserId">The manager acting, for the audit row's attribution.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <exception cref="ArgumentException">On a null or whitespace code or name.</exception>
    public Task<Guid> CreateAsync(
        string branchCode,
        string nameAr,
        string phone,
        string address,
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branchCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(nameAr);

        // The trimmed values are stored and sent in the message. For example, " B02 " is saved and
        // synced as "B02". Nothing here checks that the code is unique.
        var code = branchCode.Trim();
        var name = nameAr.Trim();
        // The branch id and the event id are generated before the gate runs. The delegate
        // therefore reuses the same ids for the row, the outbox message and the audit id.
        var branchId = Ids.NewId();
        var eventId = Ids.NewId();
        var txnId = TxnId.New();
        // One clock read per operation. The same milliseconds value becomes created_at_utc,
        // updated_at_utc, the outbox context time, the audit time and its date, and feeds the
        // derived audit id. A second read could split these apart.
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("branches", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                // The device identity is read inside the gate. The device id stamped on the row,
                // the outbox message and the audit entry therefore all come from the same
                // connection as the writes.
                var context = await ReadContextAsync(connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);

                var insert = WriteGate.CreateCommand(connection);
                await using (insert.ConfigureAwait(false))
                {
                    insert.CommandText =
                        "INSERT INTO branches\r\n" +
                        "    (id, branch_code, name_ar, phone, address, is_default, is_active,\r\n" +
                        "     approval_state, created_at_utc, created_by_user_id, updated_at_utc,\r\n" +
                        "     updated_by_user_id, updated_by_device_id)\r\n" +
                        "VALUES\r\n" +
                        "    (@id, @code, @name, @phone, @address, 0, 1,\r\n" +
                        "     'PendingApproval', @now, @user, @now, @user, @device);";
                    insert.Parameters.Add(Blob("@id", branchId));
                    insert.Parameters.Add(new SqliteParameter("@code", code));
                    insert.Parameters.Add(new SqliteParameter("@name", name));
                    // A null phone or address is stored as an empty string, never as SQL NULL.
                    // This keeps ListAsync's GetString calls from failing on these columns.
                    insert.Parameters.Add(new SqliteParameter("@phone", phone ?? string.Empty));
                    insert.Parameters.Add(new SqliteParameter("@address", address ?? string.Empty));
                    insert.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    insert.Parameters.Add(Blob("@user", actingAppUserId));
                    insert.Parameters.Add(Blob("@device", context.DeviceId));
                    await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await AppendOutboxAsync(
                    connection,
                    context,
                    eventId,
                    branchId,
                    OutboxOperation.Insert,
                    new CanonicalJsonBuilder()
                        .AddId("branch_id", branchId)
                        .Add("branch_code", code)
                        .Add("name_ar", name)
                        .Add("approval_state", "PendingApproval")
                        .Build(),
                    ct).ConfigureAwait(false);

                // The audit id depends only on the event id and the time. For example, the same
                // eventId at 1700000000000 ms always derives the same id.
                await AuditAsync(
                    connection,
                    context,
                    AuditIdFor(eventId, nowUtcMs),
                    branchId,
                    "Info",
                    nowUtcMs,
                    actingAppUserId,
                    FormattableString.Invariant(
                        $"Branch {code} created as PendingApproval; nothing is scoped to it until it is approved."),
                    ct).ConfigureAwait(false);

                return branchId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Approves a pending branch. A branch that is not pending keeps its state,
    /// but the message and the audit row are still written.
    /// </summary>
    /// <param name="branchId">The pending branch.</param>
    /// <param name="actingAppUserId">The manager approving it.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <exception cref="UnknownBranchException">If there is no such undeleted branch.</exception>
    public Task ApproveAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        var eventId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("branches", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                var context = await ReadContextAsync(connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                // The row is read only to raise UnknownBranchException for a deleted or absent id.
                // A hidden branch can still be approved.
                _ = await ReadBranchAsync(connection, branchId, ct).ConfigureAwait(false)
                    ?? throw new UnknownBranchException(branchId);

                var update = WriteGate.CreateCommand(connection);
                await using (update.ConfigureAwait(false))
                {
                    // The approval_state guard makes a repeat approval touch no rows. The affected
                    // count is not checked, so the outbox message and the audit row below are
                    // written anyway with "Approved".
                    update.CommandText =
                        "UPDATE branches\r\n" +
                        "   SET approval_state = 'Approved',\r\n" +
                        "       updated_at_utc = @now,\r\n" +
                        "       updated_by_user_id = @user,\r\n" +
                        "       updated_by_device_id = @device,\r\n" +
                        "       row_version = row_version + 1\r\n" +
                        " WHERE id = @id AND approval_state = 'PendingApproval';";
                    update.Parameters.Add(Blob("@id", branchId));
                    update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    update.Parameters.Add(Blob("@user", actingAppUserId));
                    update.Parameters.Add(Blob("@device", context.DeviceId));
                    await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await AppendOutboxAsync(
                    connection,
                    context,
                    eventId,
                    branchId,
                    OutboxOperation.Update,
                    new CanonicalJsonBuilder()
                        .AddId("branch_id", branchId)
                        .Add("approval_state", "Approved")
                        .Build(),
                    ct).ConfigureAwait(false);

                await AuditAsync(
                    connection,
                    context,
                    AuditIdFor(eventId, nowUtcMs),
                    branchId,
                    "Warning",
                    nowUtcMs,
                    actingAppUserId,
                    FormattableString.Invariant($"Branch {branchId:D} approved."),
                    ct).ConfigureAwait(false);

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Moves this device from one branch to another and logs it.
    /// </summary>
    /// <param name="branchId">The branch to move to; it must be visible and approved.</param>
    /// <param name="actingAppUserId">The manager acting.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <exception cref="UnknownBranchException">If there is no such undeleted branch.</exception>
    /// <exception cref="BranchNotSwitchableException">
    /// If the branch is hidden, still pending, or an open cash session on this
    /// device says switching now would mis-scope it.
    /// </exception>
    public Task SwitchActiveAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        var eventId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("devices", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                // The context is read before the target branch. A missing device identity fails
                // first, before any branch validation.
                var context = await ReadContextAsync(connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                var target = await ReadBranchAsync(connection, branchId, ct).ConfigureAwait(false)
                    ?? throw new UnknownBranchException(branchId);

                // Visibility is checked before approval, so a branch that is both hidden and
                // pending is refused as hidden.
                if (!target.IsActive)
                {
                    throw new BranchNotSwitchableException(branchId, "the branch is hidden");
                }

                // The comparison is ordinal, so only the exact stored text "Approved" passes.
                if (!string.Equals(target.ApprovalState, "Approved", StringComparison.Ordinal))
                {
                    throw new BranchNotSwitchableException(
                        branchId,
                        "the branch is still awaiting approval");
                }

                // The till check comes after the target checks. An unknown, hidden or pending
                // target is therefore reported for that reason, whether or not a till is open.
                await RefuseWhileDrawerOpenAsync(connection, ct).ConfigureAwait(false);
                await SetDeviceBranchAsync(connection, branchId, nowUtcMs, actingAppUserId, context.DeviceId, ct)
                    .ConfigureAwait(false);

                // The message names the device itself as its entity.
                await AppendOutboxAsync(
                    connection,
                    context,
                    eventId,
                    context.DeviceId,
                    OutboxOperation.Update,
                    new CanonicalJsonBuilder()
                        .AddId("device_id", context.DeviceId)
                        .AddId("branch_id", branchId)
                        .Build(),
                    ct,
                    "Device").ConfigureAwait(false);

                await AuditAsync(
                    connection,
                    context,
                    AuditIdFor(eventId, nowUtcMs),
                    branchId,
                    "Warning",
                    nowUtcMs,
                    actingAppUserId,
                    FormattableString.Invariant(
                        $"Active branch switched to {target.BranchCode} ({branchId:D}) on device {context.DeviceId:D}."),
                    ct).ConfigureAwait(false);

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Hides (<c>is_active = 0</c>) a branch. Rows already attributed to it stay
    /// attributed; the flag only keeps it out of the switch pane.
    /// </summary>
    /// <param name="branchId">The branch to hide.</param>
    /// <param name="actingAppUserId">The manager acting.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <exception cref="UnknownBranchException">If there is no such undeleted branch.</exception>
    /// <exception cref="BranchNotDeletableException">If it is the active branch, or the only visible one.</exception>
    public Task HideAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        var eventId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("branches", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                var context = await ReadContextAsync(connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                var target = await ReadBranchAsync(connection, branchId, ct).ConfigureAwait(false)
                    ?? throw new UnknownBranchException(branchId);

                // This runs before the visible count, so hiding the active branch always reports
                // "active" as the reason, even when it is also the only visible one.
                var activeId = await SaleContextReader.ReadThisBranchAsync(connection, ct).ConfigureAwait(false);
                if (activeId == branchId)
                {
                    throw new BranchNotDeletableException(branchId, "it is the active branch");
                }

                // This counts every visible branch, including the target and including pending
                // ones. With a count of 2 the hide goes ahead and leaves one visible branch. A
                // target that is already hidden is still refused when only one other branch is
                // visible.
                if (await CountVisibleAsync(connection, ct).ConfigureAwait(false) <= 1)
                {
                    throw new BranchNotDeletableException(branchId, "it is the only branch");
                }

                var update = WriteGate.CreateCommand(connection);
                await using (update.ConfigureAwait(false))
                {
                    update.CommandText =
                        "UPDATE branches\r\n" +
                        "   SET is_active = 0,\r\n" +
                        "       updated_at_utc = @now,\r\n" +
                        "       updated_by_user_id = @user,\r\n" +
                        "       updated_by_device_id = @device,\r\n" +
                        "       row_version = row_version + 1\r\n" +
                        " WHERE id = @id;";
                    update.Parameters.Add(Blob("@id", branchId));
                    update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    update.Parameters.Add(Blob("@user", actingAppUserId));
                    update.Parameters.Add(Blob("@device", context.DeviceId));
                    await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await AppendOutboxAsync(
                    connection,
                    context,
                    eventId,
                    branchId,
                    OutboxOperation.Update,
                    new CanonicalJsonBuilder().AddId("branch_id", branchId).Add("is_active", false).Build(),
                    ct).ConfigureAwait(false);

                await AuditAsync(
                    connection,
                    context,
                    AuditIdFor(eventId, nowUtcMs),
                    branchId,
                    "Warning",
                    nowUtcMs,
                    actingAppUserId,
                    FormattableString.Invariant(
                        $"Branch {target.BranchCode} hidden (is_active = 0). Its rows are kept: «حذف فرع» never deletes data."),
                    ct).ConfigureAwait(false);

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Un-hides a branch, the converse of <see cref="HideAsync"/>: sets
    /// <c>is_active = 1</c>, which puts it back in the switch pane. It does not
    /// switch this device onto it; that stays a deliberate second act.
    /// </summary>
    /// <param name="branchId">The branch to un-hide.</param>
    /// <param name="actingAppUserId">The manager acting.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <exception cref="UnknownBranchException">If there is no such undeleted branch.</exception>
    public Task UnhideAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default)
    {
        var eventId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("branches", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                var context = await ReadContextAsync(connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                var target = await ReadBranchAsync(connection, branchId, ct).ConfigureAwait(false)
                    ?? throw new UnknownBranchException(branchId);

                var update = WriteGate.CreateCommand(connection);
                await using (update.ConfigureAwait(false))
                {
                    update.CommandText =
                        "UPDATE branches\r\n" +
                        "   SET is_active = 1,\r\n" +
                        "       updated_at_utc = @now,\r\n" +
                        "       updated_by_user_id = @user,\r\n" +
                        "       updated_by_device_id = @device,\r\n" +
                        "       row_version = row_version + 1\r\n" +
                        " WHERE id = @id;";
                    update.Parameters.Add(Blob("@id", branchId));
                    update.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
                    update.Parameters.Add(Blob("@user", actingAppUserId));
                    update.Parameters.Add(Blob("@device", context.DeviceId));
                    await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await AppendOutboxAsync(
                    connection,
                    context,
                    eventId,
                    branchId,
                    OutboxOperation.Update,
                    new CanonicalJsonBuilder().AddId("branch_id", branchId).Add("is_active", true).Build(),
                    ct).ConfigureAwait(false);

                await AuditAsync(
                    connection,
                    context,
                    AuditIdFor(eventId, nowUtcMs),
                    branchId,
                    "Warning",
                    nowUtcMs,
                    actingAppUserId,
                    FormattableString.Invariant(
                        $"Branch {target.BranchCode} un-hidden (is_active = 1)."),
                    ct).ConfigureAwait(false);

                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Recovery for a device scoped to a branch that is missing, hidden or not
    /// approved: it is moved to the default branch. When the active branch is
    /// usable this is a no-op.
    /// </summary>
    /// <param name="actingAppUserId">The manager acting.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <exception cref="BranchNotSwitchableException">If an open cash session makes moving now unsafe.</exception>
    public Task<BranchRepairOutcome> RepairActiveBranchAsync(
        Guid actingAppUserId,
        CancellationToken cancellationToken = default)
    {
        var eventId = Ids.NewId();
        var txnId = TxnId.New();
        var nowUtcMs = _clock.UnixMillisecondsUtc();

        return _gate.ExecuteAsync(
            WriteIntent.On("devices", "outbox_messages", "sync_gate", "audit_log", "audit_chain"),
            async (SqliteConnection connection, CancellationToken ct) =>
            {
                var context = await ReadContextAsync(connection, txnId, nowUtcMs, actingAppUserId, ct).ConfigureAwait(false);
                var active = await SaleContextReader.ReadThisBranchAsync(connection, ct).ConfigureAwait(false);
                var current = await ReadBranchAsync(connection, active, ct).ConfigureAwait(false);
                // The property pattern matches only a row that exists, is visible and is approved.
                // A null current, meaning the active branch was deleted or is missing, falls
                // through to the repair. The comparison with "Approved" is exact and
                // case-sensitive.
                if (current is { IsActive: true, ApprovalState: "Approved" })
                {
                    // Nothing to repair: a no-op rather than an error.
                    return new BranchRepairOutcome(Repaired: false, PreviousBranchId: active, CurrentBranchId: active);
                }

                // The till check runs after the no-op test, so a usable branch is reported
                // unchanged even while a cash session is open. It runs before any write, so a
                // refusal leaves the devices row untouched.
                await RefuseWhileDrawerOpenAsync(connection, ct).ConfigureAwait(false);
                // The default branch must itself be visible and approved. A default that is
                // hidden or still pending is refused rather than used.
                var fallback = await ReadDefaultAsync(connection, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(
                        "No branch carries is_default = 1, so there is nothing to fall back to. " +
                        "seed-once.sql creates exactly one and nothing in this product clears it; " +
                        "a database in this state cannot be repaired without a human choosing a branch.");
                if (fallback is not { IsActive: true, ApprovalState: "Approved" })
                {
                    throw new InvalidOperationException(
                        "The default branch is hidden or not approved, so there is nothing usable to fall back to; " +
                        "a human must choose a branch.");
                }

                await SetDeviceBranchAsync(connection, fallback.Id, nowUtcMs, actingAppUserId, context.DeviceId, ct)
                    .ConfigureAwait(false);

                await AppendOutboxAsync(
                    connection,
                    context,
                    eventId,
                    context.DeviceId,
                    OutboxOperation.Update,
                    new CanonicalJsonBuilder()
                        .AddId("device_id", context.DeviceId)
                        .AddId("branch_id", fallback.Id)
                        .Build(),
                    ct,
                    "Device").ConfigureAwait(false);

                // The audit note says "hidden or unapproved", but this path is also reached when
                // the active branch row is missing or deleted.
                await AuditAsync(
                    connection,
                    context,
                    AuditIdFor(eventId, nowUtcMs),
                    fallback.Id,
                    "Critical",
                    nowUtcMs,
                    actingAppUserId,
                    FormattableString.Invariant(
                        $"Branch repair: this device was scoped to {active:D}, which is hidden or unapproved. Moved to the default branch {fallback.BranchCode} ({fallback.Id:D})."),
                    ct).ConfigureAwait(false);

                return new BranchRepairOutcome(Repaired: true, PreviousBranchId: active, CurrentBranchId: fallback.Id);
            },
            cancellationToken);
    }

    /// <summary>
    /// Refuses a move while a cash session is open on this device: moving the
    /// branch would mis-scope a till nobody reconciled.
    /// </summary>
    private static async Task RefuseWhileDrawerOpenAsync(
        SqliteConnection connection,
        CancellationToken ct)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText =
            "SELECT COUNT(*)\r\n" +
            "  FROM cash_sessions cs\r\n" +
            "  JOIN devices d ON d.id = cs.device_id AND d.is_this_device = 1\r\n" +
            " WHERE cs.status = 'Open';";
        // SQLite returns COUNT(*) as a 64-bit integer, so the boxed scalar is a long. Any other
        // shape of result is treated as zero open sessions and lets the move go ahead.
        if (await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long open && open > 0)
        {
            throw new BranchNotSwitchableException(
                "this till has an open cash session; close the shift before moving the branch, " +
                "or its cash would be counted against a branch nobody is standing in");
        }
    }

    /// <summary>
    /// Points this device's <c>devices</c> row at a branch. It hard-fails on a
    /// missing device row.
    /// </summary>
    private static async Task SetDeviceBranchAsync(
        SqliteConnection connection,
        Guid branchId,
        long nowUtcMs,
        Guid actingAppUserId,
        Guid deviceId,
        CancellationToken ct)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText =
            "UPDATE devices\r\n" +
            "   SET branch_id = @branch,\r\n" +
            "       updated_at_utc = @now,\r\n" +
            "       updated_by_user_id = @user,\r\n" +
            "       updated_by_device_id = @device,\r\n" +
            "       row_version = row_version + 1\r\n" +
            " WHERE is_this_device = 1;";
        command.Parameters.Add(Blob("@branch", branchId));
        command.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        command.Parameters.Add(Blob("@user", actingAppUserId));
        command.Parameters.Add(Blob("@device", deviceId));

        // This also fails when more than one devices row has is_this_device = 1, because then the
        // affected count is greater than 1. The exception is thrown inside the gate's delegate,
        // after the UPDATE has run.
        if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException(
                "No devices row with is_this_device = 1; this database was never seeded.");
        }
    }

    /// <summary>
    /// One branch row and its two moderation flags.
    /// </summary>
    /// <param name="Id">The branch id.</param>
    /// <param name="BranchCode">Human code.</param>
    /// <param name="IsActive">False once hidden.</param>
    /// <param name="ApprovalState"><c>'PendingApproval'</c> or <c>'Approved'</c>.</param>
    internal sealed record BranchRow(
        Guid Id,
        string BranchCode,
        bool IsActive,
        string ApprovalState);

    /// <summary>
    /// One branch row by id, with no filter on approval or visibility, so that
    /// <see cref="SwitchActiveAsync"/> can say why it refused.
    /// </summary>
    internal static async Task<BranchRow?> ReadBranchAsync(
        SqliteConnection connection,
        Guid branchId,
        CancellationToken ct)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText =
            "SELECT id, branch_code, is_active, approval_state FROM branches WHERE id = @id AND is_deleted = 0;";
        command.Parameters.Add(Blob("@id", branchId));
        var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false)
            ? new BranchRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetInt64(2) == 1,
                reader.GetString(3))
            : null;
    }

    /// <summary>The branch marked <c>is_default = 1</c>, or null if there is none.</summary>
    private static async Task<BranchRow?> ReadDefaultAsync(SqliteConnection connection, CancellationToken ct)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText =
            "SELECT id, branch_code, is_active, approval_state FROM branches WHERE is_default = 1 AND is_deleted = 0;";
        var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        await using var readerScope = reader.ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false)
            ? new BranchRow(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                reader.GetString(1),
                reader.GetInt64(2) == 1,
                reader.GetString(3))
            : null;
    }

    /// <summary>How many branches are still switchable; <see cref="HideAsync"/> refuses to take the count to zero.</summary>
    private static async Task<long> CountVisibleAsync(SqliteConnection connection, CancellationToken ct)
    {
        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = "SELECT COUNT(*) FROM branches WHERE is_deleted = 0 AND is_active = 1;";
        // A scalar that is not a long counts as zero visible branches. In that case HideAsync
        // refuses the hide rather than allowing it.
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is long count ? count : 0;
    }

    /// <summary>
    /// A derived id for the audit row, stable for a given event and time.
    /// </summary>
    private static Guid AuditIdFor(Guid eventId, long nowUtcMs)
    {
        return SaleContextReader.DerivedId(eventId, nowUtcMs, "branch-audit");
    }

    /// <summary>Appends the outbox row for a branch or device change and queues the row snapshot.</summary>
    private static async Task AppendOutboxAsync(
        SqliteConnection connection,
        OutboxContext context,
        Guid messageId,
        Guid entityId,
        OutboxOperation operation,
        string payload,
        CancellationToken ct,
        string entityKind = "Branch")
    {
        // The envelope is appended before the snapshot is queued, so the queued row follows this
        // message.
        await AppendEnvelopeAsync(connection, context, messageId, entityId, operation, payload, ct, entityKind)
            .ConfigureAwait(false);

        // Queue the entity's own current row to follow this message.
        RowSnapshotWriter.Queue(
            connection,
            string.Equals(entityKind, "Device", StringComparison.Ordinal) ? "devices" : "branches",
            entityId,
            context);
    }

    /// <summary>
    /// Appends the master-data outbox row on its own, without also queueing a row
    /// snapshot; <see cref="AppendOutboxAsync"/> above is this plus
    /// <c>RowSnapshotWriter.Queue</c>.
    /// </summary>
    private static Task AppendEnvelopeAsync(
        SqliteConnection connection,
        OutboxContext context,
        Guid messageId,
        Guid entityId,
        OutboxOperation operation,
        string payload,
        CancellationToken ct,
        string entityKind)
    {
        // The entity kind and entity id fill both the entity fields and the second pair of fields,
        // with scope "master", no dependency ids and the value 100.
        var row = new OutboxRow(
            messageId,
            entityKind,
            entityId,
            operation,
            "master",
            entityKind,
            entityId,
            payload,
            Array.Empty<Guid>(),
            100);

        return OutboxWriter.AppendAsync(connection, context, row, ct);
    }

    /// <summary>
    /// Appends the audit row.
    /// </summary>
    private static Task AuditAsync(
        SqliteConnection connection,
        OutboxContext context,
        Guid auditId,
        Guid branchId,
        string severity,
        long nowUtcMs,
        Guid actingAppUserId,
        string note,
        CancellationToken ct)
    {
        var entry = new AuditEntry(
            auditId,
            nowUtcMs,
            DateTimeOffset.FromUnixTimeMilliseconds(nowUtcMs).UtcDateTime.ToString(
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture),
            actingAppUserId,
            context.DeviceId,
            "SettingChanged",
            severity,
            EntityType,
            branchId,
            string.Empty,
            string.Empty,
            0,
            note);

        return AuditLogWriter.AppendAsync(connection, entry, ct);
    }

    /// <summary>
    /// Reads the device identity through the hard-failing
    /// <see cref="SaleContextReader.ReadDeviceIdentityAsync"/> and builds the
    /// outbox context from it.
    /// </summary>
    private static async Task<OutboxContext> ReadContextAsync(
        SqliteConnection connection,
        Guid txnId,
        long nowUtcMs,
        Guid actingAppUserId,
        CancellationToken ct)
    {
        // Only the device id, the branch id, the role sequence and the op-id prefix are used. The
        // app role is read but ignored.
        var (deviceId, branchId, appRole, roleSequence, opIdPrefix) =
            await SaleContextReader.ReadDeviceIdentityAsync(connection, ct).ConfigureAwait(false);

        return new OutboxContext(deviceId, opIdPrefix, branchId, roleSequence, txnId, nowUtcMs, actingAppUserId);
    }

    /// <summary>Binds a GUID as a 16-byte big-endian blob.</summary>
    private static SqliteParameter Blob(string name, Guid value)
    {
        // Every Guid parameter goes through this method, so the blobs that the WHERE id = @id
        // clauses match have the same byte order as the stored ids.
        return new SqliteParameter(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(value) };
    }
}

using System.Globalization;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Sync;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The offline stamp source's <b>cross-relaunch memory</b> (v2.0.2): the
/// highest HLC this shop has <b>observed</b> from the cloud, held in memory and
/// <b>persisted through the sync-gate</b> so it survives a relaunch.
/// <para>
/// The persisted counter used to be the next stamp's
/// <b>floor</b> only, so a machine whose clock had jumped forward and then back
/// stamped a quick correction weeks behind a cloud that had absorbed its
/// fast-clock rows. Pulled rows <b>merge past this value</b>, and the source
/// bridges a backward jump from it — a relaunch on a clock we set back cannot
/// carry the fast clock's memory to disk, but it still carries what it had
/// <i>observed</i>, and what the cloud has observed. A clock can report whatever
/// it likes; what this shop has seen, it remembers.
/// </para>
/// <para>
/// <b>Thread-safety.</b> One instance is shared by all three of the process's
/// stamp sources (the pull worker and both drains stamp against one ledger), so
/// every read, merge and rehydrate takes the same lock. Stamps are advisory
/// text and always travel whole (<c>ms.counter.guid</c>, zero-padded), so a
/// lexical max is the HLC order — the same reduction the server applies.
/// </para>
/// <para>
/// <b>Loss tolerance.</b> A lost persist costs nothing of correctness: the
/// memory still carries the session, and the next pulled chunk re-merges
/// (observation is idempotent — the max over the same stamps forever). A rewind
/// to the older value can never fire backward either way, because the floor
/// clamp is derived from the recorded outbox, which is committed in the same
/// transaction as the rows it stamps.
/// </para>
/// </summary>
public sealed class ObservedHlc : ISyncHlc
{
    /// <summary>The counter field is C5 — one decimal on the wire.</summary>
    public const int CounterMax = 65535;

    /// <summary>Merges the marker into the sync-gate row: the stored value only
    /// moves when the incoming stamp is strictly newer — an older stamp is a no-op,
    /// which makes a late or racing persist impossible to move the row backwards.</summary>
    private const string MergeSql = """
        UPDATE sync_gate
           SET hlc_counter    = CASE
                                    WHEN @ms > hlc_last_ms                        THEN @counter
                                    WHEN @ms = hlc_last_ms AND @counter > hlc_counter THEN @counter
                                    ELSE hlc_counter
                                END,
               hlc_last_ms    = CASE WHEN @ms > hlc_last_ms THEN @ms ELSE hlc_last_ms END,
               updated_at_utc = @now
         WHERE id = 1;
        """;

    private readonly object _sync = new();

    // Written under `_sync`; read lock-free through `HighWaterMark`, so a torn read
    // is impossible - a reference swap is atomic and observers always see whole
    // stamps. The field is not marked volatile deliberately, so the lock-free read
    // goes through `Volatile.Read`, which is explicit about the guarantee it gives.
    private string? _highWaterMark;

    /// <summary>The marker's <b>milliseconds</b>, for backward-time bridging.</summary>
    private long _markMs;

    /// <summary>The marker's counter.</summary>
    private int _markCounter;

    /// <summary>
    /// The stamp last confirmed durable through the sync-gate, or <c>null</c> when
    /// none has been. Persistence writes are monotonic regardless of
    /// the order they are attempted, so concurrent attempts need no serialiser —
    /// this records only what to <i>retry</i> when a write fails.
    /// </summary>
    private string? _persisted;

    /// <inheritdoc />
    public string? HighWaterMark
    {
        // A reference read is atomic, so callers never see a half-written stamp; Volatile.Read
        // only keeps the read from being served stale or reordered across the lock's writes.
        get => Volatile.Read(ref _highWaterMark);
    }

    /// <summary>
    /// Whether observation has moved past the last <b>confirmed</b> persist — the
    /// cheap test a drain round uses to decide whether a persist attempt is
    /// needed at all.
    /// </summary>
    public bool IsDirty
    {
        get
        {
            lock (_sync)
            {
                return _highWaterMark is not null && !string.Equals(_highWaterMark, _persisted, StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// Record a stamp the cloud has handed to this shop. Whatever the backing row
    /// is, the pulled ledger is where a newly applied row <i>existed</i> — so its
    /// stamp is history this shop has observed, merge or conflict alike. Monotone:
    /// a stamp that does not advance the marker is ignored, so replays cost
    /// nothing and the marker never moves backwards.
    /// </summary>
    public void Observe(string? stamp)
    {
        if (string.IsNullOrWhiteSpace(stamp))
        {
            return;
        }

        var trimmed = stamp.Trim();
        if (!TryRead(trimmed, out var ms, out var counter))
        {
            return;
        }

        lock (_sync)
        {
            // Ordinal comparison is the HLC order only because stamps are zero-padded to fixed
            // width: "0000000000500.00002.x" sorts after "0000000000500.00001.y" exactly as the
            // numbers do.
            if (_highWaterMark is not null && string.CompareOrdinal(trimmed, _highWaterMark) <= 0)
            {
                return;
            }

            _highWaterMark = trimmed;
            _markMs = ms;
            _markCounter = counter;
        }
    }

    /// <summary>
    /// Seed the marker from a <i>durable</i> value for machinery that has no pull
    /// ledger to <see cref="Observe"/> — the checkpoint-unknown recovery install
    /// (<c>ApplyRecoveredDataAsync</c>). Unlike a plain assignment it never moves
    /// backwards: a value that does not advance what this shop <i>already</i>
    /// holds is ignored. And unlike <see cref="Observe"/>, a value seeded here
    /// <i>is</i> durably in <c>sync_gate</c>, so it is recorded as already
    /// confirmed rather than written again.
    /// </summary>
    public void Rehydrate(long lastMs, int counter)
    {
        if (lastMs <= 0 || counter < 0 || counter > CounterMax)
        {
            return;
        }

        // The trailing dot with no guid keeps the same prefix shape as a full stamp, so ordinal
        // comparison still orders it: a pulled stamp with the same ms and counter sorts after it,
        // since it has more characters after the dot.
        var stamp = string.Create(
            CultureInfo.InvariantCulture, $"{lastMs:D13}.{counter:D5}.");

        lock (_sync)
        {
            if (_highWaterMark is not null && string.CompareOrdinal(stamp, _highWaterMark) <= 0)
            {
                return;
            }

            _highWaterMark = stamp;
            _markMs = lastMs;
            _markCounter = counter;
            // The value came from sync_gate, so it is marked confirmed; otherwise IsDirty would
            // report it and a drain would write back what is already stored.
            _persisted = stamp;
        }
    }

    /// <summary>
    /// Merge the marker into the sync-gate if observation has moved past the last
    /// confirmed persist; returns the persisted marker, or <c>null</c> when there
    /// was nothing to do. A failed write throws.
    /// <para>
    /// The statement only ever leaves the stored hlc_* alone or moves it forward,
    /// so even if a concurrent write stored a newer value the instant before,
    /// nothing is lost. This method does not confirm the marker; a failed attempt
    /// keeps it dirty and it is retried by the next drain round.
    /// </para>
    /// </summary>
    public async Task<string?> PersistIfDirtyAsync(
        SqliteConnection connection, long nowUnixMs, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        long ms;
        int counter;
        string stamp;
        lock (_sync)
        {
            // Nothing observed, or the mark is the one already confirmed: no write is needed, and
            // null tells the caller there is nothing to confirm.
            if (_highWaterMark is null || string.Equals(_highWaterMark, _persisted, StringComparison.Ordinal))
            {
                return null;
            }

            // The three fields are copied together under the lock so the written ms and counter
            // always belong to the stamp returned, even if Observe moves the mark during the
            // await.
            stamp = _highWaterMark;
            ms = _markMs;
            counter = _markCounter;
        }

        (ms, counter) = Normalise(ms, counter);

        var command = WriteGate.CreateCommand(connection);
        await using var commandScope = command.ConfigureAwait(false);
        command.CommandText = MergeSql;
        command.Parameters.Add(new SqliteParameter("@ms", ms));
        command.Parameters.Add(new SqliteParameter("@counter", counter));
        command.Parameters.Add(new SqliteParameter("@now", nowUnixMs));

        // The stamp is returned rather than confirmed here, so if this throws the mark stays dirty
        // and the next round retries the same write.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        return stamp;
    }

    /// <summary>
    /// Record that a persisted marker is durable. Confirms by <i>identity</i>,
    /// not by waiting for the HWM to stop moving: if a concurrent observation
    /// advanced the mark while the write was in flight, the newer mark simply
    /// stays dirty and the next attempt carries it.
    /// </summary>
    public void ConfirmPersisted(string? stamp)
    {
        if (stamp is null)
        {
            return;
        }

        lock (_sync)
        {
            // Confirming an older stamp after a newer one was observed leaves the two unequal, so
            // IsDirty stays true and the newer mark is carried next time.
            _persisted = stamp;
        }
    }

    /// <summary>
    /// Reduce a stamp to the wire's representable range: a counter past
    /// <see cref="CounterMax"/> carries into the millisecond — still strictly
    /// later, and never representable otherwise. Astronomically unlikely
    /// (65535+ observed changes in one millisecond), but the conversion must not
    /// be able to throw on it.
    /// </summary>
    internal static (long Ms, int Counter) Normalise(long ms, int counter)
    {
        // Each pass carries 65536 counts into one millisecond, e.g. (1000, 65537) becomes (1001,
        // 1), which is still strictly later than any counter at 1000.
        while (counter > CounterMax)
        {
            ms += 1;
            counter -= CounterMax + 1;
        }

        return (ms, counter);
    }

    /// <summary>
    /// Parse a stamp of the canonical shape <c>ms.counter.guid</c>. Structural
    /// only — the ordering algorithm in <c>Lww.cs</c> deliberately
    /// does not validate shape or parse the GUID, and neither does this.
    /// </summary>
    internal static bool TryRead(string stamp, out long ms, out int counter)
    {
        ms = 0;
        counter = 0;

        if (string.IsNullOrEmpty(stamp))
        {
            return false;
        }

        var first = stamp.IndexOf('.', StringComparison.Ordinal);
        // A leading dot or no dot at all means there is no millisecond field to parse.
        if (first <= 0)
        {
            return false;
        }

        var second = stamp.IndexOf('.', first + 1);
        // This also rejects a missing second dot (IndexOf gives -1) and an empty counter field
        // such as "123..guid".
        if (second <= first + 1)
        {
            return false;
        }

        // NumberStyles.None allows digits only, so signs, spaces and separators fail the parse;
        // the guid part after the second dot is never checked.
        return long.TryParse(stamp.AsSpan(0, first), NumberStyles.None, CultureInfo.InvariantCulture, out ms)
            && int.TryParse(stamp.AsSpan(first + 1, second - first - 1), NumberStyles.None, CultureInfo.InvariantCulture, out counter);
    }
}

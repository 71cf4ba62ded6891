using Microsoft.Data.Sqlite;
using AlsaNor.Data.Sync;

namespace AlsaNor.Data;

/// <summary>
/// Serialises the writes to one SQLite file: a single connection, handed to one caller at a time, each
/// call inside its own immediate transaction that commits when the work returns and rolls back when it
/// throws. Used for alsanor.db (through <c>MainDbWriteGate</c>) and for attendance.db.
/// </summary>
/// <remarks>
/// <para>
/// With a <see cref="IWriteGuard"/> in <see cref="WriteMode.Restricted"/>, a write whose intent names
/// <c>outbox_messages</c> — a business row captured for sync — is refused with
/// <see cref="WriteBlockedException"/> carrying the guard's reason. The sync machinery's own tables are
/// still written, so the gate can be lifted.
/// </para>
/// <para>
/// Row snapshots queued by the work (<see cref="RowSnapshotWriter"/>) are appended to the outbox before the
/// commit, and dropped when the work throws.
/// </para>
/// <para>
/// With a <see cref="ISyncWake"/>, a committed write that named <c>outbox_messages</c> signals it, so the
/// sync worker pushes without waiting for its next turn.
/// </para>
/// </remarks>
public sealed class WriteGate : ISqliteWriteGate, IDisposable
{
    private const string OutboxTable = "outbox_messages";

    private readonly string _connectionString;
    private readonly IWriteGuard? _writeGuard;
    private readonly ISyncWake? _syncWake;
    private readonly SemaphoreSlim _turn = new(1, 1);
    private SqliteConnection? _connection;
    private bool _disposed;

    public WriteGate(string connectionString, IWriteGuard? writeGuard = null, ISyncWake? syncWake = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        _connectionString = connectionString;
        _writeGuard = writeGuard;
        _syncWake = syncWake;
    }

    /// <summary>
    /// A command on <paramref name="connection"/> bound to the transaction the gate holds open on it.
    /// </summary>
    public static SqliteCommand CreateCommand(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // SqliteConnection.CreateCommand attaches the connection's pending transaction.
        return connection.CreateCommand();
    }

    public T Execute<T>(Func<SqliteConnection, T> work) => Execute(WriteIntent.NoTables, work);

    public Task<T> ExecuteAsync<T>(
        Func<SqliteConnection, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default) =>
        ExecuteAsync(WriteIntent.NoTables, work, cancellationToken);

    public T Execute<T>(in WriteIntent intent, Func<SqliteConnection, T> work)
    {
        ArgumentNullException.ThrowIfNull(work);

        _turn.Wait();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Checked on the turn, so a write queued before the mode changed does not run after it.
            ThrowIfBlocked(intent);
            SqliteConnection connection = _connection ??= SqliteConnectionConfigurator.OpenConfigured(_connectionString);
            T result;
            using (SqliteTransaction transaction = connection.BeginTransaction(deferred: false))
            {
                try
                {
                    result = work(connection);
                    // The synchronous path cannot append snapshots; it drops what the work queued.
                    RowSnapshotWriter.Flush(connection);
                }
                catch
                {
                    RowSnapshotWriter.Discard(connection);
                    throw;
                }

                transaction.Commit();
            }

            Committed(intent);
            return result;
        }
        finally
        {
            _turn.Release();
        }
    }

    public async Task<T> ExecuteAsync<T>(
        WriteIntent intent,
        Func<SqliteConnection, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);

        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ThrowIfBlocked(intent);
            SqliteConnection connection = _connection ??= await SqliteConnectionConfigurator
                .OpenConfiguredAsync(_connectionString, cancellationToken).ConfigureAwait(false);
            T result;
            await using (SqliteTransaction transaction = connection.BeginTransaction(deferred: false))
            {
                try
                {
                    result = await work(connection, cancellationToken).ConfigureAwait(false);
                    // The row snapshots the work queued go into the outbox inside the same transaction.
                    await RowSnapshotWriter.FlushAsync(connection, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    RowSnapshotWriter.Discard(connection);
                    throw;
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            Committed(intent);
            return result;
        }
        finally
        {
            _turn.Release();
        }
    }

    public void Dispose()
    {
        _turn.Wait();
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _connection?.Dispose();
            _connection = null;
        }
        finally
        {
            _turn.Release();
        }
    }

    private void ThrowIfBlocked(in WriteIntent intent)
    {
        if (_writeGuard is { Mode: WriteMode.Restricted } && intent.Names(OutboxTable))
        {
            throw new WriteBlockedException(_writeGuard.Reason);
        }
    }

    private void Committed(in WriteIntent intent)
    {
        if (_syncWake is not null && intent.Names(OutboxTable))
        {
            _syncWake.Signal();
        }
    }
}

using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// The front office database's write gate, the object every repository resolves (the registration in
/// <see cref="MainDatabaseServiceCollectionExtensions.AddMainDatabase"/>). Every call is handed to its own
/// <see cref="WriteGate"/>.
/// </summary>
public sealed class MainDbWriteGate : IMainDbWriteGate
{
    private readonly WriteGate _inner;

    /// <summary>Binds to the database file at <paramref name="connectionString"/>.</summary>
    public MainDbWriteGate(
        string connectionString,
        IWriteGuard? writeGuard = null,
        AlsaNor.Data.Sync.ISyncWake? syncWake = null)
    {
        // The guard and sync wake may be null; they are passed on to the inner gate, which decides
        // how to handle their absence.
        _inner = new WriteGate(connectionString, writeGuard: writeGuard, syncWake: syncWake);
    }

    /// <inheritdoc />
    public T Execute<T>(Func<SqliteConnection, T> work)
    {
        return _inner.Execute(work);
    }

    /// <inheritdoc />
    public Task<T> ExecuteAsync<T>(
        Func<SqliteConnection, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default)
    {
        return _inner.ExecuteAsync(work, cancellationToken);
    }

    /// <inheritdoc />
    public T Execute<T>(in WriteIntent intent, Func<SqliteConnection, T> work)
    {
        return _inner.Execute(in intent, work);
    }

    /// <inheritdoc />
    public Task<T> ExecuteAsync<T>(
        WriteIntent intent,
        Func<SqliteConnection, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default)
    {
        return _inner.ExecuteAsync(intent, work, cancellationToken);
    }

    /// <summary>Disposes the owned write gate.</summary>
    public void Dispose()
    {
        // The container disposes this singleton when it shuts down, which releases the inner
        // gate's resources.
        _inner.Dispose();
    }

    /// <summary>
    /// The base interface method is implemented explicitly and forwards to the public overload, so
    /// both call paths reach the same inner gate.
    /// </summary>
    T ISqliteWriteGate.Execute<T>(in WriteIntent intent, Func<SqliteConnection, T> work)
    {
        return Execute(in intent, work);
    }
}

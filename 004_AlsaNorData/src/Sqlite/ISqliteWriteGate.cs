using Microsoft.Data.Sqlite;

namespace AlsaNor.Data;

/// <summary>
/// The one way to write to a SQLite file of this program (alsanor.db, attendance.db): each call gets the
/// gate's connection inside a transaction of its own, one call at a time. The work commits when it returns
/// and rolls back when it throws.
/// </summary>
public interface ISqliteWriteGate
{
    /// <summary>Runs <paramref name="work"/> on the gate's connection, inside one transaction.</summary>
    T Execute<T>(Func<SqliteConnection, T> work);

    /// <summary>Runs <paramref name="work"/> on the gate's connection, inside one transaction.</summary>
    Task<T> ExecuteAsync<T>(
        Func<SqliteConnection, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default);

    /// <summary>As <see cref="Execute{T}(Func{SqliteConnection, T})"/>, naming the tables the work writes.</summary>
    T Execute<T>(in WriteIntent intent, Func<SqliteConnection, T> work);

    /// <summary>As <see cref="ExecuteAsync{T}(Func{SqliteConnection, CancellationToken, Task{T}}, CancellationToken)"/>,
    /// naming the tables the work writes.</summary>
    Task<T> ExecuteAsync<T>(
        WriteIntent intent,
        Func<SqliteConnection, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default);
}

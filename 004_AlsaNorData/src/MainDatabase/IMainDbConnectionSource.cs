using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.MainDatabase;

/// <summary>Opens read connections on the main database; see <see cref="MainDbConnectionSource"/>.</summary>
public interface IMainDbConnectionSource
{
    /// <summary>A new, open, read-only connection; the caller owns and disposes it.</summary>
    SqliteConnection OpenRead();
}

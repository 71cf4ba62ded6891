using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// Where the main database file lives, and the connection strings for it —
/// read-write and read-only — shared by host startup and readers.
///
/// <para>
/// <b>WAL is never set here.</b> <c>journal_mode=WAL</c> is a persistent,
/// file-level setting, applied by <see cref="MainDatabaseBootstrap"/> when the
/// file is prepared, not by a connection string.
/// </para>
/// </summary>
public static class MainDatabasePaths
{
    public const string FileName = "alsanor.db";

    /// <summary>
    /// The directory that holds <see cref="FileName"/>: the <c>data</c> folder
    /// under <paramref name="dataRoot"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="dataRoot"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="dataRoot"/> is empty or whitespace.</exception>
    public static string DirectoryFor(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        return Path.Combine(dataRoot, "data");
    }

    /// <returns>The path of the main database file under <paramref name="dataRoot"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="dataRoot"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="dataRoot"/> is empty or whitespace.</exception>
    public static string For(string dataRoot)
    {
        return Path.Combine(DirectoryFor(dataRoot), FileName);
    }

    /// <returns>The read-write connection string for <paramref name="dataRoot"/>'s main database.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="dataRoot"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="dataRoot"/> is empty or whitespace.</exception>
    public static string ConnectionStringFor(string dataRoot)
    {
        // Only DataSource is set, so pooling, mode and the rest keep the provider defaults shared
        // by both strings.
        return new SqliteConnectionStringBuilder { DataSource = For(dataRoot) }.ToString();
    }

    /// <returns>The read-only connection string for <paramref name="dataRoot"/>'s main database.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="dataRoot"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="dataRoot"/> is empty or whitespace.</exception>
    public static string ReadOnlyConnectionStringFor(string dataRoot)
    {
        return ReadOnly(ConnectionStringFor(dataRoot));
    }

    /// <summary>
    /// A read-only form of <paramref name="connectionString"/>, for the
    /// <b>readers</b>: backup, integrity audit, and the UI.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>What differs from the base string is only <c>Mode</c></b>, so a
    /// writer and a reader keep sharing every other setting rather than a copy
    /// that can drift.
    /// </para>
    /// <para>
    /// Applying it twice is harmless: the result is the same string.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="connectionString"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="connectionString"/> is empty or whitespace.</exception>
    public static string ReadOnly(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // Rebuilt through the builder rather than appended to, so an existing Mode key is
        // replaced, not duplicated.
        return new SqliteConnectionStringBuilder(connectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString();
    }

    /// <summary>
    /// Closes the pooled connections for <paramref name="dataRoot"/>'s main
    /// database, read-write <b>and</b> read-only both.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Why this exists.</b> Disposing a pooled connection hands it back to
    /// the pool with the file still open, so a still-pooled connection keeps
    /// the database file and its WAL files in use after shutdown work has run.
    /// </para>
    /// <para>
    /// <b>Caller obligation.</b> Only when no operation on that database is in
    /// flight and none is expected. In a long-lived host this is <i>not</i> a
    /// safe thing to call opportunistically: every pooled connection for the
    /// file gets closed.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="dataRoot"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="dataRoot"/> is empty or whitespace.</exception>
    public static void ClearPooledHandlesFor(string dataRoot)
    {
        // Both pools are keyed by their connection strings, so the read-only one is derived from
        // the same base as the read-write one.
        string writeString = ConnectionStringFor(dataRoot);

        using (var writer = new SqliteConnection(writeString))
        {
            // ClearPool needs a connection only to pick its pool; this one is never opened.
            SqliteConnection.ClearPool(writer);
        }

        using var reader = new SqliteConnection(ReadOnly(writeString));
        SqliteConnection.ClearPool(reader);
    }
}

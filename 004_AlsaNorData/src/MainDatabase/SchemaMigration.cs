namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// One step of the main database's schema.
/// </summary>
/// <param name="Version">The schema version this step brings the database to.</param>
/// <param name="Name">A short human name for the step.</param>
/// <param name="Sql">The setup SQL.</param>
public sealed record SchemaMigration(int Version, string Name, string Sql);

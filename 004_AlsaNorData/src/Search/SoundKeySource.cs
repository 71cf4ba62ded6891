namespace AlsaNor.Data.Search;

/// <summary>
/// One table whose rows carry a sound key: the SQL reading id, stored key and the name columns, and the SQL
/// writing a key back.
/// </summary>
public sealed record SoundKeySource(string Table, string ReadSql, string WriteSql);

/// <summary>What one table's sound-key pass did: keys rewritten, and names that fold to no key at all.</summary>
public sealed record SoundKeyTableRebuild(string Table, int Rewritten, int WithoutKey);

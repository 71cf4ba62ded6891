using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Search;
using AlsaNor.Core.Text;
using AlsaNor.Core.Time;
using AlsaNor.Data.MainDatabase;

namespace AlsaNor.Data.Search;

/// <summary>
/// The synonym lane of the item search (<c>item_search_terms</c>): the words other than an item's own
/// names that also find it — catalogue names seeded by a pull, terms a pharmacist teaches, and aliases
/// learned from what a sale chose for a typed query.
/// </summary>
public sealed class SearchTermStore
{
    // Candidates by the normalised query as a prefix, as a substring, or by an equal non-empty sound key.
    internal const string CandidatesSql = """
        SELECT t.item_id, i.name_ar, t.term,
               EXISTS (SELECT 1 FROM item_batches b
                        WHERE b.item_id = t.item_id AND b.is_deleted = 0 AND b.status = 'Active'
                          AND b.qty_on_hand_base > 0)
          FROM item_search_terms t
          JOIN items i ON i.id = t.item_id AND i.is_deleted = 0
         WHERE t.is_deleted = 0
           AND (t.term_normalized GLOB @prefix
                OR t.term_normalized GLOB @contains
                OR (@sound <> '' AND t.sound_key = @sound))
         ORDER BY t.evidence_count DESC, t.term_normalized
         LIMIT @cap;
        """;

    private const string InsertSql = """
        INSERT INTO item_search_terms
            (id, item_id, term, term_normalized, sound_key, kind, source, evidence_count,
             created_at_utc, updated_at_utc)
        VALUES (@id, @item, @term, @normalized, @sound, @kind, @source, @evidence, @now, @now);
        """;

    private readonly IMainDbWriteGate _gate;
    private readonly IMainDbConnectionSource _connections;
    private readonly IClock _clock;

    public SearchTermStore(IMainDbWriteGate gate, IMainDbConnectionSource connections, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(clock);
        _gate = gate;
        _connections = connections;
        _clock = clock;
    }

    /// <summary>
    /// The items whose terms the query reaches, one candidate per item carrying every term that matched.
    /// A blank query reaches nothing.
    /// </summary>
    public async Task<IReadOnlyList<SearchCandidate>> ReadCandidatesAsync(
        string query, int limit, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        string normalized = ArabicTextNormalizer.Normalize(query);
        if (normalized.Length == 0)
        {
            return [];
        }

        var byItem = new Dictionary<Guid, (string NameAr, List<string> Terms, bool InStock)>();
        var order = new List<Guid>();
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = CandidatesSql;
        command.Parameters.AddWithValue("@prefix", normalized + "*");
        command.Parameters.AddWithValue("@contains", "*" + normalized + "*");
        command.Parameters.AddWithValue("@sound", SearchPolicy.SoundKeyForRetrieval(normalized));
        command.Parameters.AddWithValue("@cap", SearchPolicy.TrigramRetrievalCap);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            Guid itemId = GuidBigEndian.FromBytes((byte[])reader[0]);
            if (!byItem.TryGetValue(itemId, out var entry))
            {
                // Items past the limit are not gathered; the rows come most-evidenced first.
                if (order.Count == limit)
                {
                    continue;
                }

                entry = (reader.GetString(1), new List<string>(), reader.GetInt64(3) == 1);
                byItem[itemId] = entry;
                order.Add(itemId);
            }

            entry.Terms.Add(reader.GetString(2));
        }

        return order.Select(id => new SearchCandidate(id, byItem[id].NameAr, byItem[id].Terms, byItem[id].InStock))
            .ToArray();
    }

    /// <summary>The live terms of one item, most-evidenced first.</summary>
    public async Task<IReadOnlyList<ItemSearchTerm>> ReadTermsAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = _connections.OpenRead();
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, item_id, term, term_normalized, sound_key, kind, source, evidence_count
              FROM item_search_terms
             WHERE item_id = @item AND is_deleted = 0
             ORDER BY evidence_count DESC, term;
            """;
        command.Parameters.Add(Blob("@item", itemId));
        var terms = new List<ItemSearchTerm>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            terms.Add(new ItemSearchTerm(
                GuidBigEndian.FromBytes((byte[])reader[0]),
                GuidBigEndian.FromBytes((byte[])reader[1]),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                Enum.Parse<SearchTermSource>(reader.GetString(6)),
                reader.GetInt32(7)));
        }

        return terms;
    }

    /// <summary>
    /// Adds a term to an item. A term that normalises to nothing is refused; one the item already
    /// carries is kept as it is and its id returned.
    /// </summary>
    public Task<Guid> AddTermAsync(
        Guid itemId, string term, string kind, SearchTermSource source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(term);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        string normalized = ArabicTextNormalizer.Normalize(term);
        if (normalized.Length == 0)
        {
            throw new ArgumentException("A search term needs at least one searchable letter.", nameof(term));
        }

        Guid termId = Ids.NewId();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("item_search_terms"),
            async (connection, ct) =>
            {
                if (await FindLiveAsync(connection, itemId, normalized, ct).ConfigureAwait(false) is Guid existing)
                {
                    return existing;
                }

                await InsertTermAsync(connection, termId, itemId, term.Trim(), normalized, kind.Trim(), source, 0,
                    nowUtcMs, ct).ConfigureAwait(false);
                return termId;
            },
            cancellationToken);
    }

    /// <summary>Retires one term; false when no live term carries the id.</summary>
    public Task<bool> RetireTermAsync(Guid termId, CancellationToken cancellationToken = default)
    {
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("item_search_terms"),
            async (connection, ct) =>
            {
                await using SqliteCommand command = WriteGate.CreateCommand(connection);
                command.CommandText = """
                    UPDATE item_search_terms
                       SET is_deleted = 1, updated_at_utc = @now, row_version = row_version + 1
                     WHERE id = @id AND is_deleted = 0;
                    """;
                command.Parameters.AddWithValue("@now", nowUtcMs);
                command.Parameters.Add(Blob("@id", termId));
                return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
            },
            cancellationToken);
    }

    /// <summary>
    /// The evidence hook: a sale chose <paramref name="chosenItemId"/> for <paramref name="typedQuery"/>.
    /// A term the item already carries gains one piece of evidence; a query that is not yet a term
    /// becomes a learned one. False when the query has no searchable letter or the item is gone.
    /// </summary>
    public Task<bool> RecordChoiceAsync(string typedQuery, Guid chosenItemId, CancellationToken cancellationToken = default)
    {
        string normalized = ArabicTextNormalizer.Normalize(typedQuery);
        if (normalized.Length == 0)
        {
            return Task.FromResult(false);
        }

        Guid termId = Ids.NewId();
        long nowUtcMs = _clock.UnixMillisecondsUtc();
        return _gate.ExecuteAsync(
            WriteIntent.On("item_search_terms"),
            async (connection, ct) =>
            {
                if (await FindLiveAsync(connection, chosenItemId, normalized, ct).ConfigureAwait(false) is Guid existing)
                {
                    await using SqliteCommand bump = WriteGate.CreateCommand(connection);
                    bump.CommandText = """
                        UPDATE item_search_terms
                           SET evidence_count = evidence_count + 1, updated_at_utc = @now,
                               row_version = row_version + 1
                         WHERE id = @id;
                        """;
                    bump.Parameters.AddWithValue("@now", nowUtcMs);
                    bump.Parameters.Add(Blob("@id", existing));
                    await bump.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    return true;
                }

                await using (SqliteCommand live = WriteGate.CreateCommand(connection))
                {
                    live.CommandText = "SELECT 1 FROM items WHERE id = @id AND is_deleted = 0;";
                    live.Parameters.Add(Blob("@id", chosenItemId));
                    if (await live.ExecuteScalarAsync(ct).ConfigureAwait(false) is null)
                    {
                        return false;
                    }
                }

                await InsertTermAsync(connection, termId, chosenItemId, typedQuery.Trim(), normalized, "Learned",
                    SearchTermSource.Learned, 1, nowUtcMs, ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// Inserts one term on the caller's (gated) connection, its sound key taken from the normalised form
    /// the way <see cref="SoundKeyRebuild"/> keys it.
    /// </summary>
    public static async Task InsertTermAsync(
        SqliteConnection connection, Guid termId, Guid itemId, string term, string termNormalized, string kind,
        SearchTermSource source, int evidenceCount, long nowUtcMs, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using SqliteCommand command = WriteGate.CreateCommand(connection);
        command.CommandText = InsertSql;
        command.Parameters.Add(Blob("@id", termId));
        command.Parameters.Add(Blob("@item", itemId));
        command.Parameters.AddWithValue("@term", term);
        command.Parameters.AddWithValue("@normalized", termNormalized);
        command.Parameters.AddWithValue("@sound", ArabicSoundMap.SoundKey(termNormalized));
        command.Parameters.AddWithValue("@kind", kind);
        command.Parameters.AddWithValue("@source", source.ToString());
        command.Parameters.AddWithValue("@evidence", evidenceCount);
        command.Parameters.AddWithValue("@now", nowUtcMs);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<Guid?> FindLiveAsync(
        SqliteConnection connection, Guid itemId, string normalized, CancellationToken ct)
    {
        await using SqliteCommand find = WriteGate.CreateCommand(connection);
        find.CommandText = """
            SELECT id FROM item_search_terms
             WHERE item_id = @item AND term_normalized = @normalized AND is_deleted = 0;
            """;
        find.Parameters.Add(Blob("@item", itemId));
        find.Parameters.AddWithValue("@normalized", normalized);
        return await find.ExecuteScalarAsync(ct).ConfigureAwait(false) is byte[] id ? GuidBigEndian.FromBytes(id) : null;
    }

    private static SqliteParameter Blob(string name, Guid id) =>
        new(name, SqliteType.Blob) { Value = GuidBigEndian.ToBytes(id) };
}

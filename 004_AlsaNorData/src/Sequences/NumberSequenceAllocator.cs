using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.Sequences;

/// <summary>
/// Hands out the next value of a sequence; the reason you never see a
/// duplicate invoice number.
/// </summary>
/// <remarks>
/// <para>
/// The single <c>UPDATE ... SET current_value = current_value + 1</c> IS the
/// lock. Two tills issuing the same number cannot both win it. It is the same
/// discipline as the write gate: the verbs, not a <c>lock</c> statement, do
/// the work.
/// </para>
/// <para>
/// There is no read-then-write anywhere in this file, because SQLite gives
/// either of those two lines by itself and the product does not want the
/// gap between them.
/// </para>
/// <para>
/// It must be called inside a transaction, on a connection the caller opened
/// off the write gate. The allocator writes a number, so it lives on the write
/// side; <see cref="NextFormattedAsync"/> is how the sale pipeline gets an
/// invoice number inside its own billing transaction.
/// </para>
/// </remarks>
public static class NumberSequenceAllocator
{
    /// <summary>
    /// Tokens are matched ordinally and replaced in the order prefix, period, number, so a prefix
    /// holding a literal "{period}" or "{number}" would itself be substituted.
    /// </summary>
    private const string PeriodToken = "{period}";
    private const string PrefixToken = "{prefix}";
    private const string NumberToken = "{number}";

    /// <summary>
    /// Returns the next value of sequence <paramref name="definition"/> within
    /// the period given. <c>1</c> is the first value issued in a period.
    /// </summary>
    /// <remarks>
    /// The row is created on first use. <c>INSERT OR IGNORE</c> against the
    /// <c>(sequence_name, period_key)</c> primary key is what makes the first
    /// allocation of a month, a year, or a never-before-used code kind safe to
    /// race.
    /// </remarks>
    public static async Task<long> NextValueAsync(
        SqliteConnection connection,
        SequenceDefinition definition,
        string periodKey,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(periodKey);
        // The INSERT must come first: the UPDATE below matches nothing on a period's first use and
        // would then return no value.
        await using (SqliteCommand create = WriteGate.CreateCommand(connection))
        {
            // current_value starts at 0 so the first UPDATE returns 1. On an existing row the
            // IGNORE keeps its stored prefix, pad and template; later changes to the definition do
            // not rewrite them.
            create.CommandText = """
                INSERT OR IGNORE INTO number_sequences
                    (sequence_name, period_key, prefix, current_value, pad_width, format_template, updated_at_utc)
                VALUES (@name, @period, @prefix, 0, @pad, @template, @now);
                """;
            create.Parameters.Add(new SqliteParameter("@name", definition.SequenceName));
            create.Parameters.Add(new SqliteParameter("@period", periodKey));
            create.Parameters.Add(new SqliteParameter("@prefix", definition.PrefixTemplate));
            create.Parameters.Add(new SqliteParameter("@pad", definition.PadWidth));
            create.Parameters.Add(new SqliteParameter("@template", definition.FormatTemplate));
            create.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
            await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using SqliteCommand advance = WriteGate.CreateCommand(connection);
        // Increment and read happen in one statement through RETURNING, so no other writer can
        // take the same value between them.
        advance.CommandText = """
            UPDATE number_sequences
               SET current_value = current_value + 1, updated_at_utc = @now
             WHERE sequence_name = @name AND period_key = @period
            RETURNING current_value;
            """;
        advance.Parameters.Add(new SqliteParameter("@name", definition.SequenceName));
        advance.Parameters.Add(new SqliteParameter("@period", periodKey));
        advance.Parameters.Add(new SqliteParameter("@now", nowUtcMs));
        object? value = await advance.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync gives null when the UPDATE matched no row, which is why a missing row
        // shows up here.
        if (value is null)
        {
            // The INSERT OR IGNORE above guarantees the row. If it is missing,
            // something rewrote number_sequences and the caller needs to know.
            throw new InvalidOperationException(string.Format(
                CultureInfo.InvariantCulture,
                "Sequence '{0}' period '{1}' vanished between INSERT OR IGNORE and UPDATE.",
                definition.SequenceName, periodKey));
        }
        // SQLite hands integers back boxed as Int64; the conversion keeps the signature fixed at
        // long.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Allocates a value and returns it rendered through the prefix and format
    /// template: <c>BA01-2605-000007</c>, <c>BA01-RT-2605-000003</c>,
    /// <c>C-000041</c>.
    /// </summary>
    public static async Task<string> NextFormattedAsync(
        SqliteConnection connection,
        SequenceDefinition definition,
        string deviceCode,
        string periodKey,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        // The value is committed to the counter before formatting, so if Format throws, the number
        // is used up only when the caller's transaction commits anyway.
        long value = await NextValueAsync(connection, definition, periodKey, nowUtcMs, cancellationToken)
            .ConfigureAwait(false);
        return Format(definition, deviceCode, periodKey, value);
    }

    /// <summary>
    /// Allocates the next perpetual code and returns it only when
    /// <paramref name="table"/>'s <paramref name="column"/> does not already
    /// hold it; otherwise it advances to the next free number.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every perpetual item and customer code goes through here, so a code
    /// already present in the table is skipped rather than handed out again.
    /// </para>
    /// <para>
    /// The advance is bounded so a code kind with no free number left throws
    /// rather than looping.
    /// </para>
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// The sequence has no free number.
    /// </exception>
    public static async Task<string> NextFreeFormattedAsync(
        SqliteConnection connection,
        SequenceDefinition definition,
        string table,
        string column,
        long nowUtcMs,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Table and column are concatenated into the SQL text and cannot be bound as parameters,
        // so they are limited to ASCII letters, digits, '_' and '.'.
        if (!IsPlainIdentifier(table) || !IsPlainIdentifier(column))
        {
            throw new ArgumentException("Table and column must be plain SQL identifiers.");
        }
        // Each attempt advances the counter by one, so a failed run uses up to a million numbers
        // from the sequence.
        const int BoundedAttempts = 1_000_000;
        for (int attempt = 0; attempt < BoundedAttempts; attempt++)
        {
            // Perpetual sequences never carry a device or a period.
            string candidate = await NextFormattedAsync(
                    connection, definition, deviceCode: string.Empty,
                    periodKey: string.Empty, nowUtcMs, cancellationToken)
                .ConfigureAwait(false);
            // The lookup runs on the caller's connection and so sees rows the caller's transaction
            // has already written but not committed.
            await using SqliteCommand existing = connection.CreateCommand();
            existing.CommandText = "SELECT 1 FROM " + table + " WHERE " + column + " = @code LIMIT 1;";
            existing.Parameters.AddWithValue("@code", candidate);
            // A null scalar means no row holds the candidate; any hit moves on to the next value
            // rather than returning the clash.
            if (await existing.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null)
            {
                return candidate;
            }
        }
        throw new InvalidOperationException(
            "No free code left in sequence " + definition.SequenceName + ".");
    }

    /// <summary>
    /// Renders an already-allocated value through <paramref name="definition"/>'s
    /// prefix and format template.
    /// </summary>
    /// <remarks>
    /// <b>A sequence's period is all or nothing</b>, and a mixed one is a
    /// programming error rather than bad data, so it fails loudly here:
    /// a <c>{period}</c> template with an empty period key (allocating a
    /// periodic sequence without one), and a perpetual sequence handed a
    /// period key. Either would render a number with no period, or a
    /// perpetual block held once per month.
    /// </remarks>
    public static string Format(SequenceDefinition definition, string deviceCode, string periodKey, long value)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(deviceCode);
        ArgumentNullException.ThrowIfNull(periodKey);
        string prefix = definition.PrefixFor(deviceCode);
        // Whether a sequence is periodic comes only from its format template; the prefix and the
        // period key take no part in that decision.
        bool periodBearing = definition.FormatTemplate.Contains(PeriodToken, StringComparison.Ordinal);
        if (periodBearing && periodKey.Length == 0)
        {
            throw new InvalidOperationException(string.Format(
                CultureInfo.InvariantCulture,
                "Sequence '{0}' has a period-bearing template but was allocated with an empty period key.",
                definition.SequenceName));
        }
        if (!periodBearing && periodKey.Length > 0)
        {
            throw new InvalidOperationException(string.Format(
                CultureInfo.InvariantCulture,
                "Sequence '{0}' is perpetual but was allocated with period key '{1}'.",
                definition.SequenceName, periodKey));
        }
        return definition.FormatTemplate
            .Replace(PrefixToken, prefix, StringComparison.Ordinal)
            .Replace(PeriodToken, periodKey, StringComparison.Ordinal)
            .Replace(NumberToken, value.ToString(CultureInfo.InvariantCulture).PadLeft(definition.PadWidth, '0'), StringComparison.Ordinal);
    }

    private static bool IsPlainIdentifier(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        foreach (char ch in name)
        {
            // '.' is allowed so a schema-qualified name such as main.items passes.
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '_' && ch != '.')
            {
                return false;
            }
        }
        return true;
    }
}

/*
 * Reads every table listed in StreamOrder from one read connection and turns it into a baseline
 * payload of numbered NDJSON chunks plus a manifest. BuildAsync walks the streams in order and
 * pulls chunks from ReadChunksAsync, which packs one JSON line per row (built by LineFor) into a
 * buffer and emits a chunk through Flush when the next line would push it past the size limit.
 * Chunk numbers run on across streams, so each stream's manifest entry records the range it used.
 * The manifest hash comes from Sha256OfManifest over the totals and those ranges; each chunk
 * carries its own hash from Sha256OfChunk.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Core.Sync;
using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Builds the baseline payload (§7.6). The streams are emitted in dependency order: masters, then documents. Each
/// chunk is NDJSON with at most 8 MiB RAW; a row is never split across chunks. The manifest hash is over a canonical
/// string (the total chunk, row and byte counts, then each stream's name, row count and chunk range), because hashing
/// the manifest itself is impossible — the manifest is what holds the hash.
/// </summary>
public sealed class BaselineSource : IBaselineSource
{
    /// <summary>8 MiB.</summary>
    public const int ChunkMaxBytes = 8 * 1024 * 1024;

    /// <summary>Master tables first, then documents.</summary>
    public static readonly ImmutableArray<BaselineStreamSpec> StreamOrder = ImmutableArray.Create(
        // ---- masters ------------------------------------------------------------------------------------
        new BaselineStreamSpec("branches", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("devices", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("employees", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("app_users", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("item_categories", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("manufacturers", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("sections", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("dosage_forms", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("active_ingredients", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("suppliers", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("customers", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("items", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("item_batches", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("price_lists", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("price_list_lines", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("expense_categories", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("work_shifts", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("prescriptions", IsMaster: true, ForbiddenColumns: []),
        new BaselineStreamSpec("prescription_lines", IsMaster: true, ForbiddenColumns: []),

        new BaselineStreamSpec("insurance_companies", IsMaster: true, ForbiddenColumns: []),

        new BaselineStreamSpec("item_barcodes", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("item_ingredients", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("prescription_shorthand", IsMaster: false, ForbiddenColumns: []),

        // ---- documents (events) -------------------------------------------------------------------------
        new BaselineStreamSpec("cash_sessions", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("sales", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("sale_lines", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("sale_payments", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("sale_returns", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("sale_return_lines", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("customer_payments", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("cash_movements", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("purchase_invoices", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("purchase_invoice_lines", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("supplier_returns", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("supplier_return_lines", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("supplier_settlements", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("stock_count_sessions", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("stock_count_lines", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("stock_movements", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("branch_transfers", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("branch_transfer_lines", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("expenses", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("employee_shift_assignments", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("employee_advances", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("discipline_events", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("payslips", IsMaster: false, ForbiddenColumns: []),
        new BaselineStreamSpec("payslip_lines", IsMaster: false, ForbiddenColumns: []));

    /// <summary>
    /// Supplies the single read connection that BuildAsync opens and shares across every stream.
    /// </summary>
    private readonly IMainDbConnectionSource _reads;
    /// <summary>
    /// Size limit in raw NDJSON bytes that ReadChunksAsync compares the buffer against before
    /// adding a row.
    /// </summary>
    private readonly int _chunkMaxBytes;

    public BaselineSource(IMainDbConnectionSource reads, int chunkMaxBytes = ChunkMaxBytes)
    {
        ArgumentNullException.ThrowIfNull(reads);
        // Values below 1024 bytes are rejected; tests can pass a small limit to force many chunks.
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkMaxBytes, 1024);
        _reads = reads;
        _chunkMaxBytes = chunkMaxBytes;
    }

    /// <summary>
    /// Exposes the same static order BuildAsync uses, so callers see streams in emission order.
    /// </summary>
    public IReadOnlyList<BaselineStreamSpec> Streams => StreamOrder;

    /// <inheritdoc/>
    public async Task<BaselinePayload> BuildAsync(CancellationToken cancellationToken = default)
    {
        var chunks = new List<BaselineChunk>();
        var streams = new List<BaselineStream>();
        // Chunk numbers start at 1 and are global, not per stream; ReadChunksAsync receives the
        // next free number.
        var nextChunk = 1;
        long totalRows = 0;
        long totalBytes = 0;

        // One connection serves all streams in turn and is disposed when the build finishes or
        // throws.
        var connection = _reads.OpenRead();
        await using var connectionDisposal = connection.ConfigureAwait(false);

        foreach (var spec in StreamOrder)
        {
            // Remembers the first number this stream may use, before any of its chunks are read.
            var from = nextChunk;
            long streamRows = 0;
            await foreach (var chunk in ReadChunksAsync(connection, spec, nextChunk, cancellationToken).ConfigureAwait(false))
            {
                chunks.Add(chunk);
                streamRows += chunk.Rows;
                // Counts raw NDJSON bytes, including each row's trailing newline, not hex or
                // base64 lengths.
                totalBytes += chunk.Ndjson.Length;
                nextChunk++;
            }

            totalRows += streamRows;
            // An empty table produces no chunks, so its range ends below its start: if nextChunk
            // is 5, the stream is recorded as chunks 5 to 4 with 0 rows.
            streams.Add(new BaselineStream(spec.Name, streamRows, from, nextChunk - 1));
        }

        var totalChunks = chunks.Count;
        // The hash covers only totals and per-stream ranges, not chunk contents; chunk integrity
        // rests on each chunk's own hash.
        var hash = Sha256OfManifest(totalChunks, totalRows, totalBytes, streams);
        var manifest = new BaselineManifest(totalChunks, totalRows, totalBytes, hash, streams);
        // The copied array is wrapped without a second copy, so the chunk list is not touched
        // after this point.
        return new BaselinePayload(manifest, ImmutableCollectionsMarshal.AsImmutableArray(chunks.ToArray()));
    }

    /// <summary>
    /// The canonical hash-input string:
    /// <c>totalChunks\n totalRows\n totalBytes\n   then per stream in order: name (tab) rows (tab) chunkFrom (tab) chunkTo\n</c>.
    /// </summary>
    public static string Sha256OfManifest(
        int totalChunks,
        long totalRows,
        long totalBytes,
        IReadOnlyList<BaselineStream> streams)
    {
        ArgumentNullException.ThrowIfNull(streams);
        var b = new StringBuilder();
        // Invariant culture keeps the digits free of locale-specific formatting, so the same
        // manifest gives the same string and hash on any machine.
        b.Append(CultureInfo.InvariantCulture, $"{totalChunks}\n{totalRows}\n{totalBytes}\n");
        foreach (var s in streams)
        {
            b.Append(CultureInfo.InvariantCulture, $"{s.Name}\t{s.Rows}\t{s.ChunkFrom}\t{s.ChunkTo}\n");
        }
        // The canonical string is UTF-8 encoded before hashing, so stream names outside ASCII hash
        // the same everywhere.
        var bytes = Encoding.UTF8.GetBytes(b.ToString());
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Returns 64 lowercase hex characters; Flush calls this on the exact bytes stored in the
    /// chunk.
    /// </summary>
    public static string Sha256OfChunk(byte[] ndjson)
    {
        return Convert.ToHexStringLower(SHA256.HashData(ndjson));
    }

    /// <summary>Never splits a row across chunks; starts a new chunk when the next line would not fit.</summary>
    private async IAsyncEnumerable<BaselineChunk> ReadChunksAsync(
        SqliteConnection connection,
        BaselineStreamSpec spec,
        int firstChunkNumber,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var cmd = connection.CreateCommand();
        await using var cmdDisposal = cmd.ConfigureAwait(false);
        // Ordering by id makes the row order, and so the chunk boundaries and hashes, repeat for
        // unchanged data; each listed table needs an id column.
        cmd.CommandText = "SELECT * FROM " + spec.Name + " ORDER BY id;";

        var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using var readerDisposal = reader.ConfigureAwait(false);
        // Column names are taken from the result set itself and then filtered by the spec's
        // forbidden list, so the JSON keys follow the table's current schema.
        var columns = Enumerable.Range(0, reader.FieldCount)
            .Select(reader.GetName)
            .Where(name => !spec.ForbiddenColumns.Contains(name))
            .ToArray();

        // Ordinals are resolved once per stream so LineFor does not look up names for every row.
        var ordinals = columns.Select(reader.GetOrdinal).ToArray();
        // Reused for every chunk of this stream; Flush copies its contents out and clears it.
        var buffer = new ArrayBufferWriter<byte>();
        long rowsInChunk = 0;
        var chunkNumber = firstChunkNumber;

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var line = LineFor(reader, spec.Name, columns, ordinals);

            // The WrittenCount > 0 guard keeps an oversized row from producing an empty chunk: a
            // row larger than the limit still goes, alone, into its own chunk. Example with a 1024
            // limit: 1000 bytes buffered plus a 30-byte line gives 1030, so the buffer is flushed
            // and the line starts the next chunk.
            if (buffer.WrittenCount > 0 && buffer.WrittenCount + line.Length > _chunkMaxBytes)
            {
                // Postfix increment flushes under the current number and moves on to the next one.
                yield return Flush(buffer, chunkNumber++, spec, rowsInChunk);
                rowsInChunk = 0;
            }

            buffer.Write(line);
            rowsInChunk++;
        }

        // Emits the partial last chunk; a table with no rows yields nothing here.
        if (rowsInChunk > 0)
        {
            yield return Flush(buffer, chunkNumber, spec, rowsInChunk);
        }
    }

    private static BaselineChunk Flush(ArrayBufferWriter<byte> buffer, int number, BaselineStreamSpec spec, long rows)
    {
        // Copied before Clear so the chunk keeps its bytes after the buffer is reused.
        var bytes = buffer.WrittenSpan.ToArray();
        buffer.Clear();
        return new BaselineChunk(number, spec.Name, bytes, rows, Sha256OfChunk(bytes))
        {
            IsMaster = spec.IsMaster,
        };
    }

    private static byte[] LineFor(SqliteDataReader reader, string stream, string[] columns, int[] ordinals)
    {
        // The trailing newline is added to this stream after the JSON writer is disposed, because
        // disposing flushes its pending output.
        using var stream0 = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream0))
        {
            writer.WriteStartObject();
            // Each line has the shape {"stream":name,"row":{column:value,...}}, so every line
            // names the stream it belongs to.
            writer.WriteString("stream", stream);
            writer.WriteStartObject("row");
            for (var i = 0; i < columns.Length; i++)
            {
                var ordinal = ordinals[i];
                writer.WritePropertyName(columns[i]);
                // Null is checked before the type, so a NULL in any column is written as JSON
                // null.
                if (reader.IsDBNull(ordinal))
                {
                    writer.WriteNullValue();
                    continue;
                }

                // Integers and reals become JSON numbers and blobs become base64 strings; every
                // other type, and a missing type, falls through to text.
                var t = reader.GetFieldType(ordinal);
                if (t is not null)
                {
                    if (t == typeof(long)) { writer.WriteNumberValue(reader.GetInt64(ordinal)); continue; }
                    if (t == typeof(double)) { writer.WriteNumberValue(reader.GetDouble(ordinal)); continue; }
                    if (t == typeof(byte[])) { writer.WriteBase64StringValue((byte[])reader.GetValue(ordinal)); continue; }
                }
                // Falls back to GetString, so a value of any type not handled above is written as
                // a string.
                writer.WriteStringValue(reader.GetString(ordinal));
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        // A single newline ends each row, which makes the concatenated lines NDJSON and counts
        // toward the chunk size.
        stream0.WriteByte((byte)'\n');
        return stream0.ToArray();
    }
}

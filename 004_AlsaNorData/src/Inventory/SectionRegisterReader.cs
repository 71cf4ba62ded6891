using Microsoft.Data.Sqlite;

using AlsaNor.Core.Ids;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Sales;

namespace AlsaNor.Data.Inventory;

/// <summary>
/// Reads <c>migration 036</c>'s register — and, because a shelf is just a text
/// code on a batch, also reads the shelves that were never registered.
///
/// This is <b>catalogue configuration</b>, not ledger evidence. The ledger —
/// <c>ItemBatch.LocationCode</c> and each batch's on-hand balance — is
/// untouched by anything here, so the edit changes nothing a SOAK proof
/// measures. It is also <b>read</b>-only, which is exactly what lets it use
/// the read-only reader's unrestricted statement surface
/// (<see cref="IMainDbConnectionSource.OpenRead()"/>), where a write would
/// throw.
/// </summary>
public sealed class SectionRegisterReader
{
    private readonly IMainDbConnectionSource _connections;

    public SectionRegisterReader(IMainDbConnectionSource connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<IReadOnlyList<SectionRow>> ReadThisBranchAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = _connections.OpenRead();

        // The branch is read on the same read connection as the sections, so both queries see one
        // snapshot of which branch this device belongs to.
        var branchId = await SaleContextReader
            .ReadThisBranchAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        // Only this branch's not-deleted sections come back, ordered by sort_order then code, so
        // rows with equal sort_order still list in a stable order.
        return await ReadSectionsAsync(connection, branchId, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<UnregisteredLocation>> ReadUnregisteredAsync(
        CancellationToken cancellationToken = default)
    {
        // An empty list means every shelf code carried by a batch with stock is registered, or no
        // batch has a non-empty code.
        var found = new List<UnregisteredLocation>();

        await using var connection = _connections.OpenRead();

        var branchId = await SaleContextReader
            .ReadThisBranchAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = UnregisteredSql;
            // The branch id is bound as a big-endian blob, the same byte order used when sections
            // and batches are written; a different encoding would match no rows.
            command.Parameters.Add(
                new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns come back as code, batch count, unit total; the total is never null
                // because the query coalesces it to zero.
                found.Add(new UnregisteredLocation(reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2)));
            }
        }

        return found;
    }

    /// <summary>
    /// Takes an already-open connection so the branch lookup and the section read share one
    /// connection rather than opening two.
    /// </summary>
    private static async Task<IReadOnlyList<SectionRow>> ReadSectionsAsync(
        SqliteConnection connection,
        Guid branchId,
        CancellationToken cancellationToken)
    {
        var rows = new List<SectionRow>();

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = SectionsSql;
            command.Parameters.Add(
                new SqliteParameter("@branch", SqliteType.Blob) { Value = GuidBigEndian.ToBytes(branchId) });

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column order here must match the SELECT list of SectionsSql exactly; the id is
                // stored as a blob and turned back into a Guid.
                rows.Add(new SectionRow(
                    GuidBigEndian.FromBytes((byte[])reader[0]),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt64(4),
                    reader.GetString(5),
                    reader.GetInt32(6),
                    reader.GetInt64(7)));
            }
        }

        return rows;
    }

    // Each register row carries how many batches sit on that shelf and how many
    // units, computed once in the query rather than one query per row — the
    // section list is read on every open of the "Sections" admin window, so an
    // N+1 read here is directly a slower window.
    internal const string SectionsSql = """
        SELECT s.id, s.code, s.name_ar, s.kind, s.sort_order, s.notes,
               COUNT(b.id), COALESCE(SUM(b.qty_on_hand_base), 0)
          FROM sections s
          LEFT JOIN item_batches b
                 ON b.branch_id = s.branch_id
                AND b.location_code = s.code
                AND b.qty_on_hand_base > 0
         WHERE s.branch_id = @branch AND s.is_deleted = 0
         GROUP BY s.id, s.code, s.name_ar, s.kind, s.sort_order, s.notes
         ORDER BY s.sort_order, s.code;
        """;

    // Every shelf a batch already points at that no register row names. This is
    // the load-bearing shape of this change: ItemBatch.LocationCode has accepted
    // any string since migration 006, so the estate already has shelves, and a
    // spine report that drops them is a spine report that errors on real data.
    // Surfacing them here — with their batch/unit counts — is exactly what lets
    // "Register this shelf" mean something rather than create an empty row.
    internal const string UnregisteredSql = """
        SELECT b.location_code, COUNT(*), COALESCE(SUM(b.qty_on_hand_base), 0)
          FROM item_batches b
         WHERE b.branch_id = @branch
           AND b.qty_on_hand_base > 0
           AND b.location_code <> ''
           AND NOT EXISTS (SELECT 1 FROM sections s
                            WHERE s.branch_id = b.branch_id
                              AND s.code = b.location_code
                              AND s.is_deleted = 0)
         GROUP BY b.location_code
         ORDER BY COUNT(*) DESC, b.location_code;
        """;
}

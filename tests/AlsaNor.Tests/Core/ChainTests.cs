/*
 * Checks the outbox and audit hash chains. The Chain helper starts from an empty previous hash and
 * feeds each computed hash into the next row, giving one hash per row. The tests then alter a
 * field, the order, a row or a sequence number, and expect VerifyChain to refuse. They also check
 * that outbox hashes can be recomputed under the preimage version a row was written with.
 */
using AlsaNor.Core.Audit;
using AlsaNor.Core.Sync;

namespace AlsaNor.Tests.Core;

public class ChainTests
{
    /// <summary>
    /// Every envelope shares one device id and one database instance id, as rows from a single
    /// device would.
    /// </summary>
    private static readonly Guid Device = Guid.NewGuid(), DbInstance = Guid.NewGuid();

    private static OutboxEnvelope Envelope(long seq, string payload) => new()
    {
        Id = Guid.NewGuid(),
        EntityType = "Sale",
        EntityId = Guid.NewGuid(),
        Operation = OutboxOperation.Insert,
        PayloadJson = payload,
        DeviceId = Device,
        DbInstanceId = DbInstance,
        DeviceSeq = seq,
        TxnId = Guid.NewGuid(),
        HlcPhysicalMs = 1_780_000_000_000 + seq,
        HlcLogical = 0,
    };

    private static AuditEntry Audit(string action, long amount) => new(
        Guid.NewGuid(), 1_780_000_000_000, "2026-05-10", Guid.NewGuid(), Device, action, "Warning",
        "Sale", Guid.NewGuid(), "{}", "{}", amount, "");

    private static List<string> Chain<T>(IEnumerable<T> rows, Func<string, T, string> hash)
    {
        var hashes = new List<string>();
        var prev = string.Empty;
        foreach (var row in rows)
        {
            // Each hash takes the previous one as input, so changing any earlier row changes every
            // hash after it.
            prev = hash(prev, row);
            hashes.Add(prev);
        }

        return hashes;
    }

    [Fact]
    public void Outbox_chain_verifies_and_detects_tampering()
    {
        var rows = new List<OutboxEnvelope> { Envelope(1, "{\"a\":1}"), Envelope(2, "{\"a\":2}"), Envelope(3, "{\"a\":3}") };
        var hashes = Chain(rows, OutboxHashChain.ComputeHash);

        Assert.True(OutboxHashChain.VerifyChain(rows, hashes));
        Assert.False(OutboxHashChain.VerifyChain([rows[0], rows[1] with { PayloadJson = "{\"a\":9}" }, rows[2]], hashes));
        Assert.False(OutboxHashChain.VerifyChain([rows[0], rows[1] with { Operation = OutboxOperation.Update }, rows[2]], hashes));
        // Swapping two rows breaks the chain even though each row is untouched.
        Assert.False(OutboxHashChain.VerifyChain([rows[0], rows[2], rows[1]], hashes));
        // hashes[2] was computed from hashes[1], so dropping the middle row and its hash breaks
        // the link.
        Assert.False(OutboxHashChain.VerifyChain([rows[0], rows[2]], [hashes[0], hashes[2]]));
    }

    [Fact]
    public void Outbox_rows_keep_the_hash_of_the_version_they_were_written_under()
    {
        var row = Envelope(1, "{}");

        // FirstPreimageVersion reproduces the V1 hash and PreimageVersion reproduces the current
        // one. An older row can therefore still be checked under the version it was written with.
        Assert.Equal(OutboxHashChain.ComputeHashV1("", row), OutboxHashChain.ComputeHashFor(OutboxHashChain.FirstPreimageVersion, "", row));
        Assert.Equal(OutboxHashChain.ComputeHash("", row), OutboxHashChain.ComputeHashFor(OutboxHashChain.PreimageVersion, "", row));
        // The two versions give different hashes for the same row.
        Assert.NotEqual(OutboxHashChain.ComputeHashV1("", row), OutboxHashChain.ComputeHashV2("", row));
    }

    [Fact]
    public void Audit_chain_verifies_and_detects_tampering()
    {
        var rows = new List<(long ChainSeq, AuditEntry Entry)> { (1, Audit("PriceChanged", 500)), (2, Audit("StockAdjusted", -200)) };
        var hashes = Chain(rows, (prev, r) => AuditHashChain.ComputeHash(prev, r.ChainSeq, r.Entry));

        Assert.True(AuditHashChain.VerifyChain(rows, hashes));
        // Clearing AmountImpactMinor changes the hash, so the amount is part of the chained
        // content.
        Assert.False(AuditHashChain.VerifyChain([rows[0], (2, rows[1].Entry with { AmountImpactMinor = null })], hashes));
        // The chain sequence number is hashed too, so renumbering the second row from 2 to 3
        // breaks the chain.
        Assert.False(AuditHashChain.VerifyChain([rows[0], (3, rows[1].Entry)], hashes));
        // hashes[1] was chained from hashes[0], so the second row does not check when it stands
        // alone.
        Assert.False(AuditHashChain.VerifyChain([rows[1]], [hashes[1]]));
    }
}

/*
 * Drives branch transfers, prescriptions and prescription shorthand through PurchasingRig, a
 * database with one received batch. A transfer is sent from the home branch, then the device
 * switches to the receiver, which takes it in, with refusals checked around each step. A
 * prescription moves from unmatched lines through matching, review, line checks and collection,
 * then prints a slip. Shorthand codes are unique after trimming and count their uses.
 */
using AlsaNor.Data.Branches;
using AlsaNor.Data.Prescriptions;
using AlsaNor.Data.Purchasing;

namespace AlsaNor.Tests.Data;

public sealed class BranchesAndPrescriptionsJobsTests
{
    [Fact]
    public async Task A_second_branch_is_approved_before_stock_moves_to_it_and_only_it_takes_delivery()
    {
        await using var rig = await PurchasingRig.StartAsync();
        // The received batch is the stock that the transfer and the later quantities are measured
        // from.
        var (_, _, received) = await rig.ReceiveOneAsync();
        Guid sourceBatch = received.BatchIds[0];
        var branches = rig.Get<BranchService>();
        var transfers = rig.Get<BranchTransferService>();
        Guid home = await branches.ReadActiveAsync();

        // The code is passed with spaces around it, and the listing shows it trimmed.
        Guid second = await branches.CreateAsync(" B02 ", "فرع الكرادة", null!, null!, rig.OwnerId);
        BranchListing pending = (await branches.ListAsync()).Single(branch => branch.Id == second);
        Assert.Equal("B02", pending.BranchCode);
        Assert.False(pending.CanBeSwitchedTo);
        BranchTransferLineRequest[] lines = [new(sourceBatch, 5)];
        // A branch that is not yet approved cannot be sent stock.
        await Assert.ThrowsAsync<BranchTransferRefusedException>(() => transfers.SendAsync(second, lines, null, rig.OwnerId));

        await branches.ApproveAsync(second, rig.OwnerId);
        SentBranchTransfer sent = await transfers.SendAsync(second, lines, null, rig.OwnerId);
        // Five units left the home batch, leaving 7. The cost is 5 units at 750 milli.
        Assert.Equal(7, await rig.OnHandAsync(sourceBatch));
        Assert.Equal(5 * 750, sent.TotalCostMilli);

        // The sender cannot take delivery of its own transfer; the device moves to the new branch first.
        await Assert.ThrowsAsync<BranchTransferRefusedException>(() => transfers.ReceiveAsync(sent.TransferId, rig.OwnerId));
        // The transfer can be taken in only after the device's active branch is the receiver.
        await branches.SwitchActiveAsync(second, rig.OwnerId);
        await transfers.ReceiveAsync(sent.TransferId, rig.OwnerId);

        BranchTransferListing listed = Assert.Single(await transfers.ListAsync());
        Assert.Equal(BranchTransferStatuses.Received, listed.Status);
        Assert.Equal(home, listed.FromBranchId);
        // The receiving branch now holds the 5 units in its own batches.
        Assert.Equal(5, await rig.ScalarAsync(
            "SELECT SUM(qty_on_hand_base) FROM item_batches WHERE branch_id = @id;", second));
        // A transfer already received is refused a second time.
        await Assert.ThrowsAsync<BranchTransferRefusedException>(() => transfers.ReceiveAsync(sent.TransferId, rig.OwnerId));
    }

    [Fact]
    public async Task A_prescription_is_matched_reviewed_checked_and_collected_with_its_printed_slip()
    {
        await using var rig = await PurchasingRig.StartAsync();
        var (_, itemId, _) = await rig.ReceiveOneAsync();
        var prescriptions = rig.Get<PrescriptionService>();

        Guid id = await prescriptions.CreateAsync("علي حسن", "2026-12-01", rig.OwnerId);
        // The line is free text with no item, so review cannot price it yet.
        Guid line = await prescriptions.AddLineAsync(id, "بنادول شريط", null, 10);
        await Assert.ThrowsAsync<PrescriptionLineUnmatchedException>(() => prescriptions.ReviewAsync(id, rig.OwnerId));
        // An item with no stock in this branch has no price to fix, so it is refused too rather than priced at 0.
        await prescriptions.MatchLineAsync(line, await rig.AddItemAsync("أموكسيل 250"));
        await Assert.ThrowsAsync<PrescriptionLineUnmatchedException>(() => prescriptions.ReviewAsync(id, rig.OwnerId));

        await prescriptions.MatchLineAsync(line, itemId);
        // Priced from the batch's sale price at review: 10 x 1500 milli.
        Assert.Equal(15000, await prescriptions.ReviewAsync(id, rig.OwnerId));
        // Review puts the prescription in the queue.
        Assert.Single(await prescriptions.ReadQueueAsync());
        // Collection needs every line checked, and the one unchecked line is reported as
        // outstanding.
        var incomplete = await Assert.ThrowsAsync<PrescriptionChecklistIncompleteException>(
            () => prescriptions.CollectAsync(id, rig.OwnerId));
        Assert.Equal(1, incomplete.Outstanding);

        await prescriptions.CheckLineAsync(line, rig.OwnerId);
        await prescriptions.CollectAsync(id, rig.OwnerId);

        PrescriptionDetail detail = (await prescriptions.ReadAsync(id))!;
        Assert.Equal(PrescriptionStatuses.Collected, detail.Status);
        Assert.Empty(await prescriptions.ReadQueueAsync());
        // The slip carries the patient name, the matched item's name and the status text.
        string slip = PurchasingRig.Text(await rig.Get<PrescriptionDocumentComposer>().ComposeAsync(id));
        Assert.Contains("علي حسن", slip, StringComparison.Ordinal);
        Assert.Contains("باراسيتامول 500", slip, StringComparison.Ordinal);
        Assert.Contains(detail.StatusAr, slip, StringComparison.Ordinal);
        // A collected prescription is no longer in the reviewed state, so a second collection is
        // refused.
        await Assert.ThrowsAsync<PrescriptionNotReviewedException>(() => prescriptions.CollectAsync(id, rig.OwnerId));
    }

    [Fact]
    public async Task A_shorthand_is_added_once_per_branch_and_counted_when_used()
    {
        await using var rig = await PurchasingRig.StartAsync();
        Guid itemId = await rig.AddItemAsync("باراسيتامول 500");
        var shorthand = rig.Get<ShorthandStore>();

        Guid id = await shorthand.CreateAsync("PCM", "باراسيتامول 500 ملغ", itemId, 10, string.Empty, rig.OwnerId);
        // The padded code trims to PCM and clashes with the existing one. The exception reports
        // the trimmed code.
        var duplicate = await Assert.ThrowsAsync<DuplicateShorthandException>(
            () => shorthand.CreateAsync("  PCM ", "شيء آخر", null, null, string.Empty, rig.OwnerId));
        Assert.Equal("PCM", duplicate.Code);

        // Each call returns true and adds one to use_count.
        Assert.True(await shorthand.NoteUsedAsync(id));
        Assert.True(await shorthand.NoteUsedAsync(id));
        Assert.Equal(2, await rig.ScalarAsync("SELECT use_count FROM prescription_shorthand WHERE id = @id;", id));
    }
}

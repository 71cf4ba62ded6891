/*
 * Integration tests for the report readers, the alert inbox, the integrity audit and the support
 * and feedback services, each run on a freshly started main database host. ReportsSeed.SeedAsync
 * provisions an owner and then writes items, batches, shifts, a prescription, sales, payments, a
 * stocktake, stock movements and one audit entry straight into the tables. It returns the ids in a
 * SeededPharmacy so assertions can match report rows to them. Tests that need extra rows, such as
 * alerts or a tampered balance, open their own SQLite connection on the same data root and write
 * through ReportsSeed.Exec.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AlsaNor.Core.Audit;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;
using AlsaNor.Data;
using AlsaNor.Data.Alerts;
using AlsaNor.Data.Audit;
using AlsaNor.Data.Feedback;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Integrity;
using AlsaNor.Data.MainDatabase;
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Support;

namespace AlsaNor.Tests.Data;

public sealed class ReportsJobsTests
{
    /// <summary>The report readers as AddMainDatabase registers them, plus the alert, support and feedback parts.</summary>
    internal static void AddReports(IServiceCollection services)
    {
        // Both services get the version string "1.0-test", which the feedback test later reads
        // back as the stored note's AppVersion.
        services.AddSingleton(provider => new SupportTicketService(
            provider.GetRequiredService<IMainDbWriteGate>(), provider.GetRequiredService<IMainDbConnectionSource>(),
            provider.GetRequiredService<IClock>(), "1.0-test"));
        services.AddSingleton(provider => new InternalFeedbackService(
            provider.GetRequiredService<IMainDbWriteGate>(), provider.GetRequiredService<IMainDbConnectionSource>(),
            provider.GetRequiredService<IClock>(), "1.0-test"));
    }

    [Fact]
    public async Task Each_report_reader_returns_the_figures_of_the_seeded_sales()
    {
        await using var host = await MainDatabaseHost.StartAsync(configure: AddReports);
        try
        {
            SeededPharmacy seed = await ReportsSeed.SeedAsync(host);
            string day = seed.BusinessDate;

            ShiftReport shift = (await host.Get<ShiftTotalsReader>().ReadAsync(seed.OpenShift))!;
            // Shift S-1 holds both seeded sales: 12,000 cash plus 9,000 card gives 21,000 over 2
            // sales.
            Assert.Equal(new ShiftTotals(21000, 12000, 9000, 0, 0, 0, 0, 0, 2), shift.Totals);
            Assert.False(shift.IsFrozen);

            // Revenue is summed from line totals, so sale 2's invoice discount is not spread onto
            // items. Item A is 12,000 + 8,000 = 20,000 against a cost of 10 × 1,000, giving a
            // profit of 10,000. Item B is 2 × 1,500 = 3,000 against 2 × 500, giving a profit of
            // 2,000.
            var top = await host.Get<TopSellingItemsReader>().ReadAsync(day, day, 0, 10);
            Assert.Equal([(seed.ItemA, 10L, 20000L, 10000L, 2), (seed.ItemB, 2L, 3000L, 2000L, 1)],
                top.Rows.Select(r => (r.ItemId, r.QtySoldBase, r.RevenueMinor, r.GrossProfitMinor, r.SaleCount)));

            // Margin is profit over revenue in basis points. Batch A is 10,000 / 20,000 = 5000.
            // Batch B is 2,000 / 3,000 = 0.6666…, which appears as 6666, so the fraction is
            // dropped rather than rounded up.
            var batches = await host.Get<BatchProfitabilityReader>().ReadAsync(day, day, 0, 10);
            Assert.Equal([(seed.BatchA, 10000L, 5000), (seed.BatchB, 2000L, 6666)],
                batches.Rows.Select(r => (r.ItemBatchId, r.GrossProfitMinor, r.MarginBp)));

            // Item A was received 40 days before now, so it has 40 available days and two sale
            // events totalling 10 units. Item B, with reorder level 0, stays New with 40 of the 60
            // required floor days elapsed and gets no reorder suggestion.
            DemandForecastReport forecast = await host.Get<DemandForecastReader>().ReadThisBranchAsync();
            ForecastItemRow a = forecast.Rows.Single(r => r.ItemId == seed.ItemA);
            ForecastItemRow b = forecast.Rows.Single(r => r.ItemId == seed.ItemB);
            Assert.Equal((DemandClass.Star, 10L, 40, 2), (a.Class, a.Evidence.SoldBase, a.AvailableDays, a.Evidence.RecentSaleEvents));
            Assert.Equal(new ReorderSuggestion(8, 10, 1, IsFromCard: false), a.Reorder);
            Assert.Equal((DemandClass.New, DemandMomentum.Unknown, 40, 60), (b.Class, b.Momentum, b.ClassFloorElapsed, b.ClassFloorRequired));
            Assert.Null(b.Reorder);

            // Batch B expired five days ago and still has 3 on hand. Batch A expires in 20 days,
            // and its 2 units at cost 1,000 give 2,000.
            ExpiryHorizonReport expiry = await host.Get<ExpiryHorizonReader>().ReadThisBranchAsync();
            Assert.Equal((seed.BatchB, -5, 3L), expiry.AlreadyExpired.Select(r => (r.ItemBatchId, r.DaysUntilExpiry, r.QtyOnHandBase)).Single());
            Assert.Equal((seed.BatchA, 20, 2000L), expiry.Within30.Select(r => (r.ItemBatchId, r.DaysUntilExpiry, r.ValueAtCostMilli)).Single());

            // Ledger deltas are the purchase of 12 and the sales of 6 and 4. Their sum, 2, equals
            // the stored qty_on_hand_base, so both balances read 2.
            ItemLedgerCard ledger = await host.Get<ItemLedgerReader>().ReadThisBranchAsync(seed.ItemA);
            Assert.Equal([12L, -6L, -4L], ledger.Rows.Select(r => r.QtyDelta));
            Assert.Equal((2L, 2L), (ledger.LedgerBalanceBase, ledger.StoredBalanceBase));

            // A one-minute window on either side of the seed time catches the collected controlled
            // prescription: 6 units of item A from batch A-1, dispensed by the owner.
            ControlledRegister register = await host.Get<ControlledRegisterReader>().ReadAsync(seed.NowUtcMs - 60_000, seed.NowUtcMs + 60_000);
            Assert.Equal(("RX-1", "مورفين", 6L, "A-1", seed.Owner.DisplayName),
                register.Rows.Select(r => (r.PrescriptionNumber, r.ItemNameAr, r.QtyBase, r.BatchNumbers, r.DispensedByName)).Single());

            // Counting 3 against a system quantity of 4 at unit cost 500 gives -1 and -500,
            // reported under the open shift S-1.
            StockCountVarianceReport variance = await host.Get<StockCountVarianceReader>().ReadAsync(day, day);
            Assert.Equal((seed.BatchB, 4L, 3L, -1L), variance.Lines.Select(r => (r.ItemBatchId, r.SystemQtyBase, r.CountedQtyBase, r.VarianceQtyBase)).Single());
            Assert.Equal(-500, variance.TotalVarianceValueMinor);
            Assert.Equal(("S-1", -500L), variance.ByShift.Select(g => (g.LabelAr, g.VarianceValueMinor)).Single());

            // Of the two +1 adjustments on batch B, the seed stamps only one with reason
            // StockCount and the owner as approver, so exactly one row lands in each list.
            StockDiscrepancyReport discrepancies = await host.Get<StockDiscrepancyReader>().ReadAsync(day, day);
            Assert.Equal((seed.BatchB, 1L, "StockCount", seed.Owner.AppUserId), discrepancies.Approved.Select(r => (r.ItemBatchId, r.QtyDelta, r.ReasonCode, r.ApprovedByUserId)).Single());
            Assert.Equal((seed.BatchB, 1L, ""), discrepancies.Unapproved.Select(r => (r.ItemBatchId, r.QtyDelta, r.ReasonCode)).Single());

            // The owner scores 23, at level Watch, from one occurrence each of the closed shift's
            // -2,000,000 variance, sale 2's 2,000 discount and the audited 200 price change.
            // Signals with no occurrences are filtered out, and OrderBy sorts by the enum's order.
            TheftWatchReport theft = await host.Get<TheftSignalReader>().ReadAsync(day, day);
            StaffSuspicionRow owner = theft.Staff.Single(r => r.UserId == seed.Owner.AppUserId);
            Assert.Equal((23, TheftRiskLevel.Watch), (owner.Score, owner.Level));
            Assert.Equal([(TheftSignal.CashVariance, 1, -2_000_000L), (TheftSignal.HighDiscount, 1, 2000L), (TheftSignal.PriceChange, 1, 200L)],
                owner.Tallies.Where(t => t.Occurrences > 0).Select(t => (t.Signal, t.Occurrences, t.ValueMilli)).OrderBy(t => t.Signal));

            // Only PriceChanged entries are requested. The seeded entry carries before and after
            // JSON, so HasBeforeAfter is true, and its user id resolves to the owner's display
            // name.
            AuditLogPage audit = await host.Get<AuditLogReader>().ReadAsync(new AuditLogQuery(Action: AuditAction.PriceChanged));
            Assert.Equal((200L, "سعر جديد", seed.Owner.DisplayName, true),
                audit.Rows.Select(r => (r.AmountImpactMinor, r.Note, r.UserNameAr, r.HasBeforeAfter)).Single());
        }
        finally
        {
            // The host is disposed before Delete so it no longer holds the data root when the
            // directory is removed.
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task The_alert_inbox_lists_low_stock_and_expiry_alerts_and_one_is_dismissed()
    {
        await using var host = await MainDatabaseHost.StartAsync(configure: AddReports);
        try
        {
            SeededPharmacy seed = await ReportsSeed.SeedAsync(host);
            // Item A has 2 on hand, below its reorder level of 50 but not out of stock. Item B,
            // with reorder level 0, is not listed.
            LowStockReport low = await host.Get<StockOnHandReader>().ReadLowStockThisBranchAsync();
            Assert.Equal((seed.ItemA, 2L, 50L, false), low.Rows.Select(r => (r.ItemId, r.OnHandBase, r.ReorderLevelBase, r.IsOutOfStock)).Single());

            // The recorded alerts, as their producers raise them into the alerts table.
            await using (var c = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(host.DataRoot)))
            {
                await c.OpenAsync();
                // Alerts are written directly with an empty body. The Expired one is stamped 1 ms
                // later, so it is the newest.
                const string Raise = "INSERT INTO alerts (id, alert_type, severity, entity_type, entity_id, title_ar, body_ar, created_at_utc) VALUES (@id, @type, @severity, @entity, @entityId, @title, '', @at);";
                await ReportsSeed.Exec(c, Raise, ("@id", Guid.NewGuid()), ("@type", "LowStock"), ("@severity", "Warning"), ("@entity", "items"), ("@entityId", seed.ItemA), ("@title", "مخزون منخفض"), ("@at", seed.NowUtcMs));
                await ReportsSeed.Exec(c, Raise, ("@id", Guid.NewGuid()), ("@type", "Expired"), ("@severity", "Critical"), ("@entity", "item_batches"), ("@entityId", seed.BatchB), ("@title", "انتهت الصلاحية"), ("@at", seed.NowUtcMs + 1));
            }

            // take: 1 limits the page to one row while OpenCount still counts both open alerts,
            // and that row is the newest one, the Expired alert on batch B.
            AlertInboxPage first = await host.Get<AlertInboxReader>().ReadOpenAsync(take: 1);
            Assert.Equal(2, first.OpenCount);
            AlertInboxRow newest = Assert.Single(first.Rows);
            Assert.Equal(("Expired", seed.BatchB), (newest.AlertType, newest.EntityId));

            AlertStore alerts = host.Get<AlertStore>();
            // The first dismissal reports true. Repeating it on an already dismissed alert reports
            // false, and afterwards only the LowStock alert remains open with a count of 1.
            Assert.True(await alerts.DismissAsync(newest.Id, seed.Owner.AppUserId));
            Assert.False(await alerts.DismissAsync(newest.Id, seed.Owner.AppUserId));
            AlertInboxPage after = await host.Get<AlertInboxReader>().ReadOpenAsync();
            Assert.Equal(("LowStock", seed.ItemA, 1), (after.Rows.Single().AlertType, after.Rows.Single().EntityId, after.OpenCount));
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task The_integrity_audit_finds_an_altered_batch_balance_and_repairs_it()
    {
        await using var host = await MainDatabaseHost.StartAsync(configure: AddReports);
        try
        {
            SeededPharmacy seed = await ReportsSeed.SeedAsync(host);
            await using (var c = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(host.DataRoot)))
            {
                await c.OpenAsync();
                // Setting batch A to 7 while its movements still sum to 2 makes the stored balance
                // 5 above the ledger.
                await ReportsSeed.Exec(c, "UPDATE item_batches SET qty_on_hand_base = 7 WHERE id = @id;", ("@id", seed.BatchA));
            }

            Assert.Equal(5, (await host.Get<ItemLedgerReader>().ReadThisBranchAsync(seed.ItemA)).Drift);
            IntegrityAuditService audit = host.Get<IntegrityAuditService>();
            // With autoCorrect, the audit reports the drift as stored 7 against ledger 2 and
            // rewrites the balance. A later audit without correction then finds nothing.
            IntegrityAuditResult found = await audit.AuditAsync("Manual", autoCorrect: true);
            Assert.Equal(new BatchDrift(seed.BatchA, 7, 2), Assert.Single(found.Discrepancies));
            Assert.True(found.AutoCorrected);

            Assert.False((await host.Get<ItemLedgerReader>().ReadThisBranchAsync(seed.ItemA)).HasDrift);
            Assert.Empty((await audit.AuditAsync("Manual", autoCorrect: false)).Discrepancies);
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }

    [Fact]
    public async Task A_support_ticket_is_raised_started_and_closed_and_a_feedback_note_is_stored()
    {
        await using var host = await MainDatabaseHost.StartAsync(configure: AddReports);
        try
        {
            // Only the owner is provisioned here; tickets and notes need none of the sales seed.
            SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(ReportsSeed.Pharmacy);
            SupportTicketService tickets = host.Get<SupportTicketService>();

            // The subject's surrounding spaces are trimmed when it is stored, which StatusAsync
            // checks after every step.
            Guid ticket = await tickets.RaiseAsync(" الطابعة لا تطبع ", "توقفت بعد التحديث", owner.AppUserId);
            // The live count stays 1 while the ticket is Open or InProgress and drops to 0 once it
            // is Closed, after which StartAsync is refused.
            Assert.Equal((SupportTicketStatuses.Open, 1), await StatusAsync());
            await tickets.StartAsync(ticket);
            Assert.Equal((SupportTicketStatuses.InProgress, 1), await StatusAsync());
            await tickets.CloseAsync(ticket, owner.AppUserId);
            Assert.Equal((SupportTicketStatuses.Closed, 0), await StatusAsync());
            await Assert.ThrowsAsync<SupportTicketRefusedException>(() => tickets.StartAsync(ticket));

            // The note body is trimmed, and the stored note carries the writer's username along
            // with the version given in AddReports.
            Guid note = await host.Get<InternalFeedbackService>().RaiseAsync(FeedbackKinds.Idea, "  زر طباعة أكبر  ", owner.AppUserId);
            FeedbackNote stored = Assert.Single(await host.Get<InternalFeedbackService>().ListThisBranchAsync());
            Assert.Equal((note, FeedbackKinds.Idea, "زر طباعة أكبر", owner.Username, "1.0-test"),
                (stored.Id, stored.Kind, stored.Body, stored.WrittenByUsername, stored.AppVersion));

            // Asserts there is still exactly one ticket, with the trimmed subject and the owner as
            // raiser, and returns its status with the live count from ListThisBranchAsync.
            async Task<(string Status, int Live)> StatusAsync()
            {
                var (list, live) = await tickets.ListThisBranchAsync();
                SupportTicket only = Assert.Single(list);
                Assert.Equal(("الطابعة لا تطبع", owner.Username), (only.Subject, only.RaisedByUsername));
                return (only.Status, live);
            }
        }
        finally
        {
            await host.DisposeAsync();
            MainDatabaseHost.Delete(host.DataRoot);
        }
    }
}

/// <summary>What <see cref="ReportsSeed.SeedAsync"/> put in the database.</summary>
internal sealed record SeededPharmacy(
    SignedInUser Owner,
    string BusinessDate,
    long NowUtcMs,
    Guid ItemA,
    Guid ItemB,
    Guid BatchA,
    Guid BatchB,
    Guid OpenShift);

/// <summary>
/// A pharmacy with sales in it, written with plain SQL into the schema's tables (the sale services belong
/// to another part): item A (controlled, reorder level 50, packs of 10) received 12 forty days ago and sold
/// 6 + 4 today on the open shift; item B (reorder level 0) received 4, took two shortage adjustments of +1
/// at sale 2 (one approved), sold 2 today, counted 4 → 3 in a posted stocktake, its batch expired five days
/// ago. Sale 1 is cash 12,000 on a collected controlled
/// prescription; sale 2 is card 9,000 after a 2,000 invoice discount on 11,000. A closed earlier shift is
/// 2,000,000 short, and one price change is audited.
/// </summary>
internal static class ReportsSeed
{
    /// <summary>
    /// Shared by SeedAsync and the support ticket test to provision the first-run owner.
    /// </summary>
    internal static readonly FirstRunDetails Pharmacy = new("صيدلية الشفاء", "07700000000", "بغداد", "1234");

    public static async Task<SeededPharmacy> SeedAsync(MainDatabaseHost host)
    {
        // Provisioning creates the owner whose id every seeded row carries. The device and branch
        // ids read next go into the same rows.
        SignedInUser owner = await host.Get<FirstRunProvisioner>().ProvisionAsync(Pharmacy);
        await using var c = new SqliteConnection(MainDatabasePaths.ConnectionStringFor(host.DataRoot));
        await c.OpenAsync();
        var (device, branch, _, _, _) = await SaleContextReader.ReadDeviceIdentityAsync(c, default);
        TenantSettings tenant = await SaleContextReader.ReadTenantAsync(c, default);
        // Dates follow the tenant's time zone and day cutoff. created is 40 × 86,400,000 ms, which
        // is 40 days before now, and receivedDay is that moment's business date.
        var calendar = new BusinessCalendar(new SystemClock(), tenant.TimeZoneId, tenant.DayCutoffMinutes);
        long now = calendar.NowUnixMs();
        long created = now - (40L * 86_400_000L);
        string day = calendar.BusinessDate();
        string receivedDay = calendar.BusinessDateOf(created);
        DateOnly today = DateOnly.ParseExact(calendar.Today(), "yyyy-MM-dd");
        // Date(20) and Date(-5) give the expiry dates 20 days ahead of today and 5 days before it,
        // in yyyy-MM-dd form.
        string Date(int days) => today.AddDays(days).ToString("yyyy-MM-dd");

        Guid itemA = Guid.NewGuid(), itemB = Guid.NewGuid(), batchA = Guid.NewGuid(), batchB = Guid.NewGuid();
        Guid shift = Guid.NewGuid(), sale1 = Guid.NewGuid(), sale2 = Guid.NewGuid(), rx = Guid.NewGuid();
        Guid count = Guid.NewGuid(), countLine = Guid.NewGuid();

        const string Item = "INSERT INTO items (id, sku, name_ar, units_per_pack, reorder_level_base, is_controlled, created_at_utc, updated_at_utc) VALUES (@id, @sku, @name, @pack, @reorder, @controlled, @at, @at);";
        // Item A is controlled, with packs of 10 and reorder level 50. Item B has packs of 1 and
        // reorder level 0.
        await Exec(c, Item, ("@id", itemA), ("@sku", "A-100"), ("@name", "مورفين"), ("@pack", 10), ("@reorder", 50), ("@controlled", 1), ("@at", created));
        await Exec(c, Item, ("@id", itemB), ("@sku", "B-200"), ("@name", "باراسيتامول"), ("@pack", 1), ("@reorder", 0), ("@controlled", 0), ("@at", created));

        const string Batch = "INSERT INTO item_batches (id, branch_id, item_id, batch_no, expiry_date, purchase_price, qty_received_base, qty_on_hand_base, received_at_utc, created_at_utc, updated_at_utc) VALUES (@id, @branch, @item, @no, @expiry, @cost, @received, @onHand, @at, @at, @at);";
        // On-hand figures equal what the movements below sum to: A is 12 - 6 - 4 = 2, and B is 4 +
        // 1 + 1 - 2 - 1 = 3. Without this match the ledger card and integrity audit would report
        // drift.
        await Exec(c, Batch, ("@id", batchA), ("@branch", branch), ("@item", itemA), ("@no", "A-1"), ("@expiry", Date(20)), ("@cost", 1000), ("@received", 12), ("@onHand", 2), ("@at", created));
        await Exec(c, Batch, ("@id", batchB), ("@branch", branch), ("@item", itemB), ("@no", "B-1"), ("@expiry", Date(-5)), ("@cost", 500), ("@received", 4), ("@onHand", 3), ("@at", created));

        const string Shift = "INSERT INTO cash_sessions (id, branch_id, session_number, device_id, opened_by_user_id, opened_at_utc, business_date, opening_float_amount, status, closed_at_utc, variance_amount, created_at_utc, updated_at_utc) VALUES (@id, @branch, @no, @device, @user, @opened, @day, 10000, @status, @closed, @variance, @opened, @opened);";
        // S-0 ran from two hours before now until 1 ms before S-1 opened and closed 2,000,000
        // short. S-1 stays open with no close time or variance.
        await Exec(c, Shift, ("@id", Guid.NewGuid()), ("@branch", branch), ("@no", "S-0"), ("@device", device), ("@user", owner.AppUserId), ("@opened", now - 7_200_000), ("@day", day), ("@status", "Closed"), ("@closed", now - 3_600_001), ("@variance", -2_000_000L));
        await Exec(c, Shift, ("@id", shift), ("@branch", branch), ("@no", "S-1"), ("@device", device), ("@user", owner.AppUserId), ("@opened", now - 3_600_000), ("@day", day), ("@status", "Open"), ("@closed", DBNull.Value), ("@variance", DBNull.Value));

        // The prescription is collected, controlled and dispensed by the owner. Its single line is
        // 6 of item A, matching sale 1's quantity.
        const string Rx = "INSERT INTO prescriptions (id, branch_id, prescription_number, patient_name, patient_phone, status, is_controlled, dispensed_by_user_id, collected_at_utc, created_at_utc, updated_at_utc) VALUES (@id, @branch, 'RX-1', 'علي حسن', '07701111111', 'Collected', 1, @user, @now, @now, @now);";
        await Exec(c, Rx, ("@id", rx), ("@branch", branch), ("@user", owner.AppUserId), ("@now", now));
        await Exec(c, "INSERT INTO prescription_lines (id, prescription_id, line_no, item_id, qty_base, created_at_utc) VALUES (@id, @rx, 1, @item, 6, @now);",
            ("@id", Guid.NewGuid()), ("@rx", rx), ("@item", itemA), ("@now", now));

        // paid_amount takes @total as well, so each sale is recorded as fully paid.
        const string Sale = "INSERT INTO sales (id, branch_id, invoice_number, sale_datetime_utc, business_date, cash_session_id, app_user_id, prescription_id, device_id, subtotal_amount, invoice_discount_amount, total_amount, paid_amount, status, created_at_utc, updated_at_utc) VALUES (@id, @branch, @no, @now, @day, @shift, @user, @rx, @device, @subtotal, @discount, @total, @total, 'Completed', @now, @now);";
        await Exec(c, Sale, ("@id", sale1), ("@branch", branch), ("@no", "INV-1"), ("@now", now), ("@day", day), ("@shift", shift), ("@user", owner.AppUserId), ("@rx", rx), ("@device", device), ("@subtotal", 12000), ("@discount", 0), ("@total", 12000));
        // Sale 2 has no prescription: 11,000 of lines less a 2,000 invoice discount gives 9,000.
        await Exec(c, Sale, ("@id", sale2), ("@branch", branch), ("@no", "INV-2"), ("@now", now), ("@day", day), ("@shift", shift), ("@user", owner.AppUserId), ("@rx", DBNull.Value), ("@device", device), ("@subtotal", 11000), ("@discount", 2000), ("@total", 9000));

        // draft_line_no repeats line_no, and line_total_amount equals gross_amount, so no line
        // carries its own discount.
        const string Line = "INSERT INTO sale_lines (id, branch_id, sale_id, line_no, draft_line_no, item_id, item_batch_id, item_name_snapshot, batch_no_snapshot, qty_base, qty_packs_display, units_per_pack_snapshot, unit_price, unit_cost_snapshot, gross_amount, line_total_amount, created_at_utc) VALUES (@id, @branch, @sale, @no, @no, @item, @batch, 'x', @batchNo, @qty, 0, 1, @price, @cost, @total, @total, @now);";
        await Exec(c, Line, ("@id", Guid.NewGuid()), ("@branch", branch), ("@sale", sale1), ("@no", 1), ("@item", itemA), ("@batch", batchA), ("@batchNo", "A-1"), ("@qty", 6), ("@price", 2000), ("@cost", 1000), ("@total", 12000), ("@now", now));
        await Exec(c, Line, ("@id", Guid.NewGuid()), ("@branch", branch), ("@sale", sale2), ("@no", 1), ("@item", itemA), ("@batch", batchA), ("@batchNo", "A-1"), ("@qty", 4), ("@price", 2000), ("@cost", 1000), ("@total", 8000), ("@now", now));
        // Sale 1 is 6 × 2,000 from batch A. Sale 2 is 4 × 2,000 from batch A plus 2 × 1,500 from
        // batch B, making its 11,000 subtotal.
        await Exec(c, Line, ("@id", Guid.NewGuid()), ("@branch", branch), ("@sale", sale2), ("@no", 2), ("@item", itemB), ("@batch", batchB), ("@batchNo", "B-1"), ("@qty", 2), ("@price", 1500), ("@cost", 500), ("@total", 3000), ("@now", now));

        // The CASE sets amount_tendered equal to the amount only for Cash; every other method
        // stores 0.
        const string Pay = "INSERT INTO sale_payments (id, branch_id, sale_id, method, amount, amount_tendered, received_at_utc, cash_session_id, created_at_utc) VALUES (@id, @branch, @sale, @method, @amount, CASE @method WHEN 'Cash' THEN @amount ELSE 0 END, @now, @shift, @now);";
        await Exec(c, Pay, ("@id", Guid.NewGuid()), ("@branch", branch), ("@sale", sale1), ("@method", "Cash"), ("@amount", 12000), ("@now", now), ("@shift", shift));
        await Exec(c, Pay, ("@id", Guid.NewGuid()), ("@branch", branch), ("@sale", sale2), ("@method", "Card"), ("@amount", 9000), ("@now", now), ("@shift", shift));

        // A posted full stocktake on today's business date, whose one line counts batch B at 3
        // against 4, a variance of -1 valued at -500.
        await Exec(c, "INSERT INTO stock_count_sessions (id, branch_id, count_number, business_date, status, device_id, started_at_utc, scope_type, scope_location_code, created_at_utc, updated_at_utc) VALUES (@id, @branch, 'CNT-1', @day, 'Posted', @device, @now, 'Full', '', @now, @now);",
            ("@id", count), ("@branch", branch), ("@day", day), ("@device", device), ("@now", now));
        await Exec(c, "INSERT INTO stock_count_lines (id, stock_count_session_id, item_batch_id, item_id, system_qty_base, counted_qty_base, variance_qty_base, unit_cost, variance_value_amount, counted_by_user_id, counted_at_utc, created_at_utc, updated_at_utc) VALUES (@id, @count, @batch, @item, 4, 3, -1, 500, -500, @user, @now, @now, @now);",
            ("@id", countLine), ("@count", count), ("@batch", batchB), ("@item", itemB), ("@user", owner.AppUserId), ("@now", now));

        const string Move = "INSERT INTO stock_movements (id, branch_id, movement_type, item_id, item_batch_id, qty_delta, unit_cost, occurred_at_utc, business_date, source_doc_type, source_doc_id, source_doc_line_id, app_user_id, device_id, created_at_utc) VALUES (@id, @branch, @type, @item, @batch, @qty, @cost, @at, @day, @docType, @doc, @line, @user, @device, @at);";
        // Each movement gets a fresh id plus the owner and device. The line argument is DBNull
        // except for the stocktake movement, which points at its count line.
        async Task Movement(string type, Guid item, Guid batch, long qty, long cost, long at, string onDay, string docType, Guid doc, object line) =>
            await Exec(c, Move, ("@id", Guid.NewGuid()), ("@branch", branch), ("@type", type), ("@item", item), ("@batch", batch), ("@qty", qty), ("@cost", cost), ("@at", at), ("@day", onDay),
                ("@docType", docType), ("@doc", doc), ("@line", line), ("@user", owner.AppUserId), ("@device", device));
        // Purchases are stamped at the creation moment on its business date, 40 days back.
        await Movement("PurchaseIn", itemA, batchA, 12, 1000, created, receivedDay, "Purchase", Guid.NewGuid(), DBNull.Value);
        await Movement("PurchaseIn", itemB, batchB, 4, 500, created, receivedDay, "Purchase", Guid.NewGuid(), DBNull.Value);
        // Sale movements are stamped now and now + 1, and the stocktake now + 2, so later
        // movements carry later times.
        await Movement("SaleOut", itemA, batchA, -6, 1000, now, day, "Sale", sale1, DBNull.Value);
        await Movement("SaleOut", itemA, batchA, -4, 1000, now + 1, day, "Sale", sale2, DBNull.Value);
        // Two identical +1 adjustments on batch B are both tied to sale 2.
        await Movement("AdjustmentIn", itemB, batchB, 1, 0, now, day, "Adjustment", sale2, DBNull.Value);
        await Movement("AdjustmentIn", itemB, batchB, 1, 0, now, day, "Adjustment", sale2, DBNull.Value);
        // Only the Adjustment movement with the smallest id gets the StockCount reason and the
        // owner's approval. The other keeps no reason and no approver.
        await Exec(c, "UPDATE stock_movements SET reason_code = 'StockCount', approved_by_user_id = @user WHERE id = (SELECT MIN(id) FROM stock_movements WHERE source_doc_type = 'Adjustment');", ("@user", owner.AppUserId));
        await Movement("SaleOut", itemB, batchB, -2, 500, now + 1, day, "Sale", sale2, DBNull.Value);
        await Movement("StockCountAdjust", itemB, batchB, -1, 500, now + 2, day, "StockCount", count, countLine);

        // The audit entry goes through the write gate, declaring audit_log and audit_chain,
        // instead of plain SQL. It records a before price of 1800, an after price of 2000 and an
        // impact of 200.
        await host.Get<IMainDbWriteGate>().ExecuteAsync(WriteIntent.On("audit_log", "audit_chain"), async (connection, ct) =>
        {
            await AuditLogWriter.AppendAsync(connection, new AuditEntry(
                Guid.NewGuid(), now, day, owner.AppUserId, device, AuditAction.PriceChanged, "Warning", "items", itemA,
                "{\"price\":1800}", "{\"price\":2000}", 200, "سعر جديد"), ct);
            return true;
        });

        // These are the ids and dates the assertions match report rows against.
        return new SeededPharmacy(owner, day, now, itemA, itemB, batchA, batchB, shift);
    }

    /// <summary>
    /// Runs one statement with the given parameters on an already open connection. Guid values are
    /// written as GuidBigEndian bytes, the same form the other seeded ids and AddItemAsync use.
    /// DBNull.Value passes through as SQL NULL.
    /// </summary>
    internal static async Task Exec(SqliteConnection connection, string sql, params (string Name, object Value)[] values)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values)
        {
            command.Parameters.AddWithValue(name, value is Guid id ? GuidBigEndian.ToBytes(id) : value);
        }

        await command.ExecuteNonQueryAsync();
    }
}

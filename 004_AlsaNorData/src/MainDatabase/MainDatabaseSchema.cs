/*
 * Holds the main database's ordered list of schema migrations and the version number they end at.
 * Each entry pairs an integer version with a name and the SQL text that SchemaSql.Read returns for
 * a numbered script file. Versions run from 1 to 42 in ascending order with no gaps, and
 * CurrentVersion equals the last entry's version. Adding a migration therefore means appending a
 * new entry and raising CurrentVersion to match it.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using AlsaNor.Core.Ids;
using AlsaNor.Core.Time;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// The main database schema version and its migrations. Each migration is one
/// <see cref="SchemaMigration"/> entry with an integer version, a name and the script
/// read through <see cref="SchemaSql"/>. Adding a table is a new number, not an edit to
/// an existing one.
/// </summary>
public static class MainDatabaseSchema
{
    /// <summary>
    /// The schema version the last migration below brings the main database to.
    /// </summary>
    public const int CurrentVersion = 42;

    /// <summary>
    /// The collection expression is evaluated once, when the static class is first initialised.
    /// That is when every SchemaSql.Read call runs, not on each access to the property. Each
    /// script's three-digit prefix matches its version; for example, entry 18 is
    /// "OutboxPreimageVersion", read from 018-outbox-preimage-version.sql. The list is exposed as
    /// IReadOnlyList, so callers can read and enumerate it but not add or remove entries through
    /// this property.
    /// </summary>
    public static IReadOnlyList<SchemaMigration> Migrations { get; } =
    [
        new(1, "Identity", SchemaSql.Read("001-identity.sql")),
        new(2, "PeopleAndCatalogue", SchemaSql.Read("002-people-and-catalogue.sql")),
        new(3, "Stock", SchemaSql.Read("003-stock.sql")),
        new(4, "Commerce", SchemaSql.Read("004-commerce.sql")),
        new(5, "SyncAndAudit", SchemaSql.Read("005-sync-and-audit.sql")),
        new(6, "ImmunityTriggers", SchemaSql.Read("006-immunity-triggers.sql")),
        new(7, "DiagnosticViews", SchemaSql.Read("007-diagnostic-views.sql")),
        new(8, "SaleStatusTransitions", SchemaSql.Read("008-sale-status-transitions.sql")),
        new(9, "AuditChain", SchemaSql.Read("009-audit-chain.sql")),
        new(10, "CashSessionImmunity", SchemaSql.Read("010-cash-session-immunity.sql")),
        new(11, "SaleDrafts", SchemaSql.Read("011-sale-drafts-hold-and-recall.sql")),
        new(12, "PurchasesReturnsAndStocktake", SchemaSql.Read("012-purchases-returns-and-stocktake.sql")),
        new(13, "ShiftTotalsImmunity", SchemaSql.Read("013-shift-totals-immunity.sql")),
        new(14, "SyncRuntime", SchemaSql.Read("014-sync-runtime.sql")),
        new(15, "QuarantineImmunity", SchemaSql.Read("015-quarantine-immunity.sql")),
        new(16, "OpenTheSeededGate", SchemaSql.Read("016-open-the-seeded-gate.sql")),
        new(17, "RepeatLotDelivery", SchemaSql.Read("017-repeat-lot-delivery.sql")),
        new(18, "OutboxPreimageVersion", SchemaSql.Read("018-outbox-preimage-version.sql")),
        new(19, "ReceiptFooterThanks", SchemaSql.Read("019-receipt-footer-thanks.sql")),
        new(20, "Expenses", SchemaSql.Read("020-expenses.sql")),
        new(21, "StocktakeScheduling", SchemaSql.Read("021-stocktake-scheduling.sql")),
        new(22, "StocktakeCancel", SchemaSql.Read("022-stocktake-cancel.sql")),
        new(23, "EmployeeFileAndRota", SchemaSql.Read("023-employee-file-and-rota.sql")),
        new(24, "PayrollDisciplineAndAdvances", SchemaSql.Read("024-payroll-discipline-and-advances.sql")),
        new(25, "BranchesAndTransfers", SchemaSql.Read("025-branches-and-transfers.sql")),
        new(26, "PrescriptionReviewAndLines", SchemaSql.Read("026-prescription-review-and-lines.sql")),
        new(27, "InternalFeedback", SchemaSql.Read("027-internal-feedback.sql")),
        new(28, "SupportTicketsLocalHalf", SchemaSql.Read("028-support-tickets-local-half.sql")),
        new(29, "SupplierSettlements", SchemaSql.Read("029-supplier-settlements.sql")),
        new(30, "WholesalePrice", SchemaSql.Read("030-wholesale-price.sql")),
        new(31, "SearchLayers", SchemaSql.Read("031-search-layers.sql")),
        new(32, "DrugCatalogue", SchemaSql.Read("032-drug-catalogue.sql")),
        new(33, "PriceLists", SchemaSql.Read("033-price-lists.sql")),
        new(34, "ItemSoundKey", SchemaSql.Read("034-item-sound-key.sql")),
        new(35, "TrigramIndex", SchemaSql.Read("035-trigram-index.sql")),
        new(36, "Sections", SchemaSql.Read("036-sections.sql")),
        new(37, "TherapeuticGroup", SchemaSql.Read("037-therapeutic-group.sql")),
        new(38, "PrescriptionShorthand", SchemaSql.Read("038-prescription-shorthand.sql")),
        new(39, "ShiftEndTime", SchemaSql.Read("039-shift-end-time.sql")),
        new(40, "OutboxActor", SchemaSql.Read("040-outbox-actor.sql")),
        new(41, "OneCursorOneRow", SchemaSql.Read("041-one-cursor-one-row.sql")),
        new(42, "DebtWriteOffApprover", SchemaSql.Read("042-debt-write-off-approver.sql")),
    ];
}

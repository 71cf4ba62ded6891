// The shared spelling of the entity vocabulary (entity_id_led.md §1, ARCH_Client §17): the wire
// type a changelog row carries is not its table name. Producers originate by wire type; delivery
// needs the table — one rule, three former copies.

using System.Collections.Frozen;

namespace AlsaNor.Core.Sync;

/// <summary>
/// The live wire-to-table vocabulary. Only the bootstrapped types the current server slice carries
/// are named here — the full vocabulary arrives with each layer's migration, and an unmapped type
/// stays quarantined with its entity_type named (STORAGE_LOCALDB §24.1), never guessed.
/// </summary>
public static class SyncEntityNames
{
    /// <summary>Wire type → table, for the types whose table is not their own name.</summary>
    public static readonly FrozenDictionary<string, string> TableOfWireType = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ActiveIngredient"] = "active_ingredients",
        ["BranchTransfer"] = "branch_transfers",
        ["CashMovement"] = "cash_movements",
        ["CashSession"] = "cash_sessions",
        ["Customer"] = "customers",
        ["CustomerPayment"] = "customer_payments",
        ["DisciplineEvent"] = "discipline_events",
        ["Employee"] = "employees",
        ["EmployeeShiftAssignment"] = "employee_shift_assignments",
        ["ExpenseCategory"] = "expense_categories",
        ["Item"] = "items",
        ["ItemBatch"] = "item_batches",
        ["ItemCategory"] = "item_categories",
        ["Manufacturer"] = "manufacturers",
        ["Payment"] = "sale_payments",
        ["Payslip"] = "payslips",
        ["Prescription"] = "prescriptions",
        ["PurchaseInvoice"] = "purchase_invoices",
        ["PurchaseInvoiceLine"] = "purchase_invoice_lines",
        ["Sale"] = "sales",
        ["SaleLine"] = "sale_lines",
        ["SaleReturn"] = "sale_returns",
        ["SaleReturnLine"] = "sale_return_lines",
        ["Section"] = "sections",
        ["StockCount"] = "stock_count_sessions",
        ["StockCountLine"] = "stock_count_lines",
        ["StockMovement"] = "stock_movements",
        ["Supplier"] = "suppliers",
        ["SupplierReturn"] = "supplier_returns",
        ["SupplierReturnLine"] = "supplier_return_lines",
        ["SupplierSettlement"] = "supplier_settlements",
        ["WorkShift"] = "work_shifts",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Observe-ack vocabulary, mirroring Pascal's IsObserveOnlyType (STORAGE_SERVER:30): a SERVER-SEQ
    /// service type — clients ack it, applier code never runs for it, and no local table exists by
    /// design. A producer row carrying one is a fork: nothing in the client may coin it.
    /// </summary>
    public static readonly FrozenSet<string> TypesWithoutATable = new[] { "SyncRecovery" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Tables client code reads or writes with NO wire-type producer, by design: Pascal replays
    /// expenses and employee_advances out of the BASELINE only — no changelog row ever originates
    /// them (STORAGE_SERVER:729; JOURNAL Jul 22 at 17:00). A native-replay path is therefore
    /// legitimate for exactly these, while any other table absent from TableOfWireType's value set
    /// is a quarantine or fork (DESIGN_CONTROL_PLANE §12).
    /// </summary>
    public static readonly FrozenSet<string> BaselineOnlyProjectedTables = new[] { "expenses", "employee_advances" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>Every table a wire type maps to, for native-replay gates that ask "is this one of my tables".</summary>
    public static readonly FrozenSet<string> Tables = TableOfWireType.Values.Concat(BaselineOnlyProjectedTables).ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// The table a delivered row lands in. A wire type in <see cref="TableOfWireType"/> uses its
    /// mapped name; a wire type the server carries with no client table is non-native by design
    /// (Expense, STORAGE_SERVER:729) and returns null; any other returns null too — the caller
    /// quarantines it with the type named, never coining the name from it.
    /// </summary>
    public static string? TableFor(string entityType)
    {
        // SyncRecovery is checked first so it can never resolve to a table even if later added to
        // a map.
        if (string.IsNullOrWhiteSpace(entityType) || TypesWithoutATable.Contains(entityType))
        {
            return null;
        }

        // Mapped wire types win over the name check below, e.g. "Payment" resolves to
        // "sale_payments", not "payments".
        if (TableOfWireType.TryGetValue(entityType, out var mapped))
        {
            return mapped;
        }

        // A type spelled exactly as a known table passes through, e.g. "expenses" returns
        // "expenses"; "Expense" matches neither and returns null.
        return Tables.Contains(entityType) ? entityType : null;
    }

    /// <summary>Whether <paramref name="entityType"/> is a LIVE producer-side (Pascal outbox) wire type.</summary>
    public static bool IsLiveWireType(string? entityType)
    {
        // Only mapped wire types count as live; baseline-only tables and SyncRecovery both answer
        // false.
        bool live = entityType is not null && TableOfWireType.ContainsKey(entityType);
        return live;
    }
}

using System.Collections.Frozen;

namespace AlsaNor.Core.Sync;

/// <summary>
/// Which tables' rows may travel in a snapshot, and which of their columns.
///
/// <see cref="Travels"/> answers for a column of a table, <see cref="IsSnapshotOf"/> for a table.
/// </summary>
public static class RowSnapshots
{
    /// <summary>
    /// The mutable tables a Pascal `@row` carries as difference bodies — STORAGE_LOCALDB §12.4.
    /// The RAW arm's reachable set too (§27).
    /// </summary>
    public static readonly FrozenSet<string> Tables = new[]
    {
        "devices", "branches", "employees", "app_users", "work_shifts", "employee_shift_assignments",
        "discipline_events", "payslips", "item_categories", "manufacturers", "sections", "dosage_forms",
        "active_ingredients", "suppliers", "purchase_invoices", "purchase_invoice_lines",
        "supplier_returns", "supplier_return_lines", "supplier_settlements", "price_lists",
        "price_list_lines", "prescriptions", "prescription_lines", "stock_count_sessions",
        "stock_count_lines", "branch_transfers", "tenant",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>Tables to which a snapshot may be ONLY an update, never an insert (§27).</summary>
    public static readonly FrozenSet<string> UpdateOnlyTables = new[] { "tenant" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>Columns that never travel, on any table (§27, Pascal's difference() substrings).</summary>
    public static readonly FrozenSet<string> LocalOnlyColumns = new[]
    {
        "synced_at_utc", "row_version", "failed_attempts", "locked_until_utc", "last_login_at_utc",
        "last_login_device_id", "is_this_device", "machine_fingerprint", "lan_last_ip", "lan_port",
        "lan_cert_spki_pin",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Per-table allow-lists: on a table named here only the listed columns travel (§27).
    /// </summary>
    public static readonly FrozenDictionary<string, FrozenSet<string>> OnlyColumns = new Dictionary<string, FrozenSet<string>>(StringComparer.Ordinal)
    {
        ["tenant"] = new[]
        {
            "id", "pharmacy_name_ar", "pharmacy_name_en", "license_no",
            "tax_number", "phone", "address", "receipt_footer_thanks", "updated_at_utc",
        }.ToFrozenSet(StringComparer.Ordinal),
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>May this column travel in a snapshot of this table?</summary>
    public static bool Travels(string table, string column) =>
        !LocalOnlyColumns.Contains(column)
        && (!OnlyColumns.TryGetValue(table, out var only) || only.Contains(column));

    /// <summary>Whether <paramref name="entityType"/> is a mutable table Pascal snapshots.</summary>
    public static bool IsSnapshotOf(string? entityType) => entityType is not null && Tables.Contains(entityType);
}

using System.Collections.Frozen;

namespace AlsaNor.Core.Sync;

/// <summary>
/// Shared vocabulary for change events' entity_type. The SERVER is the sole enforcer of which
/// entity types a device may write; this class only gives the devices one agreed set of names.
/// </summary>
public static class EntityKinds
{
    /// <summary>
    /// Entities that carry money, stock, or medico-legal truth, so a push rejected over them must HOLD FOR ADMIN
    /// instead of silently skipping. Anything not declared a safe master/config type — including a blank or an
    /// unrecognised type — counts as ledger-critical: the failure we prevent is a silent skip, never a false hold.
    /// Matching is on the canonical form (case and separators ignored).
    /// </summary>
    public static bool IsLedgerCritical(string entityType)
        => string.IsNullOrWhiteSpace(entityType) || !CanonicalSafeMasterOrConfigTypes.Contains(Canonicalise(entityType));

    /// <summary>
    /// Safe master/config families only — a producer that mints a NEW master dimension must be DECLARED here,
    /// or its rejection falls through to the ledger-critical hold.
    /// </summary>
    private static readonly FrozenSet<string> SafeMasterOrConfigTypes = FrozenSet.ToFrozenSet(new[]
    {
        // Master/config set:
        "Item", "ItemBatch", "Supplier", "Customer", "Employee", "AppUser", "Tenant", "Setting",
        // Config dimensions with the same push shape as Setting:
        "PriceList", "ExpenseCategory", "ItemCategory", "Section",
        // Reference vocabularies of the same shape:
        "ActiveIngredient", "Manufacturer",
    }, StringComparer.Ordinal);

    /// <summary>Lowercase letters/digits only: "PriceList" and "price_list" are the same family.</summary>
    private static string Canonicalise(string entityType)
    {
        var chars = new List<char>(entityType.Length);
        foreach (var ch in entityType)
            if (char.IsLetterOrDigit(ch))
                chars.Add(char.ToLowerInvariant(ch));
        // Only letters and digits are kept, so "Price_List", "price-list" and "PriceList" all
        // become "pricelist".
        return new string(chars.ToArray());
    }

    private static FrozenSet<string> BuildCanonicalIndex(IReadOnlyCollection<string> wireValues)
    {
        var canonical = new HashSet<string>(wireValues.Count, StringComparer.Ordinal);
        foreach (var value in wireValues)
            canonical.Add(Canonicalise(value));
        return canonical.ToFrozenSet(StringComparer.Ordinal);
    }
    /// <summary>
    /// This must be declared after SafeMasterOrConfigTypes. Static fields initialise in textual
    /// order, so an earlier position would read null.
    /// </summary>
    private static readonly FrozenSet<string> CanonicalSafeMasterOrConfigTypes = BuildCanonicalIndex(SafeMasterOrConfigTypes);
    /// <summary>The ledger-critical WIRE set, exposed for tests. Not used by routing code — <see cref="IsLedgerCritical"/> is the one decision point.</summary>
    public static readonly IReadOnlySet<string> CanonicalLedgerCriticalEntityTypes = FrozenSet.ToFrozenSet(new[]
    {
        "Sale", "SaleLine", "Payment", "StockMovement", "AttendanceEvent", "CustomerPayment", "SaleReturn", "CashMovement",
    }, StringComparer.Ordinal);
}
